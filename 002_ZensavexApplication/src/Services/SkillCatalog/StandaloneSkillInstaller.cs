/*
 * Turns one catalog entry into an installed skill folder in two steps, and later finds and removes
 * what it installed. PrepareAsync checks the entry, downloads the repository archive at the pinned
 * commit into a fresh staging folder, and unpacks only the skill's folder there. It then gathers
 * license evidence, executable files and a content hash into a PreparedSkill. Commit moves that
 * folder under the skills root and writes a provenance record, while Discard drops the staging
 * folder. InstallsOf and UninstallAsync read and remove those records through the shared
 * provenance store.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Domain;
using Zensavex.Domain.Dto.Catalog;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>Stages a skill-bundle-repo's skill, audits it, and moves it into a skills folder.</summary>
public sealed partial class StandaloneSkillInstaller : IStandaloneSkillInstaller
{
    /// <summary>
    /// Checked in this order inside the skill folder, then fetched by the same names at the bundle
    /// root; the first hit wins in each place.
    /// </summary>
    private static readonly string[] LicenseNames =
    {
        "LICENSE", "LICENSE.txt", "LICENSE.md", "LICENSE.TXT", "COPYING",
    };
    /// <summary>
    /// Files with these extensions, matched case-insensitively, are reported as hooks whatever
    /// their permission bits.
    /// </summary>
    private static readonly string[] ScriptExtensions =
    {
        ".sh", ".bash", ".zsh", ".py", ".js", ".mjs", ".ts", ".rb", ".pl", ".ps1", ".bat", ".cmd", ".exe",
    };
    /// <summary>
    /// Byte cap handed to the archive download.
    /// </summary>
    private const long MaxArchiveBytes = 100L * 1024 * 1024;
    private readonly IGitHubCatalogClient _github;
    private readonly IRecycleBin _recycleBin;
    private readonly SkillCatalogProvenanceStore _provenance;

    /// <summary>
    /// Used only to locate the catalog staging area.
    /// </summary>
    private readonly string _dataRoot;

    public StandaloneSkillInstaller(IGitHubCatalogClient github, IRecycleBin recycleBin, SkillCatalogProvenanceStore provenance, string dataRootLayoutRoot)
    {
        _github = github; _recycleBin = recycleBin; _provenance = provenance; _dataRoot = dataRootLayoutRoot;
    }

    /// <summary>Downloads the archive, unpacks only that skill's folder, and reads its evidence.</summary>
    public async Task<(PreparedSkill? Skill, string? Error)> PrepareAsync(CatalogEntry entry, CancellationToken cancellationToken = default)
    {
        // Entries that aren't copy-mode, lack a path or commit, or whose URL isn't a plain GitHub
        // repository are rejected before anything touches disk.
        if (entry.InstallMode != CatalogInstallMode.CopySkill
            || entry.RepositoryPath is not { } skillPath || entry.Commit is not { } commit
            || OwnerRepo(entry.RepositoryUrl) is not (var owner, var repo))
            return (null, "This skill can't be copied by Zensavex.");

        // The last path segment names the skill, so "skills/pdf-tools/" gives "pdf-tools".
        var name = skillPath.TrimEnd('/').Split('/').Last();
        // The regex alone accepts "a--b", so double hyphens are refused separately.
        if (!SkillName().IsMatch(name) || name.Contains("--", StringComparison.Ordinal))
            return (null, $"'{name}' isn't a valid skill name.");

        // A new GUID folder per call keeps concurrent prepares apart.
        var staging = Path.Combine(DataRootLayout.CatalogStaging(_dataRoot), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var archive = Path.Combine(staging, "archive.zip");
            // The using block closes the written archive before it is reopened for reading.
            await using (var archiveFile = File.Create(archive))
            {
                var download = await _github.DownloadArchiveAsync(owner, repo, commit, archiveFile, MaxArchiveBytes, cancellationToken);
                if (!download.IsOk) return Fail(staging, $"Couldn't download the skill ({download.Outcome}).");
            }
            // Naming the staged folder after the skill lets Commit move it straight into place.
            var skillDir = Path.Combine(staging, name);
            await using (var source = File.OpenRead(archive))
            {
                var extract = SkillArchiveExtractor.ExtractFolder(source, skillPath, skillDir,
                    new SkillArchiveLimits(2000, 50L * 1024 * 1024));
                // Failure paths go through Fail, which removes the whole staging folder.
                if (!extract.Ok) return Fail(staging, extract.Error ?? "The skill's archive couldn't be unpacked.");
            }
            File.Delete(archive);
            var skillMd = Path.Combine(skillDir, "SKILL.md");
            if (!File.Exists(skillMd)) return Fail(staging, "The folder has no SKILL.md.");

            // A missing frontmatter name is accepted; only a differing one is refused.
            var (declaredName, _, inlineLicense) = SkillFrontmatterLite.Read(await File.ReadAllTextAsync(skillMd, cancellationToken));
            if (declaredName is not null && !string.Equals(declaredName, name, StringComparison.Ordinal))
                return Fail(staging, $"The skill calls itself '{declaredName}' but its folder is '{name}'.");

            // A bundle's license usually sits at the repository root rather than in each
            // skill folder, so the bundle-root copy is the fallback.
            var licenseFile = LicenseNames.Select(n => Path.Combine(skillDir, n)).FirstOrDefault(File.Exists);
            var licenseText = licenseFile is null ? null : await File.ReadAllTextAsync(licenseFile, cancellationToken);
            string? bundleLicense = null;
            // The bundle root is queried even when the folder has its own license, one name at a
            // time, each read capped at 256 KiB and decoded as UTF-8.
            foreach (var n in LicenseNames)
            {
                var bundle = await _github.GetRawFileAsync(owner, repo, commit, n, 256 * 1024, cancellationToken);
                if (bundle.IsOk && bundle.Value is not null) { bundleLicense = Encoding.UTF8.GetString(bundle.Value); break; }
            }

            // All three sources go to the policy, whose CanCopy and Reason Commit later relies on.
            var license = SkillLicensePolicy.Evaluate(new(licenseText, inlineLicense, bundleLicense));
            var files = Directory.EnumerateFiles(skillDir, "*", SearchOption.AllDirectories).ToList();
            // Hook paths are relative with forward slashes, for example "scripts/run.sh".
            var hooks = files.Where(IsExecutable).Select(f => Path.GetRelativePath(skillDir, f).Replace('\\', '/')).ToList();
            // The staging folder now belongs to the returned PreparedSkill; the caller must pass
            // it to Commit or Discard.
            return (new PreparedSkill(entry, staging, skillDir, name, license, files.Count, hooks, Hash(skillDir, files)), null);
        }
        catch (OperationCanceledException) { TryDelete(staging); throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and permission errors become an error message after cleanup, while cancellation
            // deletes staging and rethrows.
            return Fail(staging, $"Couldn't prepare the skill: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null on success or a user-facing message; the staging folder is removed either way
    /// by the finally block.
    /// </summary>
    public string? Commit(PreparedSkill skill, string skillsRoot, string harness, string configDir)
    {
        try
        {
            // The license refusal sits inside the try so the staged copy is still discarded.
            if (!skill.License.CanCopy) return "Zensavex doesn't copy this skill: " + skill.License.Reason;
            var target = Path.Combine(skillsRoot, skill.Name);
            // An existing folder, file or link at the target stops the install with nothing
            // written.
            if (Occupied(target)) return $"A skill named '{skill.Name}' already exists in {skillsRoot}. Nothing was changed.";
            Directory.CreateDirectory(skillsRoot);
            // If Move throws IOException and nothing appeared at the target, for example across
            // volumes, the folder is copied instead; otherwise the exception reaches the outer
            // catch.
            try { Directory.Move(skill.Folder, target); }
            catch (IOException) when (!Occupied(target)) { CopyDirectory(skill.Folder, target); }

            // The record stores "owner/repo" when the URL parses, which InstallsOf later matches
            // against the entry's parsed owner/repo or as a URL suffix.
            var sourceRepo = OwnerRepo(skill.Entry.RepositoryUrl) is (var owner, var repo)
                ? owner + "/" + repo
                : skill.Entry.RepositoryUrl ?? "";
            // The record keeps the commit, the target path and the content hash taken at prepare
            // time.
            _provenance.Add(new CatalogInstallRecord(
                Guid.NewGuid().ToString("N"), "skill", skill.Name, harness, sourceRepo,
                skill.Entry.RepositoryPath, "main", skill.Entry.Commit, target, null, configDir,
                DateTimeOffset.UtcNow, skill.ContentSha256));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Couldn't install the skill: " + ex.Message;
        }
        finally { Discard(skill); }
    }

    /// <summary>
    /// Deleting a staging root that no longer exists does nothing, so calling this after Commit has
    /// no effect.
    /// </summary>
    public void Discard(PreparedSkill skill) => TryDelete(skill.StagingRoot);

    /// <summary>
    /// This entry's installs as recorded in the provenance store.
    /// </summary>
    public IReadOnlyList<CatalogInstallRecord> InstallsOf(CatalogEntry entry) => _provenance.List()
        .Where(r => r.Kind == "skill"
            && r.SourcePath == entry.RepositoryPath
            && (entry.RepositoryUrl?.EndsWith("/" + r.SourceRepo, StringComparison.OrdinalIgnoreCase) == true
                || (OwnerRepo(entry.RepositoryUrl) is (var o, var p)
                    && string.Equals(o + "/" + p, r.SourceRepo, StringComparison.OrdinalIgnoreCase))))
        .ToList();

    /// <summary>Moves the folder Zensavex installed to the trash and drops its record; a link is left alone.</summary>
    public async Task<string?> UninstallAsync(CatalogInstallRecord record)
    {
        // A folder already gone counts as uninstalled, and only its record is dropped.
        if (!Directory.Exists(record.TargetPath))
        {
            _provenance.Remove(record.Id);
            return null;
        }
        // If the folder has become a link, it is no longer what Zensavex installed.
        if (new DirectoryInfo(record.TargetPath).LinkTarget != null)
            return record.TargetPath + " is now a link, not the folder Zensavex installed. Nothing was changed.";
        // Passes CancellationToken.None, so this call can't be cancelled.
        var result = await _recycleBin.MoveToTrashAsync(record.TargetPath, CancellationToken.None);
        // On any trash failure the record is kept so the install stays listed.
        if (result.Outcome != TrashOutcome.Trashed)
            return result.Outcome == TrashOutcome.NoTrashOnVolume
                ? "This drive has no trash, so the folder would have been deleted for good. Nothing was deleted."
                : "Couldn't move " + record.TargetPath + " to the trash. Nothing was deleted. " + result.Error;
        _provenance.Remove(record.Id);
        return null;
    }

    /// <summary>A symlink counts as occupied: replacing the user's own override is not ours to do.</summary>
    private static bool Occupied(string path) => Directory.Exists(path) || File.Exists(path) || new FileInfo(path).LinkTarget != null;

    /// <summary>
    /// On Windows only the extension counts; elsewhere any user, group or other execute bit does,
    /// and an unreadable mode counts as not executable.
    /// </summary>
    private static bool IsExecutable(string file)
    {
        if (ScriptExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) return true;
        if (OperatingSystem.IsWindows()) return false;
        try { return (File.GetUnixFileMode(file) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Files are sorted ordinally and each contributes its slash-separated relative path, a NUL
    /// byte, then its bytes, so "a.md" adds "a.md\0" before its content; the result is lowercase
    /// hex.
    /// </summary>
    private static string Hash(string root, IEnumerable<string> files)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetRelativePath(root, file).Replace('\\', '/') + "\0"));
            hash.AppendData(File.ReadAllBytes(file));
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Directories are created first so empty ones survive, and File.Copy without overwrite throws
    /// if a file already exists.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
    }

    private static (string Owner, string Repo)? OwnerRepo(string? url)
    {
        if (url is null) return null;
        var m = GitHubRepo().Match(url);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : null;
    }

    private static (PreparedSkill?, string?) Fail(string staging, string error)
    {
        TryDelete(staging);
        return (null, error);
    }

    /// <summary>
    /// Every exception is swallowed, so cleanup never hides the original result.
    /// </summary>
    private static void TryDelete(string path)
    { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception) { } }

    /// <summary>
    /// Starts with a lowercase letter or digit and is at most 64 characters long.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex SkillName();

    /// <summary>
    /// Only https github.com URLs with exactly two path segments match; query strings or deeper
    /// paths do not.
    /// </summary>
    [GeneratedRegex(@"^https://github\.com/([A-Za-z0-9._-]+)/([A-Za-z0-9._-]+?)(?:\.git)?/?$", RegexOptions.CultureInvariant)]
    private static partial Regex GitHubRepo();
}
