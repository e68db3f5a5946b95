using Zensavex.Application.Dto;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Prepares an account profile's own Claude configuration directory from the user's shared one
/// (<c>~/.claude</c>): its <c>settings.json</c> and <c>CLAUDE.md</c> memory are copied in when the
/// profile has none yet, its <c>skills</c> folder is linked to the shared one, and the Zensavex
/// plugin is installed for it. What the profile already has is never overwritten; each step that
/// fails adds a warning and the others still run.
/// </summary>
public sealed class ClaudeProfileProvisioner(IClaudeCodePluginService plugin) : IClaudeProfileProvisioner
{
    public async Task<ClaudeProfileProvisionResult> ProvisionAsync(ClaudeProfile profile, CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        // The default profile is the shared configuration itself: nothing to prepare.
        if (string.IsNullOrWhiteSpace(profile.ConfigDirectory))
            return new ClaudeProfileProvisionResult(true, true, true, true, warnings);

        var target = profile.ConfigDirectory.Trim();
        var shared = ClaudePaths.Home;
        try
        {
            Directory.CreateDirectory(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"Couldn't create {target}: {ex.Message}");
            return new ClaudeProfileProvisionResult(false, false, false, false, warnings);
        }

        var settings = CopyIfMissing(Path.Combine(shared, "settings.json"), Path.Combine(target, "settings.json"), "settings", warnings);
        var memory = CopyIfMissing(Path.Combine(shared, "CLAUDE.md"), Path.Combine(target, "CLAUDE.md"), "memory (CLAUDE.md)", warnings);
        var skills = LinkSkills(Path.Combine(shared, "skills"), Path.Combine(target, "skills"), warnings);

        bool installed;
        try
        {
            var result = await plugin.InstallAsync(target, cancellationToken).ConfigureAwait(false);
            installed = result.Success;
            if (!result.Success) warnings.Add(result.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            installed = false;
            warnings.Add("Couldn't install the Zensavex plugin: " + ex.Message);
        }
        return new ClaudeProfileProvisionResult(settings, memory, skills, installed, warnings);
    }

    /// <summary>True when the profile has the file afterwards, or the shared configuration has none to give.</summary>
    private static bool CopyIfMissing(string source, string destination, string what, List<string> warnings)
    {
        try
        {
            if (File.Exists(destination) || !File.Exists(source)) return true;
            File.Copy(source, destination);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"Couldn't copy the {what}: {ex.Message}");
            return false;
        }
    }

    /// <summary>True when the profile's skills folder exists afterwards (its own, or the link), or there are no shared skills.</summary>
    private static bool LinkSkills(string shared, string link, List<string> warnings)
    {
        try
        {
            if (Directory.Exists(link) || File.Exists(link) || !Directory.Exists(shared)) return true;
            Directory.CreateSymbolicLink(link, shared);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"Couldn't link the skills folder: {ex.Message}");
            return false;
        }
    }
}
