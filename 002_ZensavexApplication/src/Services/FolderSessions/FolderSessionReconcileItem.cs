namespace Zensavex.Application.Services.FolderSessions;

using System;

/// <summary>
/// One session the nightly reconcile pass found work for. Carries identity and the finding; never
/// raw paths — everything needed to decide is re-derived from the row and the resume flow itself.
/// </summary>
/// <param name="Key">The folder session key (an advisory-lock identity, privacy-safe by itself).</param>
/// <param name="SessionId">The session the finding was read from — logging identity only.</param>
/// <param name="Finding">The reconcile finding.</param>
public sealed record FolderSessionReconcileItem(
    string Key, Guid? SessionId, FolderSessionReconcileFinding Finding);
