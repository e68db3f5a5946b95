namespace Zensavex.App.Services;

/// <summary>What <see cref="UiExceptionRecoveryPolicy.Decide"/> made of an exception the global UI handlers caught.</summary>
internal enum UiExceptionVerdict
{
    /// <summary>Swallow it: the app keeps running and shows the notice.</summary>
    Recover,
    /// <summary>A fatal process condition: the crash path runs.</summary>
    CrashFatal,
    /// <summary>Startup has not completed: there is no shell to return to.</summary>
    CrashBeforeStartup,
    /// <summary>Too many recoveries in the storm window.</summary>
    CrashStorm,
}
