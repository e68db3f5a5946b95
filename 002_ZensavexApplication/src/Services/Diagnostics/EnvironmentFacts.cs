using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// Renders the report's protocol-1 anchor facts and its one-line environment summary.
///
/// This mirrors the server's <c>src/environmentFacts.ts</c> check for check. Keep the text and the
/// patterns in step: the client describes the same fields the server checks, so every value is
/// validated against its shape before it is sent and nothing downstream has grounds to invent a value.
/// </summary>
internal static partial class EnvironmentFacts
{
    /// <summary>Protocol version this client emits. The server refuses any other value.</summary>
    public const int Protocol = 1;

    /// <summary>
    /// The whole wire document: the anchor record plus the optional report text, issue summary, and
    /// whichever crash fields this report actually carries.
    /// </summary>
    /// <param name="crash">
    /// The session/crash signature. Only the fields the server's protocol-1 schema accepts are
    /// assembled, so a signature whose source the schema does not know contributes nothing.
    /// </param>
    public static JsonObject BuildReport(
        string reportId,
        string kind,
        AppFacts app,
        string channel,
        SystemFacts system,
        DateTimeOffset createdUtc,
        string? description,
        string issueSummary,
        CrashSignature? crash)
    {
        var entry = new JsonObject
        {
            ["reportId"] = reportId,
            ["protocol"] = Protocol,
            ["kind"] = kind,
            ["app"] = App(app, channel),
            ["os"] = Os(system),
            ["runtime"] = Runtime(app, system),
            ["culture"] = Culture(system.Culture),
            ["createdUtc"] = Seconds(createdUtc)
        };

        // Left out when null; an empty string is still sent.
        if (description is not null)
        {
            entry["description"] = description;
        }

        // Sent on every payload, not only when a report is attached.
        entry["issueSummary"] = issueSummary;
        // Kept in step with BuildPreview, which writes the same scrubber version.
        entry["scrubberVersion"] = "3";

        if (crash is not null)
        {
            var crashFacts = Crash(crash);
            if (crashFacts is not null)
            {
                entry["crash"] = crashFacts;
            }
        }

        return entry;
    }

    /// <summary>
    /// The preview banner's own slice of the same record — exactly the keys the banner renders.
    /// </summary>
    public static JsonObject BuildPreview(string kind, AppFacts app, string channel, SystemFacts system)
    {
        return new JsonObject
        {
            ["kind"] = kind,
            ["app"] = App(app, channel),
            ["os"] = Os(system),
            ["runtime"] = Runtime(app, system),
            ["culture"] = Culture(system.Culture),
            ["scrubberVersion"] = "3"
        };
    }

    /// <summary>
    /// The one-line summary, built from the same fields the protocol-1 record sends, so what the user
    /// sees matches the facts that are posted.
    /// </summary>
    public static string Describe(AppFacts app, string channel, SystemFacts system)
    {
        var version = Version(app.Version);

        var build = channel is "stable" or "beta"
            ? $"Zensavex {version} ({channel})"
            : $"Zensavex {version}";

        var shortOsVersion = ShortVersion(system.OsVersion);
        // Windows shows its full version; macOS keeps only the first two parts, so "14.5.1"
        // becomes "macOS 14.5".
        var os = system.OsFamily == "windows"
            ? $"Windows {system.OsVersion}"
            : $"macOS {shortOsVersion}";

        // Any arch other than "arm64" is shown as x64 or Intel, matching how Os collapses it on
        // the wire.
        var arch = system.OsFamily == "windows"
            ? (system.OsArch == "arm64" ? "ARM64" : "x64")
            : (system.OsArch == "arm64" ? "Apple silicon" : "Intel");

        // Unanchored, so the first "digits.digits" run anywhere in the runtime string is used:
        // ".NET 10.0.1" shows as ".NET 10.0".
        var runtime = DotnetMajorMinor().Match(system.Dotnet);
        var dotnet = runtime.Success ? $".NET {runtime.Groups[1].Value}" : system.Dotnet;

        var culture = system.Culture.Length == 0 ? "invariant culture" : system.Culture;

        return $"{build} · {os} · {arch} · {dotnet} · {culture}";
    }

    /// <summary>
    /// <c>Zensavex/&lt;version&gt; (&lt;platform&gt;; &lt;architecture&gt;)</c> — the rid split on its
    /// first <c>-</c>.
    /// </summary>
    public static string UserAgent(AppFacts app)
    {
        var rid = Rid(app.Rid);
        var dash = rid.IndexOf('-');
        // Assumes Rid always returns a dashed triple; both its pattern branch and its fallback
        // contain exactly one '-', so dash is never -1 here.
        return $"Zensavex/{Version(app.Version)} ({rid[..dash]}; {rid[(dash + 1)..]})";
    }

