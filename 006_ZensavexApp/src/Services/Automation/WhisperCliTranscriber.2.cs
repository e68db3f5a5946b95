using System.Text.RegularExpressions;
using Zensavex.Application.Services.Automation.Telegram;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Transcribes voice messages with the openai-whisper CLI (PATH command <c>whisper</c>) using its
/// <c>small</c> model: a voice note dictated into Telegram becomes text. The model is left to
/// auto-detect the language unless a known language is passed per run.
/// </summary>
/// <remarks>
/// Every failure degrades to <c>null</c> — whisper is absent by default, the run may take two minutes, and
/// a transcript is a nicety rather than a requirement. The output directory, made beside the audio file,
/// is removed once the text is read.
/// </remarks>
public sealed partial class WhisperCliTranscriber : ISpeechTranscriber
{
    internal const string Command = "whisper";

    internal const string Model = "small";

    /// <summary>
    /// The longest whisper may run; a fixed ceiling, not a configurable one. Past it the voice note
    /// is left untranscribed.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    /// <summary>The most output whisper may produce; its verbose progress is off, so this is a defensive bound.</summary>
    private const int MaxOutputChars = 1 << 20;

    private readonly Func<string, string?> _locate;

    private readonly HeadlessCliRun _run;

    private readonly ILogger _logger;

    public WhisperCliTranscriber(ILogger<WhisperCliTranscriber>? logger = null)
        : this(AgentCliLocator.Locate, (invocation, timeout, ct) => AgentCliRunner.RunAsync(invocation, timeout, MaxOutputChars, ct), logger)
    {
    }

    internal WhisperCliTranscriber(Func<string, string?> locate, HeadlessCliRun run, ILogger? logger = null)
    {
        _locate = locate ?? throw new ArgumentNullException(nameof(locate));
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// This checks only that whisper is on PATH; a run can still fail later and come back as null.
    /// </summary>
    public bool IsAvailable => _locate(Command) is not null;

    public async Task<string?> TranscribeAsync(string audioPath, string? language, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioPath);
        var command = _locate(Command);
        if (command is null)
        {
            return null;
        }
        // A missing audio file gives null rather than an exception, which matches the
        // degrade-to-null rule.
        if (!File.Exists(audioPath))
        {
            return null;
        }

        // Beside the audio file; removed again in the finally below.
        var output = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(audioPath))!, $"whisper-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(output);
            var arguments = BuildArgs(audioPath, output, language);
            AgentCliResult result;
            try
            {
                // The output directory doubles as the working directory, so whisper's side files
                // land where the finally removes them.
                result = await _run(new AgentCliInvocation(command, arguments, WorkingDirectory: output, DisableContainment: false), Timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Whisper took longer than {Seconds} s; the voice message is not transcribed", Timeout.TotalSeconds);
                return null;
            }
            if (result.ExitCode != 0)
            {
                _logger.LogWarning("Whisper exited with code {Exit}; the voice message is not transcribed", result.ExitCode);
                return null;
            }
            // whisper names its outputs after the input file.
            var transcript = Path.Combine(output, Path.GetFileNameWithoutExtension(audioPath) + ".txt");
            if (!File.Exists(transcript))
            {
                return null;
            }
            // Runs of whitespace, including the newlines between segments, collapse to single
            // spaces. If only whitespace is left, the result is null, not "".
            var text = Spaces().Replace(await File.ReadAllTextAsync(transcript, ct).ConfigureAwait(false), " ").Trim();
            return text.Length == 0 ? null : text;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            _logger.LogWarning(ex, "Whisper could not be run; the voice message is not transcribed");
            return null;
        }
        finally
        {
            // Cleanup runs on every path, including timeout and cancellation, and a failed delete
            // never hides the real result.
            try { if (Directory.Exists(output)) { Directory.Delete(output, recursive: true); } }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a stale output dir is harmless */ }
        }
    }

    internal static IReadOnlyList<string> BuildArgs(string audioPath, string outputDirectory, string? language)
    {
        // With --verbose False, progress output stays small. With --fp16 False, whisper avoids the
        // half-precision warning and path on CPU.
        var arguments = new List<string> { audioPath, "--model", Model, "--output_format", "txt", "--output_dir", outputDirectory, "--verbose", "False", "--fp16", "False" };
        if (Language(language) is { } lang)
        {
            arguments.AddRange(["--language", lang]);
        }
        return arguments;
    }

    /// <summary>Maps a requested language to whisper's <c>--language</c> (anything unknown → null, meaning auto-detect).</summary>
    private static string? Language(string? language) => language?.Trim().ToLowerInvariant() switch
    {
        "ru" or "russian" => "ru",
        "en" or "english" => "en",
        _ => null,
    };

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
