using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using Zensavex.Application.Services.Automation.Telegram;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Turns a voice note into its text by running the whisper command line on it -- the same
/// "find a program the user installed, run it, read what it said" reach the agent CLI seam takes.
/// </summary>
public sealed partial class WhisperCliTranscriber : ISpeechTranscriber
{
    /// <summary>The command word whisper ships.</summary>
    internal const string Command = "whisper";

    /// <summary>The model whisper is asked to use.</summary>
    internal const string Model = "small";

    /// <summary>How long one transcription may take. Transcription is roughly real-time on a desktop
    /// CPU, so a voice note of over a minute or two is what this leaves room for.</summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    /// <summary>Enough for any transcript; whisper prints timestamps and progress alongside the text.</summary>
    private const int MaxOutputChars = 1024 * 1024;

    private readonly Func<string, string?> _locate;
    private readonly HeadlessCliRun _run;
    private readonly ILogger _logger;

    /// <summary>Production constructor: locates "whisper" on the PATH and runs it through the real process seam.</summary>
    public WhisperCliTranscriber(ILogger<WhisperCliTranscriber>? logger = null)
        : this(AgentCliLocator.Locate,
               (invocation, timeout, ct) => AgentCliRunner.RunAsync(invocation, timeout, MaxOutputChars, ct),
               logger)
    {
    }

    /// <summary>Test seam: the location reader and the process runner are both impostors.</summary>
    internal WhisperCliTranscriber(Func<string, string?> locate, HeadlessCliRun run, ILogger? logger = null)
    {
        _locate = locate ?? throw new ArgumentNullException(nameof(locate));
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public bool IsAvailable => _locate(Command) is not null;

    /// <inheritdoc />
    public async Task<string?> TranscribeAsync(string audioPath, string? language, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioPath);

        var executable = _locate(Command);
        if (executable is null)
            return null;
        // A missing file yields null, as an unavailable tool does, instead of an exception.
        if (!File.Exists(audioPath))
            return null;

        // A fresh folder beside the audio: the transcript inside is named after it (songs.ogg -> songs.txt),
        // and the folder is removed afterwards.
        var output = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(audioPath))!,
            $"whisper-{Guid.NewGuid():N}");
        // The finally below removes the folder even when the run fails, times out or is cancelled.
        try
        {
            Directory.CreateDirectory(output);
            var invocation = new AgentCliInvocation(
                File: executable,
                Arguments: BuildArgs(audioPath, output, language),
                WorkingDirectory: output,
                RedirectIo: false);

            AgentCliResult result;
            try
            {
                // A timeout is reported as a warning and a null transcript; it does not propagate
                // to the caller.
                result = await _run(invocation, Timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Whisper took longer than {Seconds} s; the voice message is not transcribed",
                    Timeout.TotalSeconds);
                return null;
            }

            // A nonzero exit means no usable transcript, even if a text file was partly written.
            if (result.ExitCode != 0)
            {
                _logger.LogWarning("Whisper exited with code {Exit}; the voice message is not transcribed",
                    result.ExitCode);
                return null;
            }

            // Whisper names its output after the audio file's base name, so "note.ogg" is read
            // back as "note.txt" in the fresh folder.
            var transcriptPath = Path.Combine(
                output,
                Path.GetFileNameWithoutExtension(audioPath) + ".txt");
            if (!File.Exists(transcriptPath))
                return null;

            // Every run of whitespace, line breaks included, collapses to one space, so a
            // multi-line transcript becomes one line.
            var text = Spaces().Replace(await File.ReadAllTextAsync(transcriptPath, ct).ConfigureAwait(false), " ").Trim();
            // A transcript that is only whitespace counts as no transcript.
            return text.Length == 0 ? null : text;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            _logger.LogWarning(ex, "Whisper could not be run; the voice message is not transcribed");
            return null;
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the result or an exception
            // already in flight.
            try
            {
                if (Directory.Exists(output))
                    Directory.Delete(output, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // What could not be removed is left behind.
            }
        }
    }

    /// <summary>The whisper command line for one audio file.</summary>
    internal static IReadOnlyList<string> BuildArgs(string audioPath, string outputDirectory, string? language)
    {
        // The audio path comes first, ahead of the flags.
        var args = new List<string>
        {
            audioPath,
            "--model", Model,
            // A txt file to read, and nothing about it to print.
            "--output_format", "txt",
            "--output_dir", outputDirectory,
            "--verbose", "False",
            "--fp16", "False",
        };

        // Without a recognised language, no --language flag is passed and whisper detects the
        // language itself.
        var code = Language(language);
        if (code is not null)
            args.AddRange(["--language", code]);

        return args;
    }

    /// <summary>
    /// Whisper speaks ISO 639-1 codes; the channel names the user's choice loosely
    /// ("Russian" / "English"), and anything outside the two it offers is left to autodetect.
    /// </summary>
    private static string? Language(string? language) =>
        language?.Trim().ToLowerInvariant() switch
        {
            "ru" or "russian" => "ru",
            "en" or "english" => "en",
            _ => null,
        };

    /// <summary>
    /// Matches any run of one or more whitespace characters.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
