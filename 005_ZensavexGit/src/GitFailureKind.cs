namespace Zensavex.Git;

/// <summary> A broad category of Git failure. </summary>
public enum GitFailureKind
{
  NotARepository,
  GitNotFound,
  Timeout,
  DubiousOwnership,
  AccessDenied,
  NotAWorkTree,
  /// <summary>
  /// Catch-all for any failure that fits none of the kinds above.
  /// </summary>
  Failed
}
