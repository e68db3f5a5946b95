namespace Zensavex.Application.Services.Automation.Runs;

// Outcomes of reading one durable run file. Corrupt is definite malformed content, Unavailable is
// platform trouble or a bound-time race, and TooLarge means the bound-checked file handle rejected
// the native length rather than trusting length metadata.
internal enum RunFileState
{
    /// <summary>
    /// Only Ok carries usable content; every other state makes the record unreadable.
    /// </summary>
    Ok,
    Missing,
    Unavailable,
    Corrupt,
    /// <summary>
    /// A record written by a later schema, kept apart from Corrupt so it is not taken as damage.
    /// </summary>
    NewerSchema,
    TooLarge,
}
