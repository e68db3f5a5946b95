using System;
using Zensavex.Application.Services.ZensavexServer;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// Which trigger side effects this app session owns. The release record owns every
/// settlement; any other session defers to the release record's standing and settles an
/// obligation only while that standing is readable and not signed in to the same session.
/// </summary>
public sealed class TriggerSessionOwnership
{
  /// <summary>
  /// Owns every settlement, unconditionally.
  /// </summary>
  public static TriggerSessionOwnership Release { get; } = new(releaseRecord: null);

  /// <summary>
  /// Null means this session is the release and owns every settlement.
  /// </summary>
  private readonly Func<ZensavexAccountStanding>? _releaseRecord;

  /// <summary>
  /// Ownership derived from `store`: no store, or the release record itself, owns every
  /// settlement; any other record defers to
  /// <see cref="ZensavexServerAccountStore.ReleaseRecordStanding"/>.
  /// </summary>
  public static TriggerSessionOwnership For(ZensavexServerAccountStore? store)
  {
    // A missing store counts as the release, so it settles everything.
    return store is not null && !store.IsReleaseRecord
      ? new TriggerSessionOwnership(store.ReleaseRecordStanding)
      : Release;
  }

  /// <summary>
  /// Ownership that defers to `releaseRecord`, the release record's standing
  /// (see <see cref="MaySettle"/>). For a store use <see cref="For"/>.
  /// </summary>
  /// <exception cref="ArgumentNullException">`releaseRecord` is missing.</exception>
  public static TriggerSessionOwnership BesideRelease(Func<ZensavexAccountStanding> releaseRecord)
  {
    return new TriggerSessionOwnership(
      releaseRecord ?? throw new ArgumentNullException(nameof(releaseRecord)));
  }

  private TriggerSessionOwnership(Func<ZensavexAccountStanding>? releaseRecord)
  {
    _releaseRecord = releaseRecord;
  }

  /// <summary>
  /// Whether this session may settle an obligation of `issuer`, `accountId` and
  /// `sessionId`: always for the release; otherwise only while the release record's
  /// standing is available and it is not signed in to that same session.
  /// </summary>
  public bool MaySettle(string issuer, string accountId, string sessionId)
  {
    if (_releaseRecord is null)
    {
      return true;
    }

    // Read on every call, so a change to the release record's sign-in takes effect on the next
    // check.
    var standing = _releaseRecord();
    if (!standing.IsAvailable)
    {
      // If the release record's standing cannot be read, this session holds back rather than risk
      // settling twice.
      return false;
    }

    var release = standing.SignedIn;
    // Settles when the release is signed out, or signed in to any other issuer, account or
    // session; all three must match for this session to defer.
    return release is null
      || (!string.Equals(release.Issuer, issuer, StringComparison.Ordinal)
        || !string.Equals(release.AccountId, accountId, StringComparison.Ordinal)
        || !string.Equals(release.SessionId, sessionId, StringComparison.Ordinal));
  }
}
