using System;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// The staged report is gone — it was not prepared here, or it has expired.
/// </summary>
public sealed class StagedReportExpiredException : InvalidOperationException
{
    /// <summary>
    /// Takes no arguments and always carries the same player-facing text, telling the player to
    /// prepare the report again.
    /// </summary>
    public StagedReportExpiredException()
        : base("This report was not prepared here, or it has expired. Prepare it again.")
    {
    }
}
