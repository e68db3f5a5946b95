using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Validation;

using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// One readable file per project's rules with the habits beside them, every write under an
/// exclusive lock and taken as the revision it was read at; a file that cannot be read is set
/// aside on the next write.
/// </summary>
public sealed class ProjectRulesStore : IProjectRulesStore
{
    /// <summary>The end of a rules file's name, the one the listing keeps apart from the rest of the folder.</summary>
    internal const string RulesSuffix = ".rules.json";

    /// <summary>The file of a folder's habits, beside the rules and ignored by the listing.</summary>
    internal const string HabitsFileName = "habits.json";

    /// <summary>The mark between a broken file's name and the moment it was set aside.</summary>
    internal const string CorruptSuffix = ".corrupt-";

    /// <summary>A rules file beyond this is not judged, so a giant file cannot blow up the app.</summary>
    private const long MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>The longest a project's escaped file name may be, before the extension is added.</summary>
    private const int MaxProjectFileNameLength = 120;

    private readonly string _root;
    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger<ProjectRulesStore> _logger;

    /// <summary>Writes go one at a time.</summary>
    private readonly object _gate = new();

    /// <summary>Initializes the store under the rules root.</summary>
    public ProjectRulesStore(
        IAutomationPaths paths,
        IFolderFileSystem fileSystem,
        TimeProvider time,
        ILogger<ProjectRulesStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _root = paths.RulesRoot;
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The body serialized with the line settings, its object pairs put in key order and every
    /// null, false or empty value dropped, so the one body has one text.</summary>
    public static string CanonicalJson(ProjectRuleBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Pruning makes absent and default members hash the same. For example, a body with an
        // empty grants list and one with the list omitted give equal text, so an approval survives
        // such differences.
        var value = RunValue.FromJson(JsonSerializer.SerializeToElement(body, RunJson.Lines));
        return Prune(value).ToJson();
    }

    /// <summary>The digest of a body's <see cref="CanonicalJson"/>, lower-case hexadecimal.</summary>
    public static string HashOf(ProjectRuleBody body)
    {
        var bytes = Encoding.UTF8.GetBytes(CanonicalJson(body));
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>The body's value, serialized with the line settings.</summary>
    public static RunValue ToRunValue(ProjectRuleBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        return RunValue.FromJson(JsonSerializer.SerializeToElement(body, RunJson.Lines));
    }

    /// <summary>Whether a rule's confirmation still says what the rule does.</summary>
    public static bool IsConfirmed(ProjectRules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // A confirmation counts only while its hash matches the current body's canonical hash. Any
        // change that survives pruning makes the rules unconfirmed again.
        return rules.Confirmed?.Hash is { } hash
            && string.Equals(hash, HashOf(rules.Rules), StringComparison.Ordinal);
    }

    /// <summary>The rules of one project, or <see langword="null"/> when the project has none yet or its
    /// stored ones cannot be read.</summary>
    public ProjectRules? Read(string workflowId, string project)
    {
        // Only Ok yields rules; a missing, unavailable, corrupt or newer file all read as null.
        // Write is the only place that tells these cases apart.
        var (state, rules) = ReadRules(RulesPath(workflowId, project), workflowId, project);
        return state == FileState.Ok ? rules : null;
    }

    /// <summary>Every readable rule of a workflow's folder; a file that cannot be read is left out and set
    /// aside the next time its project is written.</summary>
    public IReadOnlyList<ProjectRules> List(string workflowId)
    {
        var folder = WorkflowFolder(workflowId);
        string[] files;
        try
        {
            if (!Directory.Exists(folder))
            {
                return [];
            }

            // The pattern is checked again by exact suffix because the platform's wildcard match
            // can also accept longer extensions. This keeps habits.json and set-aside copies out.
            files = Directory.EnumerateFiles(folder, "*" + RulesSuffix)
                .Where(f => Path.GetFileName(f).EndsWith(RulesSuffix, StringComparison.Ordinal))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        return files
            .Select(f => ReadRules(f, workflowId, project: null).Item2)
            .Where(r => r is not null)
            .Select(r => r!)
            .OrderBy(r => r.Project, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The habits of a workflow, in the order they were last put down; an empty list when there
    /// are none or the stored file cannot be read.</summary>
    public IReadOnlyList<HabitRecord> ListHabits(string workflowId)
    {
        var path = Path.Combine(WorkflowFolder(workflowId), HabitsFileName);
        var (state, habits) = ReadHabits(path);
        return state == FileState.Ok ? habits : [];
    }

    /// <summary>Puts a rule down only when the file is still at the revision the caller read; a file that
    /// cannot be read is set aside and the write goes through as a first one.</summary>
    public ProjectRulesWriteResult Write(ProjectRules rules, long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        var path = RulesPath(rules.WorkflowId, rules.Project);
        lock (_gate)
        {
            // The state is read again under the lock, so the revision comparison and the write
            // that follows see the same file. Without that, two writers that both read revision N
            // could each store N+1.
            var (state, current) = ReadRules(path, rules.WorkflowId, rules.Project);
            long revision;
            switch (state)
            {
                case FileState.Missing:
                    revision = 0;
                    break;
                case FileState.Ok:
                    revision = current!.Revision;
                    break;
                // The broken file is moved aside before writing, so it is kept for inspection.
                // After that the write is judged as a first one: only expectedRevision 0 succeeds.
                case FileState.Corrupt:
                    SetAside(path);
                    current = null;
                    revision = 0;
                    break;
                // A file from a newer schema is never overwritten or set aside. The result carries
                // revision -1, which no caller's expectedRevision can equal, because negative
                // values are rejected above.
                case FileState.NewerSchema:
                    return new ProjectRulesWriteResult(Written: false, Rules: null, CurrentRevision: -1);
                // Unavailable is a passing I/O failure. It throws rather than being treated as
                // missing, which would overwrite a real file at revision 1.
                default:
                    throw new IOException("The rules file cannot be read just now.");
            }

            // On a mismatch the caller gets the current rules and revision back, so it can merge
            // and retry.
            if (revision != expectedRevision)
            {
                return new ProjectRulesWriteResult(Written: false, Rules: current, revision);
            }

            // The schema is stamped here, whatever the caller passed. The new revision is always
            // expectedRevision + 1, so the first stored file has revision 1.
            var stored = rules with
            {
                Schema = 1,
                Revision = expectedRevision + 1,
            };
            RunFiles.CreatePrivateDirectory(Path.GetDirectoryName(path)!);
            DurableFile.Write(path, Serialize(stored), overwrite: true, _fileSystem, DurableFilePermissions.Private);
            return new ProjectRulesWriteResult(Written: true, Rules: stored, stored.Revision);
        }
    }

    /// <summary>Puts the list of habits down; when the file cannot be read, the broken copy is set aside
    /// and the list written as a first one.</summary>
    public void WriteHabits(string workflowId, IReadOnlyList<HabitRecord> habits)
    {
        ArgumentNullException.ThrowIfNull(habits);
        // Habits are checked here the same way reading checks them, so the store never writes a
        // file it would then judge corrupt.
        if (habits.Any(h => h is null || h.Id is null || h.NodeId is null))
        {
            throw new ArgumentException("Every habit needs an id and a node.", nameof(habits));
        }

        var path = Path.Combine(WorkflowFolder(workflowId), HabitsFileName);
        lock (_gate)
        {
            // The habits have no revision, so the last write wins. The read only decides whether
            // to set a broken file aside or leave a newer one alone. Unavailable falls through and
            // is overwritten.
            var (state, _) = ReadHabits(path);
            if (state == FileState.Corrupt)
            {
                SetAside(path);
            }
            else if (state == FileState.NewerSchema)
            {
                _logger.LogWarning(
                    "The habits of workflow {WorkflowId} were written by a newer Zensavex; left as they are",
                    workflowId);
                return;
            }

            var file = new HabitsFile(HabitsFile.CurrentSchema, [.. habits]);
            RunFiles.CreatePrivateDirectory(Path.GetDirectoryName(path)!);
            DurableFile.Write(path, Serialize(file), overwrite: true, _fileSystem, DurableFilePermissions.Private);
        }
    }

    /// <summary>The name of the project's file: its key in upper case with letters, digits, hyphens and the
    /// one marking character joined as they are and every other byte of its UTF-8 encoding rendered
    /// hexadecimal.</summary>
    internal static string FileNameOf(string project)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(project);
        var builder = new StringBuilder(project.Length + RulesSuffix.Length);
        // Upper-casing first makes keys that differ only in case share one file, so "web" and
        // "WEB" are one project. The list ordering below ignores case for the same reason.
        foreach (var b in Encoding.UTF8.GetBytes(project.ToUpperInvariant()))
        {
            var kept = (b is >= (byte)'A' and <= (byte)'Z') || (b is >= (byte)'0' and <= (byte)'9')
                || b is (byte)'-' or (byte)'_';
            if (kept)
            {
                builder.Append((char)b);
            }
            else
            {
                // '%' is never a kept byte, so an escaped byte cannot be mistaken for a kept one.
                // Example: "a b" becomes "A%20B".
                builder.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        // The length is checked after escaping, so one non-ASCII character counts for up to twelve
        // places (four UTF-8 bytes at three places each).
        if (builder.Length > MaxProjectFileNameLength)
        {
            throw new ArgumentException("The project key is too long to be one.", nameof(project));
        }

        // An escaped name that the folder path rules accept as an absolute path gets a leading
        // underscore. The underscore is a kept byte, so no escaped name can begin with one, and a
        // prefixed name cannot collide with an unprefixed one.
        if (FolderPathRules.Validate(builder.ToString(), requireAbsolute: true) is not null)
        {
            builder.Insert(0, '_');
        }

        return builder.Append(RulesSuffix).ToString();
    }

    /// <summary>The workflow's folder in it, its id checked first.</summary>
    private string WorkflowFolder(string workflowId)
    {
        if (!WorkflowSlug.IsValidId(workflowId))
        {
            throw new ArgumentException("Not a workflow id.", nameof(workflowId));
        }

        return Path.Combine(_root, workflowId);
    }

    /// <summary>The project's rules file in it.</summary>
    private string RulesPath(string workflowId, string project) =>
        Path.Combine(WorkflowFolder(workflowId), FileNameOf(project));

    /// <summary>The UTF-8 bytes with a line break at the end.</summary>
    private static byte[] Serialize<T>(T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, RunJson.File);
        var line = new byte[bytes.Length + 1];
        bytes.CopyTo(line, 0);
        // The trailing newline is part of the stored text only. Hashing uses the canonical JSON,
        // so this byte never affects confirmation.
        line[^1] = (byte)'\n';
        return line;
    }

    /// <summary>Reads a rules file and reports what the read came to.</summary>
    private (FileState State, ProjectRules? Rules) ReadRules(string path, string workflowId, string? project)
    {
        var (state, document) = ReadDocument(path, 1);
        if (state != FileState.Ok)
        {
            return (state, null);
        }

        try
        {
            var rules = document!.Value.Deserialize<ProjectRules>(RunJson.File);

            // The file must sit under the name its own project spells and, when a project is asked for,
            // belong to that one.
            if (rules is null || rules.WorkflowId is null || rules.Project is null
                || rules.Confirmed is { Hash: null } || rules.Grants.Any(g => g is null)
                || !string.Equals(rules.WorkflowId, workflowId, StringComparison.Ordinal)
                || !string.Equals(FileNameOf(rules.Project), Path.GetFileName(path), StringComparison.Ordinal)
                || (project is not null
                    && !string.Equals(FileNameOf(project), FileNameOf(rules.Project), StringComparison.Ordinal)))
            {
                return (FileState.Corrupt, null);
            }

            return (FileState.Ok, rules);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException
            or ArgumentException)
        {
            return (FileState.Corrupt, null);
        }
    }

    /// <summary>Reads a habits file and reports what the read came to.</summary>
    private (FileState State, System.Collections.Immutable.ImmutableArray<HabitRecord> Habits) ReadHabits(string path)
    {
        var (state, document) = ReadDocument(path, HabitsFile.CurrentSchema);
        if (state != FileState.Ok)
        {
            return (state, []);
        }

        try
        {
            var file = document!.Value.Deserialize<HabitsFile>(RunJson.File);
            if (file is null || file.Habits.Any(h => h is null || h.Id is null || h.NodeId is null))
            {
                return (FileState.Corrupt, []);
            }

            return (FileState.Ok, file.Habits);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException
            or ArgumentException)
        {
            return (FileState.Corrupt, []);
        }
    }

    /// <summary>The file's parsed root when there is one, why not when there is not. A file without a whole
    /// schema of 1 or more cannot be read; one beyond the build's is reported as such.</summary>
    private (FileState State, JsonElement? Document) ReadDocument(string path, int currentSchema)
    {
        byte[]? bytes;
        try
        {
            bytes = RunFiles.ReadAllBytes(path, MaxFileBytes);
        }
        catch (InvalidDataException)
        {
            return (FileState.Corrupt, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read an automation rules file");
            return (FileState.Unavailable, null);
        }

        // A null result from the bounded read means the file does not exist.
        if (bytes is null)
        {
            return (FileState.Missing, null);
        }

        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 1024 });
            var root = document.RootElement;
            // The schema must be a whole number that fits an int and is at least 1. Anything else,
            // including 1.5 or a string "1", counts as corrupt and not as newer.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out var value)
                || value < 1)
            {
                return (FileState.Corrupt, null);
            }

            return value > currentSchema
                ? (FileState.NewerSchema, null)
                : (FileState.Ok, root.Clone());
        }
        catch (JsonException)
        {
            return (FileState.Corrupt, null);
        }
    }

    /// <summary>The file moved under its name plus the mark and the instant.</summary>
    private void SetAside(string path)
    {
        // UTC ticks make the set-aside name unique per moment. A second failure within the same
        // tick relies on MoveAside's result and throws rather than losing the file.
        var suffix = CorruptSuffix + _time.GetUtcNow().UtcTicks
            .ToString(CultureInfo.InvariantCulture);
        if (!RunFiles.MoveAside(path, suffix))
        {
            throw new IOException("An unreadable rules file could not be set aside.");
        }

        _logger.LogWarning("An unreadable automation rules file was set aside");
    }

    /// <summary>The value with every map entry that is null, false or empty dropped, at every depth.</summary>
    private static RunValue Prune(RunValue value) => value switch
    {
        RunMap map => RunValue.Map(
            map.Entries.Select(entry => new KeyValuePair<string, RunValue>(entry.Key, Prune(entry.Value)))
               .Where(entry => !IsDefault(entry.Value))),
        RunList list => RunValue.List(list.Items.Select(Prune)),
        _ => value,
    };

    /// <summary>Whether a value is one the canonical text omits: null, false, an empty list or an empty map.</summary>
    private static bool IsDefault(RunValue value) => value switch
    {
        RunNull => true,
        RunBool { Value: false } => true,
        RunList list => list.Items.IsEmpty,
        RunMap map => map.Entries is { Count: 0 },
        _ => false,
    };

    /// <summary>The habits file the store keeps beside the rules.</summary>
    private sealed record HabitsFile(
        [property: System.Text.Json.Serialization.JsonPropertyName(RunJson.Field.Schema)] int Schema,
        System.Collections.Immutable.ImmutableArray<HabitRecord> Habits)
    {
        /// <summary>A habits file's own schema version, the one this build writes.</summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// Deserialization can bind a default array. Normalising it to empty in both the
        /// constructor and the init accessor keeps later enumeration from throwing.
        /// </summary>
        private readonly System.Collections.Immutable.ImmutableArray<HabitRecord> _habits =
            Habits.IsDefault ? [] : Habits;

        /// <summary>The habits, never a default array.</summary>
        [System.Text.Json.Serialization.JsonPropertyName(RunJson.Field.Habits)]
        public System.Collections.Immutable.ImmutableArray<HabitRecord> Habits
        {
            get => _habits;
            init => _habits = value.IsDefault ? [] : value;
        }
    }

    /// <summary>One project's file read: absent, as it sits, not a readable copy of one, or written by a
    /// later build.</summary>
    private enum FileState
    {
        Ok,
        Missing,
        Unavailable,
        Corrupt,
        NewerSchema,
    }
}