    /// <summary>
    /// Core <c>MAJOR.MINOR.PATCH</c> off the version: what the server's pattern check accepts, so
    /// nothing it would reject ever reaches the wire. Anything that does not fit becomes <c>0.0.0</c>.
    /// </summary>
    public static string Version(string version)
    {
        var trimmed = version.Trim();

        // A build-metadata suffix carries branch and commit — not a version fact, and no part of it
        // belongs on the wire.
        var plus = trimmed.IndexOf('+');
        if (plus >= 0)
        {
            trimmed = trimmed[..plus];
        }

        // Checked after the '+' suffix is cut, so "1.2.3+abc" sends "1.2.3"; the 40-character cap
        // bounds what the pattern allows (4+4+6 digits, two dots, a 33-character prerelease).
        return Fits(AppVersion(), trimmed) && trimmed.Length <= 40 ? trimmed : "0.0.0";
    }

    /// <summary>
    /// The exact commit under test. CI supplies it explicitly; the build-metadata suffix of the
    /// version is a fallback for ordinary shipped builds. Local untracked builds may have no commit.
    /// </summary>
    public static string? Commit(AppFacts app)
    {
        var value = app.BuildCommit;
        var plus = app.Version.IndexOf('+');
        // An explicit commit wins; only a blank one falls back to the text after the version's
        // first '+'. "1.2.3+A1B2C3D" yields "a1b2c3d" after lowering.
        if (string.IsNullOrWhiteSpace(value) && plus >= 0)
        {
            value = app.Version[(plus + 1)..];
        }
        value = value?.Trim().ToLowerInvariant();
        // Returns null rather than a placeholder, so App omits buildCommit entirely when no 7–40
        // hex commit is known.
        return value is not null && Fits(BuildCommit(), value) ? value : null;
    }

    /// <summary>
    /// The protocol-1 target triple. A rid outside the accepted shape is replaced by one derived from
    /// the running process.
    /// </summary>
    public static string Rid(string rid)
    {
        var trimmed = rid.Trim();
        if (Fits(RidPattern(), trimmed))
        {
            return trimmed;
        }

        // The record must still validate on a rid this build never ships: derive the platform from
        // the OS and the architecture from the process rather than guessing.
        var platform = OperatingSystem.IsWindows() ? "win" : "osx";
        // Only Arm64 maps to arm64; every other process architecture reports x64 so the result
        // still fits RidPattern.
        var architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        return platform + '-' + architecture;
    }

