namespace Zensavex.Application.Services.Automation.Telegram;

// Availability is a derived probe of a configured executable, never a permission grant.
// The caller owns removal of the downloaded file; cancellation leaves no private stage behind.
public interface ISpeechTranscriber
{
    /// <summary>
    /// Takes a downloaded file the caller later removes; the language argument guides recognition.
    /// </summary>
    Task<string> TranscribeAsync(string audioPath, string language, CancellationToken ct);
}
