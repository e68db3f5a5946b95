using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Decodes and encodes the journal's polymorphic records. Every line carries
/// <c>seq</c>, <c>at</c> and <c>type</c>; a line naming a kind the registry has not
/// heard of still decodes, as an unrecognised record that keeps its raw line.
/// </summary>
internal sealed class FolderSessionJournalCodec
{
    // The three envelope fields. A record kind never declares one: the envelope fields
    // sit beside a record's own, not inside it.
    private const string SeqField = "seq";
    private const string AtField = "at";
    private const string TypeField = "type";

    /// <summary>The wire name of the marker that starts a fresh chain after a sealed torn tail.</summary>
    internal const string TornTailSealedType = "torn-tail-sealed";

    /// <summary>
    /// One lock guards both maps, so Register, Encode and Decode may run on different threads and
    /// the two maps always stay in step.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<string, Type> _byName = new(StringComparer.Ordinal);
    private readonly Dictionary<Type, string> _byType = new();

    /// <summary>
    /// The process-wide codec, with every known record kind already registered.
    /// </summary>
    public static FolderSessionJournalCodec Default { get; } = CreateDefault();

    private static FolderSessionJournalCodec CreateDefault()
    {
        var codec = new FolderSessionJournalCodec();

        // Prepare transaction.
        codec.Register<StateJournalRecord>("state");
        codec.Register<PrepareBeginJournalRecord>("prepare.begin");
        codec.Register<PrepareRepoStepJournalRecord>("prepare.repo-step");
        codec.Register<PrepareRepoAttachedJournalRecord>("prepare.repo-attached");
        codec.Register<PrepareWorktreeIntentJournalRecord>("prepare.worktree-intent");
        codec.Register<PrepareWorktreeCreatedJournalRecord>("prepare.worktree-created");
        codec.Register<PrepareLooseCopiedJournalRecord>("prepare.loose-copied");
        codec.Register<SnapshotBaselineJournalRecord>("snapshot.baseline");
        codec.Register<PrepareDoneJournalRecord>("prepare.done");
        codec.Register<RepoRelinkedJournalRecord>("repo.relinked");

        // Cleanup transaction.
        codec.Register<CleanupBeginJournalRecord>("cleanup.begin");
        codec.Register<CleanupRepoJournalRecord>("cleanup.repo");
        codec.Register<CleanupDoneJournalRecord>("cleanup.done");

        // Merge and pull-request transactions.
        codec.Register<RepoMergeBeginJournalRecord>("repo-merge-begin");
        codec.Register<RepoCommitJournalRecord>("repo-commit");
        codec.Register<RepoMergeDoneJournalRecord>("repo-merge-done");
        codec.Register<PullRequestCreatedJournalRecord>("pr-created");

        // Loose-worktree file-operation transaction.
        codec.Register<LooseApplyBeginJournalRecord>("apply-begin");
        codec.Register<LooseRecoverySavedJournalRecord>("recovery-saved");
        codec.Register<LooseOpDoneJournalRecord>("op-done");
        codec.Register<LooseOpFailedJournalRecord>("op-failed");
        codec.Register<LooseRollbackOpJournalRecord>("rollback-op");
        codec.Register<LooseApplyDoneJournalRecord>("apply-done");
        codec.Register<LooseApplyRolledBackJournalRecord>("apply-rolled-back");
        codec.Register<LooseApplyNeedsRecoveryJournalRecord>("apply-needs-recovery");
        codec.Register<LooseApplyInterruptedJournalRecord>("apply-interrupted");
        codec.Register<LooseRecoveryDismissedJournalRecord>("recovery-dismissed");

        // The torn-tail marker's name is exposed as a constant so other code can match it without
        // repeating the string.
        codec.Register<TornTailSealedJournalRecord>(TornTailSealedType);
        return codec;
    }

