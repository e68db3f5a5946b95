/*
 * Gathers the strings that identify this user and machine into a shared list, so that a later
 * scrub can remove them from reports. Collect first adds values taken directly from the
 * ScrubEnvironment. If a home directory is known, it then reads the git config files, the ssh
 * config and its Includes, directory names under the project and cloud folders, and the workflow
 * YAML files under the data root. Each file-based source runs inside Guarded, so a failure there
 * loses only that source's literals. Caps on file counts, include depth and bytes bound the work,
 * and nothing here removes duplicates.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// Reads the facts about this machine that live outside the environment block: git identity, ssh
/// hosts, the names of Claude projects, cloud storage folders and automation workflow metadata.
/// Each value is added verbatim so a report can be scrubbed of it.
/// </summary>
internal static class EnvironmentHarvest
{
    /// <summary>
    /// This cap applies to every ReadDirectoryNames call, including the cloud storage and profile
    /// folders, not only to Claude projects.
    /// </summary>
    private const int MaxClaudeProjects = 2000;
    /// <summary>
    /// The top config is read at depth 0, so included files are read at depths 1 to 3, and any
    /// Include met at depth 3 is skipped.
    /// </summary>
    private const int MaxSshIncludeDepth = 3;
    private const int MaxWorkflowFiles = 500;
    /// <summary>
    /// This total is shared by all workflow files in one scan, and ReadWorkflow also caps each file
    /// at 1 MiB.
    /// </summary>
    private const long MaxWorkflowBytes = 8 * 1024 * 1024;

    /// <summary>Add every verbatim identity fact this machine holds.</summary>
    public static void Collect(ScrubEnvironment env, List<ScrubLiteral> literals)
    {
        Add(literals, env.UserName, LiteralKind.User);
        Add(literals, env.PipeName, LiteralKind.Pipe);
        Add(literals, env.HomeDirectory, LiteralKind.Home);
        Add(literals, env.DataRoot, LiteralKind.Data);
        Add(literals, env.TempPath, LiteralKind.Temp);
        // Each non-blank name is added both plain and with a ".local" suffix, so "box" yields
        // "box" and "box.local".
        foreach (var machine in new[] { env.MachineName, env.LocalHostName })
        {
            if (string.IsNullOrWhiteSpace(machine))
            {
                continue;
            }
            Add(literals, machine, LiteralKind.Machine);
            Add(literals, machine + ".local", LiteralKind.Machine);
        }
        Add(literals, env.ComputerName, LiteralKind.Machine);
        Add(literals, env.UserDomainName, LiteralKind.Domain);
        Add(literals, env.ClaudeConfigDir, LiteralKind.Path);
        foreach (var extra in env.ExtraPaths)
        {
            Add(literals, extra, LiteralKind.Path);
        }
        // The App Bundle wrapper belongs to the executable, not to the user who installed it.
        var appBase = env.AppBaseDirectory;
        // Backslashes are turned into forward slashes before the ordinal prefix check, so the
        // bundle is recognised whichever separator the path uses.
        if (appBase is not null
            && !appBase.Replace('\\', '/').StartsWith("/Applications/Zensavex.app/", System.StringComparison.Ordinal))
        {
            Add(literals, appBase, LiteralKind.Path);
        }

        // A blank home stops everything below, including the ClaudeConfigDir and DataRoot sources,
        // which do not themselves depend on home.
        var home = env.HomeDirectory;
        if (string.IsNullOrWhiteSpace(home))
        {
            return;
        }
        Guarded(() => ReadGitIdentity(Path.Combine(home, ".gitconfig"), literals));
        Guarded(() => ReadGitIdentity(Path.Combine(home, ".config", "git", "config"), literals));
        Guarded(() => ReadSshHosts(Path.Combine(home, ".ssh", "config"), literals));
        Guarded(() => ReadDirectoryNames(Path.Combine(home, ".claude", "projects"), LiteralKind.Project, literals));
        if (!string.IsNullOrWhiteSpace(env.ClaudeConfigDir))
        {
            Guarded(() => ReadDirectoryNames(Path.Combine(env.ClaudeConfigDir, "projects"), LiteralKind.Project, literals));
        }
        Guarded(() => ReadDirectoryNames(Path.Combine(home, "Library", "CloudStorage"), LiteralKind.Cloud, literals));
        if (!string.IsNullOrWhiteSpace(env.DataRoot))
        {
            Guarded(() => ReadProfileProjects(Path.Combine(env.DataRoot, "claude-profiles"), literals));
        }
        if (!string.IsNullOrWhiteSpace(env.DataRoot))
        {
            Guarded(() => ReadWorkflows(Domain.DataRootLayout.AutomationWorkflows(env.DataRoot), literals));
        }
    }

    /// <summary>
    /// Read enough workflow metadata to scrub a support bundle before automation is even loaded.
    /// Missing names, repositories, or profiles can still leak after full redaction is enabled.
    /// </summary>
    internal static void ReadWorkflows(string folder, List<ScrubLiteral> literals)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }
        var count = 0;
        var budget = MaxWorkflowBytes;
        // The listing includes directories. A directory with a matching name still adds its title,
        // and then costs nothing, because FileInfo.Exists is false for it.
        foreach (var path in Directory.EnumerateFileSystemEntries(folder))
        {
            var file = Path.GetFileName(path);
            if (file.StartsWith('.') || !file.EndsWith(".workflow.yaml", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Only entries that pass the name filter are counted, so the 501st matching entry ends
            // the scan.
            if (++count > MaxWorkflowFiles)
            {
                return;
            }
            // The suffix is matched case-insensitively and removed by length, so
            // "Deploy.WORKFLOW.yaml" yields the title "Deploy".
            Add(literals, file[..^".workflow.yaml".Length], LiteralKind.Title);
            // If ReadWorkflow throws, the compound assignment never completes, so the budget stays
            // as it was.
            Guarded(() => budget -= ReadWorkflow(path, budget, literals));
        }
    }

    private static long ReadWorkflow(string path, long budget, List<ScrubLiteral> literals)
    {
        var info = new FileInfo(path);
        // A rejected file returns 0 and leaves the budget untouched. For example, with 0.5 MiB
        // left, a 0.6 MiB file is skipped, but a later 0.4 MiB file is still read.
        if (info.LinkTarget is not null || !info.Exists || info.Length == 0 || info.Length > 1024 * 1024
            || info.Length > budget)
        {
            return 0;
        }
        var bytes = new byte[info.Length];
        // These sharing flags let other processes keep writing or deleting the file while it is
        // read.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // With throwOnEndOfStream false, ReadAtLeast returns how many bytes arrived. Slicing
            // to that count copes with a file that shrank after its Length was taken.
            bytes = bytes[..stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false)];
        }
        var workflow = Services.Automation.Format.YamlEventReader.Read(System.Text.Encoding.UTF8.GetString(bytes))
            .Document?.Root;
        // A document that yields no root still has its bytes charged against the budget.
        if (workflow is null)
        {
            return bytes.Length;
        }
        Add(literals, Text(workflow.Get("name")), LiteralKind.Title);
        // Only mapping-valued entries under "nodes" are treated as nodes. Each node gives its
        // repository, its own connection, and the connection of every mapping item in its "event"
        // sequence.
        if (workflow.Get("nodes") is Services.Automation.Format.YamlMapping nodes)
        {
            foreach (var node in nodes.Entries.Select(entry => entry.Value).OfType<Services.Automation.Format.YamlMapping>())
            {
                AddRepository(literals, Text(node.Get("repository")));
                Add(literals, Text(node.Get("connection")), LiteralKind.Profile);
                if (node.Get("event") is Services.Automation.Format.YamlSequence events)
                {
                    foreach (var evt in events.Items.Select(item => item.Value).OfType<Services.Automation.Format.YamlMapping>())
                    {
                        Add(literals, Text(evt.Get("connection")), LiteralKind.Profile);
                    }
                }
            }
        }
        return bytes.Length;
    }

    private static void AddRepository(List<ScrubLiteral> literals, string? value)
    {
        // Values containing "{{" are template expressions rather than literal text, so they are
        // skipped.
        if (string.IsNullOrWhiteSpace(value) || value.Contains("{{", System.StringComparison.Ordinal))
        {
            return;
        }
        // A rooted path such as "/src/app" becomes a repository path, and anything else, such as
        // "git@host:org/repo", becomes a remote URL. The mapped literals are then appended.
        var kind = Path.IsPathRooted(value.Trim()) ? Domain.Dto.ReportLiteralKind.RepositoryPath : Domain.Dto.ReportLiteralKind.RemoteUrl;
        literals.AddRange(ReportLiteralMapping.Map(
            new Domain.Dto.ReportLiteral(value.Trim(), kind), LiteralSource.Env));
    }

    /// <summary>
    /// This returns a value only for a present scalar without template markers. Mappings, sequences
    /// and absent scalars give null, which Add ignores.
    /// </summary>
    private static string? Text(Services.Automation.Format.YamlNode node)
    {
        return node is Services.Automation.Format.YamlScalar scalar && !scalar.IsAbsent
            && !scalar.Value.Contains("{{", System.StringComparison.Ordinal)
            ? scalar.Value : null;
    }

    /// <summary>Read each Claude profile's <c>projects</c> directory.</summary>
    internal static void ReadProfileProjects(string profilesRoot, List<ScrubLiteral> literals)
    {
        if (!Directory.Exists(profilesRoot))
        {
            return;
        }
        // Only the first 64 profile folders are read, and each is guarded separately so one
        // unreadable profile does not stop the rest.
        foreach (var profile in Directory.EnumerateDirectories(profilesRoot).Take(64))
        {
            Guarded(() => ReadDirectoryNames(Path.Combine(profile, "projects"), LiteralKind.Project, literals));
        }
    }

    /// <summary>Name and email from a gitconfig-style file.</summary>
    internal static void ReadGitIdentity(string path, List<ScrubLiteral> literals)
    {
        if (!File.Exists(path))
        {
            return;
        }
        // Every section header resets this flag, and only a header starting with "[user]" (any
        // case) turns it on.
        var inUser = false;
        foreach (var raw in File.ReadLines(path))
        {
            var line = StripComment(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith('['))
            {
                inUser = line.StartsWith("[user]", System.StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inUser)
            {
                continue;
            }
            // This skips lines with no '=' (such as git's bare boolean keys) and lines that begin
            // with '='.
            var equals = line.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }
            var key = line[..equals].Trim();
            var value = Unquote(line[(equals + 1)..].Trim());
            if (key.Equals("name", System.StringComparison.OrdinalIgnoreCase))
            {
                // The name goes to ScrubLiterals.ForPerson instead of Add, and every literal it
                // returns is appended.
                literals.AddRange(ScrubLiterals.ForPerson(value, LiteralSource.Env));
            }
            else if (key.Equals("email", System.StringComparison.OrdinalIgnoreCase))
            {
                Add(literals, value, LiteralKind.Email);
            }
        }
    }

    /// <summary>Host names and aliases from an ssh config, following Includes.</summary>
    internal static void ReadSshHosts(string path, List<ScrubLiteral> literals)
        => ReadSshHosts(path, Path.GetDirectoryName(path) ?? string.Empty, literals, depth: 0);

    /// <summary>
    /// sshDir stays the top config's directory at every depth, so relative Include patterns inside
    /// included files resolve against it, not against their own folder.
    /// </summary>
    private static void ReadSshHosts(string path, string sshDir, List<ScrubLiteral> literals, int depth)
    {
        if (!File.Exists(path))
        {
            return;
        }
        foreach (var raw in File.ReadLines(path))
        {
            var line = StripComment(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // The keyword ends at the first space, tab or '='. "Host=alpha" gives "alpha", and
            // "HostName = a.example" gives "= a.example", which the TrimStart reduces to
            // "a.example".
            var split = line.IndexOfAny(new[] { ' ', '\t', '=' });
            if (split <= 0)
            {
                continue;
            }
            var keyword = line[..split];
            var value = line[(split + 1)..].Trim().TrimStart('=').Trim();
            if (keyword.Equals("Include", System.StringComparison.OrdinalIgnoreCase))
            {
                if (depth >= MaxSshIncludeDepth)
                {
                    continue;
                }
                // Each whitespace-separated pattern is expanded on its own, and each file it
                // yields is read under its own guard at the next depth.
                foreach (var pattern in value.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    foreach (var included in ExpandInclude(Unquote(pattern), sshDir))
                    {
                        Guarded(() => ReadSshHosts(included, sshDir, literals, depth + 1));
                    }
                }
            }
            else if (keyword.Equals("Host", System.StringComparison.OrdinalIgnoreCase))
            {
                foreach (var alias in value.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    // Entries with wildcards or negation match many hosts and are not names
                    // themselves.
                    if (alias.IndexOfAny(new[] { '*', '?', '!' }) >= 0)
                    {
                        continue; // a pattern, not a name
                    }
                    Add(literals, Unquote(alias), LiteralKind.Host);
                }
            }
            else if (keyword.Equals("HostName", System.StringComparison.OrdinalIgnoreCase))
            {
                Add(literals, Unquote(value), LiteralKind.Host);
            }
        }
    }

    private static IEnumerable<string> ExpandInclude(string pattern, string sshDir)
    {
        // home is the parent of the ssh directory, so "/Users/x/.ssh" gives "/Users/x", and "~/"
        // patterns resolve under it.
        var home = Path.GetDirectoryName(sshDir) ?? sshDir;
        var resolved = pattern.StartsWith("~/", System.StringComparison.Ordinal)
            ? Path.Combine(home, pattern[2..])
            : Path.IsPathRooted(pattern) ? pattern : Path.Combine(sshDir, pattern);
        var name = Path.GetFileName(resolved);
        // A pattern without wildcards in its last segment is returned even if the file is missing,
        // and ReadSshHosts then skips it through File.Exists.
        if (name.IndexOfAny(new[] { '*', '?' }) < 0)
        {
            return [resolved];
        }
        var directory = Path.GetDirectoryName(resolved);
        // Wildcards are honoured only in the last segment, so a pattern with a wildcard in a
        // directory part yields no files.
        if (directory is null || directory.IndexOfAny(new[] { '*', '?' }) >= 0 || !Directory.Exists(directory))
        {
            return [];
        }
        // ToList does the listing here, capped at 64 matches. An IO error therefore surfaces in
        // the calling ReadSshHosts and ends that file's scan under its guard.
        return Directory.EnumerateFiles(directory, name).Take(64).ToList();
    }

    /// <summary>Every directory name under a folder, up to <see cref="MaxClaudeProjects"/>.</summary>
    internal static void ReadDirectoryNames(string path, LiteralKind kind, List<ScrubLiteral> literals)
    {
        if (!Directory.Exists(path))
        {
            return;
        }
        var count = 0;
        foreach (var dir in Directory.EnumerateDirectories(path))
        {
            // The 2001st directory stops the listing, and the earlier names are kept.
            if (++count > MaxClaudeProjects)
            {
                return;
            }
            Add(literals, Path.GetFileName(dir), kind);
        }
    }

    private static void Add(List<ScrubLiteral> literals, string? value, LiteralKind kind)
    {
        // Null, empty and whitespace-only values are dropped, and stored values are trimmed.
        if (!string.IsNullOrWhiteSpace(value))
        {
            literals.Add(new ScrubLiteral(value.Trim(), kind, LiteralSource.Env));
        }
    }

    private static void Guarded(System.Action read)
    {
        try
        {
            // Every exception is swallowed, so callers never see a failure from a wrapped read.
            read();
        }
        catch
        {
            // The environment harvest is best-effort by design. Any failure, unreachable path,
            // IO, permission or overflow costs those patterns, never the scrub.
        }
    }

    private static string StripComment(string line)
    {
        // Each double quote flips the quoted state, with no escapes, so `name = "A; B" # x` keeps
        // the quoted part and stops at '#'.
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && (line[i] == '#' || line[i] == ';'))
            {
                return line[..i];
            }
        }
        return line;
    }

    /// <summary>
    /// Only one surrounding pair is removed, and a lone quote character is returned unchanged.
    /// </summary>
    private static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
}
