using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.ZensavexServer;

public sealed partial class ZensavexServerAccountStore
{
    public const string FileName = "account.json";

    /// <summary>
    /// Records carrying a higher number are left alone; lower numbers are set aside.
    /// </summary>
    private const int Schema = 1;
    /// <summary>
    /// 262144 bytes is 256 KiB; a larger file is refused on every read path.
    /// </summary>
    private const long MaxFileBytes = 262144L;
    private const string CorruptSuffix = ".corrupt";
    private const string CorruptMarkerSuffix = ".unreadable";

    private readonly string _root;
    private readonly IFolderFileSystem _fileSystem;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes every read-change-write in this process; the marker file carries the corrupt
    /// state across processes.
    /// </summary>
    private readonly Lock _gate = new();
    private ZensavexAccountAvailability _lastLogged;

    internal ZensavexServerAccountStore(
        string root,
        IFolderFileSystem fileSystem,
        ILogger? logger = null,
        string fileName = FileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // The name must equal its own last path segment, so "sub/account.json" (last segment
        // "account.json") is rejected. Dot names are rejected too, so the record cannot be hidden
        // or be a relative segment like "..".
        if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal) ||
            fileName.StartsWith('.'))
        {
            throw new ArgumentException("The record's file name is a plain file name.", nameof(fileName));
        }

        _root = root;
        RecordFileName = fileName;
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logger = logger ?? NullLogger.Instance;
    }

    public static string RootOf(string dataRoot)
    {
        // The record lives under the automation data root, in its "server" folder.
        return Path.Combine(DataRootLayout.Automation(dataRoot), "server");
    }

    public static string SecretsRootOf(string dataRoot)
    {
        return Path.Combine(dataRoot, "secrets", "zensavex-server");
    }

    public string RecordFileName { get; }

    /// <summary>
    /// Only the release record is named FileName; other names keep their own files.
    /// </summary>
    public bool IsReleaseRecord => string.Equals(RecordFileName, FileName, StringComparison.Ordinal);

    public string FilePath => Path.Combine(_root, RecordFileName);

    private string MarkerPath => FilePath + CorruptMarkerSuffix;

    public ZensavexAccountStanding Observe()
    {
        using var _ = _gate.EnterScope();
        var standing = ObserveLocked();
        NoteAvailability(standing.Availability);
        return standing;
    }

    /// <summary>
    /// The signed-in account, or nothing. Every reason a sign-in cannot be
    /// read — no record, an unreadable one, one set aside — reads as not
    /// signed in; call <see cref="Observe"/> to tell them apart.
    /// </summary>
    public ZensavexServerAccountRecord? Read()
    {
        var standing = Observe();
        // Newer, corrupt, unreadable and missing all read as null here.
        return standing is { IsAvailable: true } ? standing.Record : null;
    }

    /// <summary>
    /// Writes the account whole. An account in force is only ever moved by
    /// <see cref="Update"/>, which ties the write to the sign-in it changed.
    /// </summary>
    public void Write(ZensavexServerAccountRecord account)
    {
        ArgumentNullException.ThrowIfNull(account);

        using var _ = _gate.EnterScope();

        RunFiles.CreatePrivateDirectory(_root);    // Zensavex's own state, where a local install keeps it
        // A record from a newer schema is never overwritten. A missing record, or one whose
        // version cannot be read, gives null, and the write goes ahead.
        var recordedSchema = SchemaOnDisk();
        if (recordedSchema > Schema)
        {
            throw new IOException("A newer Zensavex keeps this account record.");
        }

        WriteLocked(new Stored { Schema = Schema, Account = account });
        // These run only after the write succeeded. If WriteLocked throws, the marker and the
        // set-aside copies stay, and the record still reads as corrupt.
        TryDeleteFile(MarkerPath);                 // a fresh answer clears the standing
        DropSetAsideLocked();                      // and the record it supersedes
    }

    /// <summary>
    /// Changes the account already in force, and only if it is the account the
    /// caller read — "same sign-in" is decided by who signed in, not by where
    /// they signed in.
    ///
    /// A sign-in starting over another writes the whole account; keeping its
    /// identity while changing its tokens is not a change of the answer.
    /// </summary>
    public ZensavexServerAccountRecord? Update(
        ZensavexAccountIdentity expected,
        Func<ZensavexServerAccountRecord, ZensavexServerAccountRecord> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        using var _ = _gate.EnterScope();

        // A record that cannot be read is not changed.
        var bytes = RunFiles.ReadAllBytes(FilePath, MaxFileBytes);
        if (bytes is null)
        {
            return null;
        }

        Stored? parsed;

        try { parsed = Parse(bytes); }
        catch (Exception ex) when (IsUnreadableRecord(ex)) { return null; }

        var current = parsed?.Account;
        // Only the sign-in the caller read may be changed. A different account, or a record set
        // aside meanwhile, returns null with nothing written.
        if (current is null || current.Identity != expected)
        {
            return null;
        }

        var next = change(current);
        // A null result or the same instance means no change: nothing is written, and the record
        // in force is returned.
        if (next is null || ReferenceEquals(next, current))
        {
            return current;
        }

        // Issuer, account and session are what make up the sign-in. Changing any of them here
        // would swap the sign-in under the caller's identity check.
        if (!string.Equals(next.Issuer, current.Issuer, StringComparison.Ordinal) ||
            !string.Equals(next.AccountId, current.AccountId, StringComparison.Ordinal) ||
            !string.Equals(next.SessionId, current.SessionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "An update keeps the record's sign-in; a new sign-in is written whole.");
        }

        // parsed cannot be null here, because current came from it. Members this version does not
        // know are written back so they survive the update.
        WriteLocked(new Stored { Schema = Schema, Account = next, Unknown = parsed!.Unknown });
        return next;
    }

    public void Delete()
    {
        using var _ = _gate.EnterScope();

        // Failing to remove the record throws, so a sign-in never looks removed while it is still
        // on disk. The marker is removed on a best-effort basis.
        TryDeleteFile(FilePath, throwOnFailure: true);
        TryDeleteFile(MarkerPath);
    }

    /// <summary>
    /// Clears the record only when it is the sign-in the caller means — one
    /// background service ending another's sign-in is not removal.
    /// </summary>
    public bool DeleteIfSession(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        using var _ = _gate.EnterScope();

        var standing = ObserveLocked();

        // An unreadable, corrupt or newer record is never deleted by session; only a readable
        // record with this exact session id is.
        if (standing is not { IsAvailable: true } ||
            standing.Record is not { } record ||
            !string.Equals(record.SessionId, sessionId, StringComparison.Ordinal))
        {
            return false;
        }

        TryDeleteFile(FilePath, throwOnFailure: true);
        TryDeleteFile(MarkerPath);
        return true;
    }

    /// <summary>
    /// The vault slots the set-aside records name — the sign-in a set-aside
    /// record named is refused once only the sign-in is left, and its key has
    /// to go with it or the vault keeps invisible entries forever.
    /// </summary>
    public IReadOnlyList<ZensavexServerSecretKey> SetAsideSlots()
    {
        using var _ = _gate.EnterScope();

        if (ObserveLocked().Availability != ZensavexAccountAvailability.Corrupt)
        {
            return [];
        }

        var slots = new List<ZensavexServerSecretKey>();

        foreach (var path in SetAsidePaths())
        {
            // The same pair can be named by several set-aside copies; checking the access slot
            // keeps each pair once.
            if (SlotsNamedIn(path) is (var access, var refresh)
                && !slots.Contains(access))
            {
                slots.AddRange([access, refresh]);
            }
        }

        return slots;
    }

    /// <summary>
    /// Forgets the corrupt record — the standing, the marker, and every record
    /// set aside beside it. Deleting the file alone clears only the standing:
    /// the next timer tick would set the bytes right back aside. Refuses
    /// anything that is not corrupt — a good record never goes this way.
    /// </summary>
    public bool ForgetCorrupt()
    {
        using var _ = _gate.EnterScope();

        if (ObserveLocked().Availability != ZensavexAccountAvailability.Corrupt)
        {
            return false;
        }

        // Copies go first; if removing the marker then throws, the standing stays corrupt and a
        // later call can finish the job.
        DropSetAsideLocked();
        TryDeleteFile(MarkerPath, throwOnFailure: true);
        // Resetting the last noted state means a later corrupt or newer state counts as a change
        // and is logged again.
        NoteAvailability(ZensavexAccountAvailability.Available);                                // the next failure is news again
        return true;
    }

    /// <summary>
    /// Where the release account record stands. A dev or installer-local record
    /// has its own file and never clears the release record's damage.
    /// </summary>
    public ZensavexAccountStanding ReleaseRecordStanding()
    {
        // Look alone never sets aside or logs, so another store's record is only inspected here.
        return IsReleaseRecord
            ? Observe()
            : Look(Path.Combine(_root, FileName), out _);
    }

    /// <summary>
    /// Reads who is signed in without opening the record for writing and without
    /// touching the directory — the health check must not grow the data folder.
    /// No record or an unreadable one reads as nobody signed in; the full read in
    /// <see cref="Observe"/> decides which of them it is.
    /// </summary>
    public static ZensavexAccountPeek? Peek(string? dataRoot, string fileName = FileName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(dataRoot) ||
                !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
            {
                return null;
            }

            var file = new FileInfo(Path.Combine(RootOf(dataRoot), fileName));

            // Links and reparse points are refused, so the peek only reads a real file in the
            // state directory. An empty file, or one past the size cap, reads as nobody signed in
            // without being opened.
            if (!file.Exists || file.LinkTarget is not null ||
                (file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                file.Length is 0 or > MaxFileBytes)
            {
                return null;
            }

            byte[] bytes;

            using (var stream = new FileStream(
                       file.FullName,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                bytes = new byte[file.Length];
                // The file can shrink between the length check and the read. ReadAtLeast then
                // returns fewer bytes, and the slice keeps only those that were read, so no zero
                // padding reaches the parser.
                bytes = bytes[..stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false)];
            }

            using var document = JsonDocument.Parse(bytes);

            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                Member(document.RootElement, nameof(Stored.Account)) is not { ValueKind: JsonValueKind.Object } owner)
            {
                return null;
            }

            return new ZensavexAccountPeek(
                Origin: TextOf(owner, nameof(ZensavexServerAccountRecord.Origin)),
                AccountId: TextOf(owner, nameof(ZensavexServerAccountRecord.AccountId)),
                UserName: TextOf(owner, nameof(ZensavexServerAccountRecord.UserName)),
                Email: TextOf(owner, nameof(ZensavexServerAccountRecord.Email)),
                ServerName: TextOf(owner, nameof(ZensavexServerAccountRecord.ServerName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or JsonException or ArgumentException or NotSupportedException)
        {
            // Any failure, including a file deleted between the check and the open, reads as
            // nobody signed in.
            return null;                           // a locked or malformed file is not "signed in"
        }
    }

    private ZensavexAccountStanding ObserveLocked()
    {
        var standing = Look(FilePath, out var problem);

        // An I/O or access failure may be passing, so the file is left in place and retried on the
        // next look.
        if (standing.Availability is ZensavexAccountAvailability.Unreadable)
        {
            // Retried, never set aside — and logged at transitions only, so a
            // file a service keeps open does not write a line every second.
            if (_lastLogged is not ZensavexAccountAvailability.Unreadable)
            {
                _logger.LogWarning(
                    "The Zensavex account record could not be read; it is left as it is ({Error})",
                    problem);
            }

            return standing;
        }

        // problem is set only for a parse failure or an oversized file. A marker left without a
        // record reads as corrupt with no problem, so nothing is moved again.
        return problem is { } unreadable
            ? SetAside(unreadable)
            : standing;
    }

    private static ZensavexAccountStanding Look(string path, out string? problem)
    {
        problem = null;

        byte[]? bytes;

        try
        {
            bytes = RunFiles.ReadAllBytes(path, MaxFileBytes);
        }
        catch (InvalidDataException)
        {
            problem = "TooLarge";                  // larger than Zensavex ever writes; a real read could not load it
            return new ZensavexAccountStanding(ZensavexAccountAvailability.Corrupt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = ex.GetType().Name;           // retry; never set aside
            return new ZensavexAccountStanding(ZensavexAccountAvailability.Unreadable);
        }

        if (bytes is null)
        {
            // With no record but a marker beside it, the sign-in was set aside and stays corrupt
            // until a write or ForgetCorrupt clears the marker.
            return File.Exists(path + CorruptMarkerSuffix)
                ? new ZensavexAccountStanding(ZensavexAccountAvailability.Corrupt)
                : ZensavexAccountStanding.None;
        }

        try
        {
            if (Parse(bytes) is { Account: { } account })
            {
                return new ZensavexAccountStanding(ZensavexAccountAvailability.Available, account);
            }

            // Parse returns null only for a newer schema. That record is neither set aside nor
            // marked.
            return new ZensavexAccountStanding(ZensavexAccountAvailability.Newer); // no marker: next read checks again
        }
        catch (Exception ex) when (IsUnreadableRecord(ex))
        {
            problem = ex.GetType().Name;
            return new ZensavexAccountStanding(ZensavexAccountAvailability.Corrupt);
        }
    }

    /// <summary>
    /// The copies an earlier set-aside left behind — the exact name and the
    /// timestamped names a same-name collision produced.
    /// </summary>
    private IEnumerable<string> SetAsidePaths()
    {
        var exact = RecordFileName + CorruptSuffix;

        try
        {
            return Directory
                .EnumerateFiles(_root, exact + "*")
                .Where(path =>
                {
                    var name = Path.GetFileName(path);

                    return string.Equals(name, exact, StringComparison.Ordinal)
                           || name.Length == exact.Length + 33
                              && name[exact.Length] == '-'
                              && name[(exact.Length + 1)..].All(char.IsAsciiHexDigit);
                })
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];                             // nothing to drop; the caller still removes the marker
        }
    }

    private void DropSetAsideLocked()
    {
        foreach (var path in SetAsidePaths())
        {
            TryDeleteFile(path);
        }
    }

    private static Stored? Parse(byte[] bytes)
    {
        // The version is read before any field is, so a record a newer Zensavex
        // wrote is recognised whole instead of set aside as damage.
        using (var document = JsonDocument.Parse(bytes))
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                Member(document.RootElement, nameof(Stored.Schema)) is not { ValueKind: JsonValueKind.Number } versionElement ||
                !versionElement.TryGetInt32(out var version))
            {
                throw new InvalidDataException("Not an account record.");
            }

            // A newer record is reported, not treated as damage.
            if (version > Schema)
            {
                return null;
            }

            // An older version is not migrated: it counts as unreadable and is set aside.
            if (version < Schema)
            {
                throw new InvalidDataException("Not an account record of a schema Zensavex knows.");
            }
        }

        var stored = JsonSerializer.Deserialize<Stored>(bytes, Json);

        if (stored?.Account is null)
        {
            throw new InvalidDataException("The record has no account.");
        }

        // The refresh token's vault slot names the record, so one without one
        // is a record no sign-in can use.
        _ = stored.Account.RefreshTokenKey;

        return stored;
    }

    /// <summary>The version the file on disk carries, if its text parses that far.</summary>
    private int? SchemaOnDisk()
    {
        try
        {
            var bytes = RunFiles.ReadAllBytes(FilePath, MaxFileBytes);

            if (bytes is null)
            {
                return null;
            }

            using var document = JsonDocument.Parse(bytes);

            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   Member(document.RootElement, nameof(Stored.Schema)) is { ValueKind: JsonValueKind.Number } versionElement &&
                   versionElement.TryGetInt32(out var version)
                ? version
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;                           // nothing there worth protecting; a write proceeds
        }
    }

    /// <summary>
    /// The named property, whatever its case — JSON records are by hand
    /// sometimes, and .NET reads properties case-sensitively.
    /// </summary>
    private static JsonElement? Member(JsonElement owner, string name)
    {
        foreach (var property in owner.EnumerateObject())
        {
            // Matching ignores case and the first match wins, so of "schema" and "Schema" the
            // earlier one is read.
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    private static bool IsUnreadableRecord(Exception ex) => ex is JsonException
                                                               or InvalidDataException
                                                               or NotSupportedException
                                                               or ArgumentException;

    /// <summary>
    /// Moves the unreadable record beside the state directory and notes it,
    /// across processes, in a sibling marker file — so setup can stop where a
    /// sign-in was set aside until Zensavex is signed in again.
    /// </summary>
    private ZensavexAccountStanding SetAside(string error)
    {
        _logger.LogWarning("The Zensavex account record is unreadable and is set aside ({Error})", error);

        try
        {
            RunFiles.CreatePrivateDirectory(_root);
            // The marker is written before the move, so a failed move still leaves the corrupt
            // standing recorded for other processes.
            File.WriteAllBytes(MarkerPath, []);
            RunFiles.MoveAside(FilePath, CorruptSuffix);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still reported as corrupt: that is the standing, and the next
            // tick retries the set-aside.
        }

        return new ZensavexAccountStanding(ZensavexAccountAvailability.Corrupt);
    }

    /// <summary>
    /// Replaces the record crash-safely.
    /// </summary>
    private void WriteLocked(Stored stored)
    {
        DurableFile.Write(
            FilePath,
            JsonSerializer.SerializeToUtf8Bytes(stored, Json),
            overwrite: true,
            _fileSystem,
            DurableFilePermissions.Private);
    }

    private void NoteAvailability(ZensavexAccountAvailability availability)
    {
        // Only changes are logged, so a state that lasts writes one line, not one per tick.
        if (availability == _lastLogged)
        {
            return;
        }

        if (availability is ZensavexAccountAvailability.Newer)
        {
            _logger.LogWarning("The Zensavex account record was written by a newer Zensavex; it is left as it is");
        }

        // Corrupt is noted without a line here because SetAside already logged it.
        _lastLogged = availability;                // corrupt is reported by SetAside itself
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are written as
    /// camelCase text and still read from integers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>The named property's text, or null when it is absent, not text, or empty.</summary>
    internal static string? TextOf(JsonElement owner, string name) =>
        Member(owner, name) is { ValueKind: JsonValueKind.String } value &&
        value.GetString() is { Length: > 0 } text
            ? text
            : null;

    /// <summary>The named property's text, or null when it is absent, not text, or empty.</summary>
    internal static string? NonEmptyTextOf(JsonElement owner, string name) =>
        Member(owner, name) is { ValueKind: JsonValueKind.String } value &&
        value.GetString() is { Length: > 0 } text
            ? text
            : null;

    private sealed class Stored
    {
        /// <summary>
        /// Non-null when a record written after this one carries them; kept
        /// through this version's updates so its own records survive being
        /// read and written here.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Unknown { get; init; }

        public int Schema { get; init; }

        public ZensavexServerAccountRecord? Account { get; init; }
    }
}

/// <summary>
/// Reads a park reason by its name in any casing. A name with digits in it, a
/// name the enum does not define, or a value that is not text reads as no
/// reason rather than failing the whole record.
/// </summary>
internal sealed class LenientParkReasonConverter : JsonConverter<ZensavexAccountParkReason?>
{
    public override ZensavexAccountParkReason? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String &&
            reader.GetString() is { } text &&
            !text.Any(char.IsDigit) &&
            Enum.TryParse<ZensavexAccountParkReason>(text, ignoreCase: true, out var parked) &&
            Enum.IsDefined(parked))
        {
            return parked;
        }

        // For a string token, Skip leaves the reader where it is. For an object or array, it moves
        // past the whole value, so the rest of the record still reads.
        reader.Skip();
        return null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        ZensavexAccountParkReason? value,
        JsonSerializerOptions options)
    {
        if (value is { } parked)
        {
            // Writes the same camelCase text the reader accepts in any casing.
            writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(parked.ToString()));
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