    /// <summary>
    /// Binds a record type to its wire name. Two kinds never share a name, and one kind
    /// is never renamed. A record this registry does not carry still decodes, as an
    /// unknown record that keeps its line.
    /// </summary>
    public void Register<T>(string type) where T : FolderSessionJournalRecord
    {
        if (string.IsNullOrWhiteSpace(type))
            throw new ArgumentException("A journal record kind needs a name.", nameof(type));
        // UnknownJournalRecord is only made by Decode; giving it a wire name would let Encode
        // write it out.
        if (typeof(T) == typeof(UnknownJournalRecord))
            throw new ArgumentException("Unknown records are never written.", nameof(type));

        lock (_sync)
        {
            // Registering the same type under the same name again is a no-op, so a repeat call
            // neither throws nor changes the maps.
            if (_byName.TryGetValue(type, out var current) && current != typeof(T))
                throw new InvalidOperationException("Another record kind already has this name.");
            // The reverse map is checked too: one type under two names would make Encode's choice
            // of name depend on the last registration.
            if (_byType.TryGetValue(typeof(T), out var known)
                && !string.Equals(known, type, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "This record kind is already registered under another name.");
            _byName[type] = typeof(T);
            _byType[typeof(T)] = type;
        }
    }

    /// <summary>Renders a record as one JSON object that carries its envelope fields.</summary>
    public string Encode(FolderSessionJournalRecord record)
    {
        string type;
        lock (_sync)
        {
            // Only exact runtime types are looked up, so a subtype of a registered record is not
            // accepted under its base's name.
            if (!_byType.TryGetValue(record.GetType(), out type!))
                throw new InvalidOperationException(
                    "This journal record kind is not registered.");
        }

        var line = new JsonObject
        {
            [SeqField] = record.Seq,
            [AtField] = JsonSerializer.SerializeToNode(record.At, FolderSessionJson.Lines),
            [TypeField] = type
        };

        // The record's own members sit beside the envelope fields. The envelope names are
        // reserved, so a kind that declared one could not clobber the envelope.
        if (JsonSerializer.SerializeToNode(record, record.GetType(), FolderSessionJson.Lines)
            is JsonObject payload)
        {
            foreach (var (name, value) in payload)
            {
                // Dropping a payload member named seq, at or type keeps the envelope
                // authoritative, even if a record kind declared such a member.
                var collision = name is SeqField or AtField or TypeField;
                if (!collision)
                    line[name] = value?.DeepClone();
            }
        }

        return line.ToJsonString(FolderSessionJson.Lines);
    }

    /// <summary>
    /// Reads one journal line into a record, or to <see cref="UnknownJournalRecord"/>
    /// when its kind is not one this build carries. A line missing its envelope fields
    /// throws <see cref="JsonException"/>.
    /// </summary>
    public FolderSessionJournalRecord Decode(string line)
    {
        // A line that parses to an array, a scalar or null is rejected here; malformed JSON throws
        // from Parse itself.
        if (JsonNode.Parse(line) is not JsonObject node)
            throw new JsonException("A journal line is a JSON object.");
        // seq must read as a long and type as a string; a quoted number or a non-string type fails
        // here rather than decoding with a default.
        if (node[SeqField] is not JsonValue seq || !seq.TryGetValue<long>(out var number)
            || node[TypeField] is not JsonValue wire || !wire.TryGetValue<string>(out var type)
            || node[AtField] is not { } atNode)
        {
            throw new JsonException("A journal line carries seq, at and type.");
        }

        // at is decoded with the same options Encode used to write it, so the timestamp
        // round-trips.
        var at = JsonSerializer.Deserialize<DateTime>(atNode, FolderSessionJson.Lines);

        Type? recordType;
        lock (_sync)
            _byName.TryGetValue(type, out recordType);

        // An unregistered kind keeps the whole raw line, so nothing about a newer record is lost
        // when this build reads it.
        FolderSessionJournalRecord record = recordType is null
            ? new UnknownJournalRecord(type, line)
            : (JsonSerializer.Deserialize(node, recordType, FolderSessionJson.Lines)
                as FolderSessionJournalRecord
                ?? throw new JsonException("A journal line did not hold its record."));

        // Seq and At carry [JsonIgnore], so deserialising the record leaves them at default; they
        // are restored here from the envelope fields read above.
        return record with { Seq = number, At = at };
    }
}
