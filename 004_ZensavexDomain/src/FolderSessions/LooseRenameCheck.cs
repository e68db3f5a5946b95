using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.FolderSessions;

/// <summary>
/// One rename both loose-tier conflict checks need.
///
/// <para><b>Names:</b> <see cref="OldRelativePath"/> and
/// <see cref="NewRelativePath"/> are normal forward-slash relative paths.</para>
///
/// <para><b>Fingerprints:</b> the expected/current pairs are the bytes the
/// checker <i>read</i> before and now; the checker never reads the repository itself.</para>
///
/// <para><b>The session (tier 4):</b> <see cref="Session"/> describes the
/// session's capability when the selected characteristic <i>is</i> the session;
/// otherwise it is <see cref="LooseObjectFingerprint.Absent"/> and
/// <see cref="SessionLink"/> is <see langword="null"/>. The checker does not
/// design that characteristic — it does not even know which role it plays.</para>
/// </summary>
/// <param name="OldRelativePath">Repository-relative path for the source name.</param>
/// <param name="NewRelativePath">Repository-relative path for the destination name.</param>
/// <param name="ExpectedOld">Loose-read result of the old selection before renewal.</param>
/// <param name="CurrentOld">Loose-read result of the old selection now.</param>
/// <param name="ExpectedNew">Loose-read result of the new selection before renewal.</param>
/// <param name="CurrentNew">Loose-read result of the new selection now.</param>
/// <param name="NamesAreOneEntry">No-follow predicate: both names are exactly the linked checkout entry — one object under case-insensitive decoding.</param>
/// <param name="Session">Session capability fingerprint when that tier is in use, otherwise <see cref="LooseObjectFingerprint.Absent"/>.</param>
/// <param name="SessionLink">Typed symlink/reparse disposition for the session path, or <see langword="null"/> when tier 4 is not in use.</param>
/// <param name="LinksSupported">Whether the linked volume supports symlinks — <see langword="false"/> forces every symlink disposition to unsupported.</param>
public sealed record LooseRenameCheck(
    string OldRelativePath,
    string NewRelativePath,
    LooseObjectFingerprint ExpectedOld,
    LooseObjectFingerprint CurrentOld,
    LooseObjectFingerprint ExpectedNew,
    LooseObjectFingerprint CurrentNew,
    bool NamesAreOneEntry,
    LooseObjectFingerprint Session,
    LinkTargetSafety? SessionLink,
    bool LinksSupported);
