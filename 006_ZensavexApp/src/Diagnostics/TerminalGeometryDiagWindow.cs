namespace Zensavex.App.Diagnostics;

using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Views;

/// <summary>
/// Hosts one real <see cref="WebTerminalSession"/> in an isolated window and drives it
/// through an enumerated sequence of resize states, measuring live geometry at each step.
/// Exits 0 on PASS, 1 on FAIL, with a textual report containing measured values (never an OCR target).
/// </summary>
internal sealed class TerminalGeometryDiagWindow : Window
{
    // AiPanelView.LayoutWebView holds the web inside a 6px inset; mirror it exactly.
    private const double PageInset = 6;

    private readonly Panel _host;
    private readonly Border _strip;
    private readonly NativeWebView _web;
    private readonly WebTerminalSession _session;
    private readonly string _reportDir;

    private readonly StringBuilder _report = new();
    private readonly List<string> _failures = [];

    public TerminalGeometryDiagWindow()
    {
        Title = "Zensavex terminal geometry visual test";
        Width = 1280;
        Height = 760;
        Topmost = true;
        Background = new SolidColorBrush(Color.Parse("#2b2b2b"));

        _reportDir = Environment.GetEnvironmentVariable("ZENSAVEX_DIAG_OUT")
            ?? Path.Combine(Path.GetTempPath(), "zensavex-terminal-diag");
        // Creating the directory does nothing if it already exists, so reruns overwrite earlier
        // reports and images in place.
        Directory.CreateDirectory(_reportDir);

        _web = new NativeWebView { Background = new SolidColorBrush(Color.Parse("#1e1e1e")) };
        AiPanelView.ConfigureTerminalWebView(_web);

        // Real bridge + real shell + real welcome/HTML/fit/resize ownership.
        _session = new WebTerminalSession(_web, Path.GetTempPath());

        // The panel's actual structure: DockPanel { status strip dock Bottom; Grid { tab strip; host } }.
        _host = new Panel { Background = Brushes.Transparent };
        _host.Children.Add(_web);
        _strip = new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 4),
            Child = new TextBlock { Text = "status strip stand-in" },
        };
        DockPanel.SetDock(_strip, Dock.Bottom);

        var tabStrip = new Border
        {
            Height = 34,
            Background = new SolidColorBrush(Color.Parse("#333333")),
            Child = new TextBlock { Text = "tab strip stand-in", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(8, 0) },
        };

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(tabStrip, 0);
        Grid.SetRow(_host, 1);
        grid.Children.Add(tabStrip);
        grid.Children.Add(_host);

        var dock = new DockPanel { LastChildFill = true };
        dock.Children.Add(_strip);
        dock.Children.Add(grid);
        Content = dock;

        // Posted rather than awaited inline so the run starts after Opened returns and the window
        // has been shown.
        Opened += (_, _) => Dispatcher.UIThread.Post(async () => await RunAsync());
        // Disposing the session on close releases its shell and bridge on both shutdown paths.
        Closed += (_, _) => _session.Dispose();
    }

    private async Task RunAsync()
    {
        try
        {
            Note($"=== terminal geometry visual test, {DateTime.Now:O} ===");
            // The forced failure goes through the same catch path as a real one, so it exercises
            // the FAIL report and exit code 1.
            if (Environment.GetEnvironmentVariable("ZENSAVEX_DIAG_FORCE_FAIL") == "1")
                throw new InvalidOperationException("synthetic failure (ZENSAVEX_DIAG_FORCE_FAIL)");
            await WaitForPageAsync();
            await SettleAsync();

            await CheckAsync("default-1280x760");

            // Maximize / restore.
            WindowState = WindowState.Maximized;
            await SettleAsync();
            await CheckAsync("maximized");
            // Captured before restoring, because ClientSize changes with the window state.
            var maxClient = ClientSize;

            WindowState = WindowState.Normal;
            await SettleAsync();
            await CheckAsync("restored");

            // Grow, shrink, then a sustained drag burst.
            double growW = Math.Max(900, maxClient.Width - 80), growH = Math.Max(560, maxClient.Height - 40);
            Width = growW; Height = growH;
            await SettleAsync();
            await CheckAsync($"grow-{(int)growW}x{(int)growH}");

            Width = 1000; Height = 600;
            await SettleAsync();
            await CheckAsync("shrink-1000x600");

            // Six steps of 40x30 every 60ms end at 1000+5*40 by 600+5*30 = 1200x750, matching the
            // label. The interval is far below the settle time, so several bounds events arrive
            // before any burst handling finishes.
            for (int i = 0; i < 6; i++)
            {
                Width = 1000 + i * 40;
                Height = 600 + i * 30;
                await Task.Delay(60);
            }
            await SettleAsync();
            await CheckAsync("drag-burst-1200x750");

            // Hide / resize / show.
            _host.IsVisible = false;
            await SettleAsync();
            Width = 1280; Height = 720;
            await SettleAsync();
            _host.IsVisible = true;
            await SettleAsync();
            await CheckAsync("hidden-resize-show");

            // Window larger than the 1200x800 clamp — the web must stay inside.
            Width = 1500; Height = 3000;
            await SettleAsync();
            await CheckAsync("oversize-clamp (informational)", informational: true);
        }
        catch (Exception ex)
        {
            // Any exception becomes a recorded failure, so the process can only exit 0 when every
            // check ran clean.
            _failures.Add("FATAL: " + ex.Message);
            Note("FATAL: " + ex);
        }
        finally
        {
            if (_failures.Count == 0) Note("VISUAL TEST: PASS");
            else
            {
                Note($"VISUAL TEST: FAIL ({_failures.Count})");
                foreach (var f in _failures) Note("  " + f);
            }
            // The report is written before shutdown because Shutdown ends the process. Console
            // output duplicates it for runs that only capture stdout.
            var path = Path.Combine(_reportDir, "report.txt");
            File.WriteAllText(path, _report.ToString());
            Console.WriteLine(_report.ToString());
            Console.WriteLine("report: " + path);
            // The exit code is set only under the classic desktop lifetime. Otherwise the window
            // just closes.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
                life.Shutdown(_failures.Count == 0 ? 0 : 1);
            else
                Close();
        }
    }

    private async Task WaitForPageAsync()
    {
        for (int i = 0; i < 60; i++)
        {
            var m = await PageMetricsAsync();
            // Rows > 0 means xterm has rendered. 60 polls of 250ms give roughly 15s, plus script
            // time. A timeout records a failure but the sequence still runs so the report shows
            // every state.
            if (m is not null && m.Rows > 0) return;
            await Task.Delay(250);
        }
        _failures.Add("page never reported rendered rows");
    }

    /// <summary>
    /// The delay must exceed the terminal's own debounce chain or measurements catch a half-applied
    /// resize.
    /// </summary>
    private static async Task SettleAsync()
    {
        // One native bounds event, the 150ms GeometryBurst, the 650ms repaint stabiliser,
        // and margin. Every measurement happens only after this.
        await Task.Delay(1300);
    }

    /// <summary>Measure managed + native + page geometry and assert the layout invariants.</summary>
    private async Task CheckAsync(string label, bool informational = false)
    {
        Note($"--- {label} ---");
        Note($"window: ClientSize={Fmt(ClientSize.Width)}x{Fmt(ClientSize.Height)} Scaling={RenderScaling}");

        double hostBottom = _host.TranslatePoint(new Point(0, _host.Bounds.Height), this)?.Y ?? double.NaN;
        Note($"managed: host.Bounds={Rect(_host.Bounds)} hostBottomInWindow={Fmt(hostBottom)} " +
             $"strip.H={Fmt(_strip.Bounds.Height)} web.Bounds={Rect(_web.Bounds)}");

        double nativeOverflow = MeasureNativeBottomOverflow(out var nativeDetail);
        Note("native: " + nativeDetail);

        var page = await PageMetricsAsync();
        Note("page: " + (page is null
            ? "(unavailable)"
            : $"ih={Fmt(page.Ih)} iw={Fmt(page.Iw)} dpr={page.Dpr} " +
              $"screenTop={Fmt(page.Top)} screenBottom={Fmt(page.Bottom)} rows={page.Rows}"));

        TryScreenshot(label);
        // Informational steps still log measurements and take a screenshot before returning.
        if (informational) return; // clamp case: geometry does not have to be clean here

        // --- invariants ---
        var header = hostBottom + _strip.Bounds.Height;
        // The host plus the status strip must fill the client height to within 1px. For example,
        // client 760 and strip 25 require a host bottom of 735.
        if (Math.Abs(header - ClientSize.Height) > 1.0)
            Fail($"host bottom {Fmt(hostBottom)} + strip {Fmt(_strip.Bounds.Height)} != client height {Fmt(ClientSize.Height)}");

        // An Avalonia child cannot poke outside the content area the way the bug needed,
        // so the page's view of the live viewport and the cached CEF surface are
        // verified separately.
        if (nativeOverflow > 0.5)
            Fail($"native surface extends {Fmt(nativeOverflow)}px below the window content area");

        if (page is null)
        {
            Fail("page metrics unavailable");
            return;
        }
        // If innerHeight differs from the managed web height by more than 1.5px, the page is still
        // laid out for a previous size.
        if (Math.Abs(page.Ih - _web.Bounds.Height) > 1.5)
            Fail($"page innerHeight {Fmt(page.Ih)} != web height {Fmt(_web.Bounds.Height)} (stale surface)");
        // The last xterm row must sit inside the viewport with the panel's bottom inset.
        // 0.75px of tolerance: row heights are fractional (CSS px), so the bottom lands on half pixels.
        if (page.Bottom > page.Ih - PageInset + 0.75)
            Fail($"xterm bottom row at {Fmt(page.Bottom)} overflows the {Fmt(page.Ih)}px viewport (limit {Fmt(page.Ih - PageInset)})");

        void Fail(string what) => _failures.Add(label + ": " + what);
    }

    private async Task<PageMetrics?> PageMetricsAsync()
    {
        try
        {
            // Missing screen elements report -1 for the rect fields, and rows counts rendered row
            // divs, which is zero before the first render.
            var json = await _web.InvokeScript(
                "JSON.stringify((function(){var s=document.querySelector('.xterm-screen');" +
                "var r=s?s.getBoundingClientRect():null;" +
                "var rows=document.querySelectorAll('.xterm-rows > div').length;" +
                "return {ih:window.innerHeight,iw:window.innerWidth,dpr:window.devicePixelRatio," +
                "top:r?r.top:-1,bottom:r?r.bottom:-1,h:r?r.height:-1,rows:rows};})())");
            // Any empty result, parse error or missing property yields null, which CheckAsync
            // records as a failure.
            if (string.IsNullOrEmpty(json)) return null;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new PageMetrics(
                root.GetProperty("ih").GetDouble(), root.GetProperty("iw").GetDouble(),
                root.GetProperty("dpr").GetDouble(), root.GetProperty("top").GetDouble(),
                root.GetProperty("bottom").GetDouble(), root.GetProperty("h").GetDouble(),
                root.GetProperty("rows").GetInt32());
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed record PageMetrics(double Ih, double Iw, double Dpr, double Top, double Bottom, double H, int Rows);

    /// <summary>
    /// Invariant culture keeps decimals as dots in the report on every locale.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Rect(Rect r) => $"({Fmt(r.X)},{Fmt(r.Y)} {Fmt(r.Width)}x{Fmt(r.Height)})";
    private void Note(string line) => _report.AppendLine(line);

    // ---------------------------------------------------------------------
    // Native geometry: ask the OS/toolkit where the CEF view actually is.
    // ---------------------------------------------------------------------

    // libobjc selector resolution stays here; objc_msgSend is bound per
    // signature below because the CLR does not expose its variadic entry.
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(LibObjC, EntryPoint = "sel_getUid")]
    private static extern IntPtr sel_getUid(string name);

    // objc_msgSend has no fixed C signature (every argument list differs),
    // so each call shape gets its own binding.
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr PtrMsg(IntPtr r, IntPtr s);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern CGRect RectMsg(IntPtr r, IntPtr s);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern CGRect RectMsgRectPtr(IntPtr r, IntPtr s, CGRect rect, IntPtr v);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern bool BoolMsg(IntPtr r, IntPtr s);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr NintMsg(IntPtr r, IntPtr s);

    /// <summary>
    /// The layout matches CGRect on 64-bit, where CGFloat is double: origin x,y then width,height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect { public double X, Y, W, H; }

    private static class Sel
    {
        /// <summary>
        /// The selectors are resolved once, the first time Sel is touched, which only happens on
        /// the macOS code paths.
        /// </summary>
        public static readonly IntPtr Window = sel_getUid("window");
        public static readonly IntPtr ContentView = sel_getUid("contentView");
        public static readonly IntPtr Superview = sel_getUid("superview");
        public static readonly IntPtr Frame = sel_getUid("frame");
        public static readonly IntPtr Bounds = sel_getUid("bounds");
        public static readonly IntPtr IsFlipped = sel_getUid("isFlipped");
        public static readonly IntPtr ConvertRectToView = sel_getUid("convertRect:toView:");
        public static readonly IntPtr WindowNumber = sel_getUid("windowNumber");
    }

    /// <summary>
    /// 0 when the CEF view fits the window content area; otherwise the number of
    /// pixels it extends past the content area's bottom edge.
    ///
    /// Measured in the view hierarchy: the page-side viewport can agree with a
    /// recorded size while the native surface is still cached at the old size.
    /// </summary>
    private double MeasureNativeBottomOverflow(out string detail)
    {
        detail = "(not macOS)";
        // Off macOS the native check reports zero overflow, so only the managed and page
        // invariants apply.
        if (!OperatingSystem.IsMacOS())
            return 0;

        var handle = _web.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle == IntPtr.Zero)
        {
            detail = "(no native handle)";
            return 0;
        }
        var window = PtrMsg(handle, Sel.Window);
        if (window == IntPtr.Zero)
        {
            detail = "(view has no window)";
            return 0;
        }

        // The overflow is measured against the window's content view, the area Avalonia lays out
        // into.
        var contentView = PtrMsg(window, Sel.ContentView);
        // convertRect: goes through the holder view's coordinate mapping so it
        // accounts for this view's own frame and flipping, not just a recorded
        // size or an unexamined super-view chain.
        var holder = PtrMsg(handle, Sel.Superview);
        // Without a superview there is no coordinate space to convert from, so no overflow is
        // reported.
        if (holder == IntPtr.Zero)
        {
            detail = "(no holder view)";
            return 0;
        }

        var frame = RectMsg(handle, Sel.Frame);
        // The web view's frame is in its superview's coordinates, so it is converted by the holder
        // into content-view coordinates; converting via the web view itself would apply its own
        // frame offset twice.
        var inContent = RectMsgRectPtr(holder, Sel.ConvertRectToView, frame, contentView);
        var contentBounds = RectMsg(contentView, Sel.Bounds);
        bool flipped = BoolMsg(contentView, Sel.IsFlipped);

        // Avalonia content views are flipped (y grows downward).
        double overflow = flipped
            ? (inContent.Y + inContent.H) - contentBounds.H
            : -inContent.Y;

        detail = $"webInContent=({Fmt(inContent.X)},{Fmt(inContent.Y)} {Fmt(inContent.W)}x{Fmt(inContent.H)}) " +
                 $"contentBounds={Fmt(contentBounds.W)}x{Fmt(contentBounds.H)} flipped={flipped} bottomOverflow={Fmt(overflow)}";
        return overflow;
    }

    private void TryScreenshot(string label)
    {
        // Window screenshot via screencapture(1). Needs Screen Recording permission;
        // the measured report above is the test's authoritative output either way.
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            var handle = _web.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero) return;
            var window = PtrMsg(handle, Sel.Window);
            if (window == IntPtr.Zero) return;
            // windowNumber returns an NSInteger. On 64-bit it fits the pointer-sized return, and
            // screencapture -l takes this number as the window id.
            var wid = (long)NintMsg(window, Sel.WindowNumber);
            var path = Path.Combine(_reportDir, label + ".png");
            // -x silences the shutter sound, -o drops the window shadow, and -l captures only this
            // window.
            var psi = new ProcessStartInfo("/usr/sbin/screencapture")
            {
                ArgumentList = { "-x", "-o", $"-l{wid}", path },
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            // The wait is capped at 5s so a stalled capture cannot hang the test.
            p?.WaitForExit(5000);
            // A file at or under 10,000 bytes is treated as no capture. Without Screen Recording
            // permission the tool can still write a small image, so existence alone is not proof.
            bool ok = File.Exists(path) && new FileInfo(path).Length > 10_000;
            Note("screenshot: " + (ok ? path : "unavailable (no Screen Recording permission)"));
        }
        catch (Exception ex)
        {
            Note("screenshot: unavailable " + ex.Message);
        }
    }
}
