using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The elements a user has created from Zensavex: a command and what it needs, kept as small files. Same place,
/// same shape as the rest of the run files: a directory that survives a restart.
/// </summary>
public sealed partial class LocalElementStore
{
    /// <summary>What an element's file is called, after its id.</summary>
    internal const string FileSuffix = ".element.json";

    /// <summary>The most of an element file that is read.</summary>
    private const long MaxFileBytes = 256L << 10;

    /// <summary>The longest an element may be allowed to run (an hour is already a great deal).</summary>
    public const int MaxTimeoutSeconds = 3600;

    /// <summary>The shells an element's command may not be.</summary>
    private static readonly ImmutableHashSet<string> Shells = ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase,
        "sh", "bash", "zsh", "fish", "dash", "ksh", "csh", "tcsh", "cmd", "cmd.exe", "powershell", "powershell.exe",
        "pwsh", "pwsh.exe");

    private readonly string _root;
    private readonly ILogger _logger;
    private readonly object _gate = new();

    /// <summary>Creates the store over <paramref name="paths"/>.</summary>
    /// <param name="paths">The automation directories to use.</param>
    /// <param name="logger">The logger to use.</param>
    public LocalElementStore(IAutomationPaths paths, ILogger<LocalElementStore>? logger = null)
    {
        // Checked before use because the directory is taken from it at once, so a null fails here
        // rather than at a first read or write.
        ArgumentNullException.ThrowIfNull(paths);

        _root = paths.ElementsRoot;
        // Without a logger the store still works: warnings and create notices are simply dropped.
        _logger = (ILogger?)logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>A short human identifier: lower-case, digits, dashes.</summary>
    /// <param name="id">The identifier to check.</param>
    /// <returns>whether <paramref name="id"/> is a valid element id.</returns>
    public static bool IsValidId(string? id) => id is not null && IdPattern().IsMatch(id);

    /// <summary>Whether <paramref name="element"/> could be a local element on the next start.</summary>
    /// <param name="element">The element to check.</param>
    /// <returns>a reason it cannot be saved, or null when it can.</returns>
    public static string? Problem(LocalElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        if (!IsValidId(element.Id))
            return "A local element's id is lower-case letters, digits and dashes.";

        if (string.IsNullOrWhiteSpace(element.Title))
            return "A local element needs a title.";

        // The first argument is the program itself; an empty list or a blank first entry leaves
        // nothing to start.
        if (element.Argv.IsEmpty || string.IsNullOrWhiteSpace(element.Argv[0]))
            return "A local element needs the command it runs.";

        // A null or an embedded NUL character in any argument makes the element invalid, since
        // such a value cannot be passed on as a command argument.
        if (element.Argv.Any(a => a is null || a.Contains('\0')))
            return "A local element's command has an empty or invalid argument.";

        // Only the file name is compared, ignoring case, so "/bin/bash", " bash " and "BASH" are
        // all refused, as is "C:\Windows\System32\cmd.exe".
        if (Shells.Contains(Path.GetFileName(element.Argv[0].Trim())))
            return "A local element runs a program directly, never a shell.";

        // Both ends are inclusive: 1 and 3600 pass, 0 and 3601 do not.
        if (element.TimeoutSeconds is < 1 or > MaxTimeoutSeconds)
            return $"A local element's time limit is between 1 and {MaxTimeoutSeconds} seconds.";

        return null;
    }

    /// <summary>Every element there is, sorted by id.</summary>
    /// <returns>the elements.</returns>
    public IReadOnlyList<LocalElement> List()
    {
        string[] files;
        try
        {
            // A store that has never saved anything has no directory yet; that is an empty list,
            // not an error.
            if (!Directory.Exists(_root))
                return [];

            files = [.. Directory.EnumerateFiles(_root, "*" + FileSuffix)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable directory lists as empty rather than failing the caller.
            return [];
        }

        // Files that fail any check in TryRead become null and are dropped, so the list shows only
        // usable elements; ordinal order keeps it stable across cultures.
        return files.Select(TryRead).OfType<LocalElement>().OrderBy(e => e.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>One element, if there is one.</summary>
    /// <param name="id">The element's id.</param>
    /// <returns>the element, or null when there is none.</returns>
    public LocalElement? Find(string? id)
        => IsValidId(id) ? TryRead(PathOf(id!)) : null;

    /// <summary>Saves a new element as the user's own.</summary>
    /// <param name="element">The element to save; its id decides which file it goes to.</param>
    /// <returns>True when the element now exists; False when its id was taken by another local element and
    /// nothing was written.</returns>
    public bool Create(LocalElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // The same checks as on reading, so nothing is written that TryRead would later refuse.
        var problem = Problem(element);
        if (problem is not null)
            throw new ArgumentException(problem, nameof(element));

        // Schema is forced to 1 and the title trimmed here; TryRead accepts only schema 1, so a
        // saved element is always readable.
        var stored = element with { Schema = 1, Title = element.Title.Trim() };
        var path = PathOf(stored.Id);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(stored, RunJson.File);

        // The existence check and the write happen under one lock, so two creates through this
        // store cannot both pass the check; the catch below covers writers outside it.
        lock (_gate)
        {
            if (File.Exists(path))
                return false;

            // Created on first save, not in the constructor, so listing never makes the directory.
            RunFiles.CreatePrivateDirectory(_root);
            try
            {
                DurableFile.WriteNew(path, bytes, DurableFilePermissions.Private);
            }
            catch (IOException) when (File.Exists(path))
            {
                // A concurrent create won the race: same answer as the existing-id check above.
                return false;
            }
        }

        _logger.LogInformation("Local element {Id} created", stored.Id);
        return true;
    }

    /// <summary>The file of the element called <paramref name="id"/>.</summary>
    /// <param name="id">A valid id.</param>
    /// <returns>the path.</returns>
    private string PathOf(string id) => Path.Combine(_root, id + FileSuffix);

    /// <summary>Reads one element file, checking that it is an element and names itself honestly.</summary>
    /// <param name="path">The file to read.</param>
    /// <returns>the element, or null when the file is unusable (and never throws: one broken file is not a
    /// reason to lose the rest).</returns>
    private LocalElement? TryRead(string path)
    {
        LocalElement? found;
        try
        {
            // Reading stops at 256 KiB; a null result means the file cannot be used and is skipped
            // like a broken one.
            var bytes = RunFiles.ReadAllBytes(path, MaxFileBytes);
            if (bytes is null)
                return null;

            var element = JsonSerializer.Deserialize<LocalElement>(bytes, RunJson.File);
            // The id is taken from the file name by cutting ".element.json", e.g.
            // "build-docs.element.json" gives "build-docs"; a file whose content names another id
            // is refused, so Find(id) cannot return a different element.
            var claimed = Path.GetFileName(path)[..^FileSuffix.Length];
            found = element is not null && element.Schema == 1
                    && string.Equals(element.Id, claimed, StringComparison.Ordinal) && Problem(element) is null
                ? element
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or InvalidDataException)
        {
            // Only the exception type is logged, not the path or message.
            _logger.LogWarning("A local element file could not be read ({Kind})", ex.GetType().Name);
            return null;
        }

        return found;
    }

    /// <summary>
    /// Starts with a letter, at most 40 characters in all; an id matching this cannot contain a
    /// path separator or "..", so PathOf stays inside the root.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9-]{0,39}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
}