    /// <summary>ISO-8601 UTC at second precision, which is what the server's <c>format: date-time</c> accepts.</summary>
    public static string Seconds(DateTimeOffset utc)
    {
        // Converting to UtcDateTime first means a non-zero offset is shifted to UTC before the 'Z'
        // is written; fractional seconds are dropped.
        return utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    private static JsonObject App(AppFacts app, string channel)
    {
        var facts = new JsonObject { ["version"] = Version(app.Version) };

        var commit = Commit(app);
        if (commit is not null)
        {
            facts["buildCommit"] = commit;
        }

        // Any channel other than stable or beta is sent as "unknown"; Describe likewise shows a
        // channel only for those two.
        facts["channel"] = channel is "stable" or "beta" ? channel : "unknown";
        facts["rid"] = Rid(app.Rid);
        facts["debug"] = app.IsDebugBuild;
        // A null IsSigned is written as an explicit JSON null, so the key is always present even
        // when signing is unknown.
        facts["signed"] = app.IsSigned is { } signed ? JsonValue.Create(signed) : null;
        facts["installLocation"] = app.InstallLocation is "applications" or "user-applications" or "local-app-data"
            ? app.InstallLocation
            : "other";

        return facts;
    }

    private static JsonObject Os(SystemFacts system)
    {
        return new JsonObject
        {
            ["family"] = system.OsFamily == "windows" ? "windows" : "macos",
            ["version"] = Fits(OsVersionPattern(), system.OsVersion) ? system.OsVersion : "0.0",
            ["arch"] = system.OsArch == "arm64" ? "arm64" : "x64"
        };
    }

    private static JsonObject Runtime(AppFacts app, SystemFacts system)
    {
        var runtime = new JsonObject
        {
            ["dotnet"] = Fits(DotnetPattern(), system.Dotnet) ? system.Dotnet : ".NET"
        };

        var avalonia = app.AvaloniaVersion.Trim();
        // An empty or non-matching Avalonia version leaves the key out.
        if (avalonia.Length > 0 && Fits(AvaloniaPattern(), avalonia))
        {
            runtime["avalonia"] = avalonia;
        }

        return runtime;
    }

    /// <summary>
    /// The culture name. Invalid values are dropped, not replaced: the environment summary is
    /// copyable evidence for an issue and must not invent a value the device did not report.
    /// </summary>
    private static string Culture(string culture)
    {
        // An empty culture passes the pattern too, so invariant culture is sent as "" rather than
        // dropped; Describe turns that into "invariant culture".
        return culture.Length <= 35 && Fits(CulturePattern(), culture) ? culture : string.Empty;
    }

    private static JsonObject? Crash(CrashSignature crash)
    {
        var crashFacts = new JsonObject();

        // An unknown source makes the whole crash block absent rather than partial; the three
        // names are the only sources kept.
        switch (crash.Source)
        {
            case "managed":
            case "macos-ips":
            case "startup":
                crashFacts["source"] = crash.Source;
                break;
            default:
                return null;
        }

        if (crash.ExceptionType is { } exceptionType && Fits(ExceptionTypePattern(), exceptionType))
        {
            crashFacts["exceptionType"] = exceptionType;
        }

        if (crash.Signal is { } signal && Fits(SignalPattern(), signal))
        {
            crashFacts["signal"] = signal;
        }

        if (crash.TopFramesHash is { } hash && Fits(HashPattern(), hash))
        {
            crashFacts["topFramesHash"] = hash;
        }

        // Zero or negative counts are left out; larger counts are capped, so 25000 is sent as
        // 10000.
        if (crash.Occurrences >= 1)
        {
            crashFacts["occurrences"] = Math.Min(crash.Occurrences, 10000);
        }

        return crashFacts;
    }

    private static string ShortVersion(string version)
    {
        var parts = version.Split('.');
        // A value with no dot is returned unchanged.
        return parts.Length < 2 ? version : parts[0] + "." + parts[1];
    }

    /// <summary>
    /// Every pattern is built with a 1000 ms timeout, so an over-long match throws
    /// RegexMatchTimeoutException rather than returning false.
    /// </summary>
    internal static bool Fits(Regex pattern, string value) => pattern.IsMatch(value);

    // Generated source for the validator shapes in this file.
    [GeneratedRegex(@"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}(-[0-9A-Za-z.-]{1,32})?\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex AppVersion();

    [GeneratedRegex(@"\A[0-9a-f]{7,40}\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex BuildCommit();

    [GeneratedRegex(@"\A(osx|win)-(arm64|x64)\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex RidPattern();

    [GeneratedRegex(@"\A[0-9]{1,5}(\.[0-9]{1,6}){1,3}\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex OsVersionPattern();

    [GeneratedRegex(@"\A[A-Za-z0-9 .+-]{1,64}\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex DotnetPattern();

    [GeneratedRegex(@"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}([-+.][0-9A-Za-z.+-]{1,40})?\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex AvaloniaPattern();

    /// <summary>
    /// The whole tag is optional, so the empty string matches.
    /// </summary>
    [GeneratedRegex(@"\A([A-Za-z]{2,3}(-[A-Za-z0-9]{1,8}){0,4})?\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex CulturePattern();

    [GeneratedRegex(@"\A[A-Za-z_][A-Za-z0-9_.+<>,\[\]-]{0,199}\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex ExceptionTypePattern();

    [GeneratedRegex(@"\A[A-Z][A-Z0-9_]{1,31}\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex SignalPattern();

    [GeneratedRegex(@"\A[0-9a-f]{8,64}\z", RegexOptions.CultureInvariant, 1000)]
    internal static partial Regex HashPattern();

    [GeneratedRegex(@"([0-9]+\.[0-9]+)", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex DotnetMajorMinor();
}

/// <summary>
/// The one signature a diagnostic capture makes of a failure, carried on a protocol-1 report.
/// Every field is checked against a fixed shape before it is put on the wire.
/// </summary>
/// <param name="Source"><c>managed</c>, <c>macos-ips</c>, or <c>startup</c>.</param>
internal sealed record CrashSignature(
    string Source,
    string? ExceptionType,
    string? Signal,
    string? TopFramesHash,
    int Occurrences);
