using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.Application.Dto;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// The environment variables that scope a <c>claude</c> process to one profile, keeping a profile's login, state and tokens out of
/// every other profile's. Shared by the profile-aware process launches, so the scrub list is defined once.
/// </summary>
public static class ClaudeProfileEnvironment
{
    /// <summary>The Claude Code variable that redirects its entire state to a given directory.</summary>
    public const string ConfigDirVariable = "CLAUDE_CONFIG_DIR";

    /// <summary>
    /// The environment variables that steer the inference provider or authenticate the CLI. These are scrubbed (blanked) whenever a
    /// profile's config directory is applied: a credential or provider the parent shell exported must not leak in and silently switch
    /// billing or credentials out from under the signed-in account. <c>CLAUDE_CONFIG_DIR</c> is included because <see cref="Apply"/>
    /// re-points it deliberately when a profile is selected.
    /// </summary>
    public static readonly IReadOnlyList<string> ScrubbedVariables =
    [
        // Inference provider — left in place these switch Claude Code off the signed-in account (e.g. onto a cloud provider).
        "ANTHROPIC_API_KEY",
        "ANTHROPIC_AUTH_TOKEN",
        "ANTHROPIC_BASE_URL",
        "CLAUDE_CODE_OAUTH_TOKEN",
        "CLAUDE_CODE_OAUTH_REFRESH_TOKEN",
        "CLAUDE_CODE_OAUTH_SCOPES",
        "CLAUDE_CODE_USE_BEDROCK",
        "CLAUDE_CODE_USE_VERTEX",
        "CLAUDE_CODE_USE_FOUNDRY",
        // Config-directory overrides — left in place they outrank the per-profile directory.
        "CLAUDE_CONFIG_DIR",
        "CLAUDE_SECURESTORAGE_CONFIG_DIR",
    ];

    /// <summary>
    /// When <paramref name="configDirectory"/> is non-empty, blanks <see cref="ScrubbedVariables"/> into <paramref name="environment"/>
    /// and then points <c>CLAUDE_CONFIG_DIR</c> at it — so the scrub guarantees the directory Zensavex chose is the one in effect.
    /// Otherwise <paramref name="environment"/> is left untouched. Used with an environment built on top of <c>ProcessEnvironment.Variables</c>.
    /// </summary>
    public static void Apply(IDictionary<string, string> environment, string? configDirectory)
    {
        // Validated before the empty-directory early return, so a null dictionary throws even when
        // there is nothing to apply.
        ArgumentNullException.ThrowIfNull(environment);
        if (string.IsNullOrWhiteSpace(configDirectory))
        {
            return;
        }

        foreach (var variable in ScrubbedVariables)
        {
            // Blanking rather than removing keeps the key present, so an overlay on an inherited
            // environment overrides the parent's value instead of falling back to it.
            environment[variable] = string.Empty;
        }

        // Written after the scrub loop, which also blanks this same key; reversing the order would
        // wipe the directory just set.
        environment[ConfigDirVariable] = configDirectory.Trim();
    }

    /// <summary>
    /// A fresh, self-contained environment dictionary carrying only the profile's own variables (a blank scrub set plus the config
    /// directory). Used where there is no ambient process environment to overlay.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(string? configDirectory)
    {
        // Ordinal comparison keeps variable names case-sensitive, matching how they are written in
        // the scrub list.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        Apply(environment, configDirectory);
        return environment;
    }
}
/// <remarks>
/// Stored as one <c>claude.profiles</c> settings value (a JSON array) — the same transport the project/snapshot lists use — because
/// the settings store is whole-key JSON reads/writes; rows in a new table would buy nothing for a list that is rewritten as a unit.
/// The profile's config directory is DERIVED from its id rather than stored, because the data root is resolved at runtime (a
/// settings override or the portable standalone root), and a stored absolute path would strand every profile on a root change.
/// </remarks>
public class ClaudeProfileService : IClaudeProfileService
{
    /// <summary>The folder, under the data root, that holds every profile's config directory — one wipe-able place for all of them.</summary>
    internal const string ProfilesFolder = "claude-profiles";
    private readonly ISettingsService _settings;
    private readonly IAppPaths _paths;

    /// <summary>Initialises the service.</summary>
    public ClaudeProfileService(ISettingsService settings, IAppPaths paths)
    {
        _settings = settings;
        _paths = paths;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ClaudeProfile>> ListAsync(CancellationToken cancellationToken = default)
    {
        var raw = await _settings.GetAsync("claude.profiles", cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            // A missing or blank setting means no created profiles; the default profile is never
            // stored in this list.
            return [];
        }

        List<StoredProfile>? stored;
        try
        {
            stored = JsonSerializer.Deserialize<List<StoredProfile>>(raw, SerializerOptions);
        }
        catch (JsonException)
        {
            // A corrupt blob must not take the Options page down with it — an empty list plus the implicit default still lets the user proceed.
            return [];
        }

        if (stored is null)
        {
            return [];
        }

        var result = new List<ClaudeProfile>(stored.Count);
        foreach (StoredProfile entry in stored)
        {
            // Entries with an empty id, a blank name or an unknown auth kind are dropped, so a
            // partly hand-edited blob still loads the rest.
            if (entry.Id == Guid.Empty || string.IsNullOrWhiteSpace(entry.Name) || !Enum.IsDefined(entry.AuthKind))
            {
                continue;
            }

            // The config directory is recomputed from the id on every read, so it always follows
            // the current data root.
            result.Add(new ClaudeProfile(entry.Id, entry.Name.Trim(), entry.AuthKind, ConfigDirectoryFor(entry.Id), entry.AccountEmail, entry.AccountLabel, entry.LastVerifiedAt));
        }

        return result;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ClaudeProfile>> GetDisplayListAsync(CancellationToken cancellationToken = default)
    {
        var created = await ListAsync(cancellationToken);
        // The default profile always comes first, and it is added even when no created profiles
        // exist.
        var combined = new List<ClaudeProfile>(created.Count + 1) { await GetDefaultAsync(cancellationToken) };
        combined.AddRange(created);
        return combined;
    }

    public async Task<ClaudeProfile> GetDefaultAsync(CancellationToken cancellationToken = default)
    {
        var name = await _settings.GetAsync("claude.defaultProfileName", cancellationToken);
        var email = await _settings.GetAsync("claude.defaultProfileAccountEmail", cancellationToken);
        var label = await _settings.GetAsync("claude.defaultProfileAccountLabel", cancellationToken);

        // Blank stored values turn back into null, so clearing an account through
        // SetDefaultAccountAsync reads back as no account.
        return ClaudeProfile.CreateDefault(name) with { AccountEmail = Blank(email), AccountLabel = Blank(label) };
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <inheritdoc/>
    public async Task SetDefaultAccountAsync(string? email, string? label, CancellationToken cancellationToken = default)
    {
        await _settings.SetAsync("claude.defaultProfileAccountEmail", email ?? string.Empty, cancellationToken);
        await _settings.SetAsync("claude.defaultProfileAccountLabel", label ?? string.Empty, cancellationToken);
    }

    /// <inheritdoc/>
    public Task SetDefaultNameAsync(string? name, CancellationToken cancellationToken = default)
        => _settings.SetAsync("claude.defaultProfileName", name?.Trim() ?? string.Empty, cancellationToken);

    public async Task<ClaudeProfile?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The default profile never appears in the stored list, so asking for it returns null
        // rather than searching.
        if (id == ClaudeProfile.DefaultId)
        {
            return null;
        }
        var profiles = await ListAsync(cancellationToken);
        return profiles.FirstOrDefault(p => p.Id == id);
    }

    public async Task<string?> GetConfigDirectoryAsync(Guid? id, CancellationToken cancellationToken = default)
    {
        if (id is null || id == ClaudeProfile.DefaultId)
        {
            // A null result means no profile directory is applied, and
            // ClaudeProfileEnvironment.Apply then leaves the environment untouched.
            return null;
        }
        var profile = await GetAsync(id.Value, cancellationToken);
        // An unknown id also yields null, so a deleted profile falls back to the default
        // environment instead of throwing.
        return profile?.ConfigDirectory;
    }

    public async Task<ClaudeProfile> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("A Claude profile needs a name.", nameof(name));
        }

        var profiles = (await ListAsync(cancellationToken)).ToList();
        var defaultProfile = await GetDefaultAsync(cancellationToken);
        // Names are unique ignoring case and include the default profile's name, so "Work" and
        // "work" cannot both exist.
        if (profiles.Any(p => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(defaultProfile.Name, trimmed, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"A Claude profile named '{trimmed}' already exists.");
        }

        var id = Guid.NewGuid();
        // New profiles always start as CLI-login with no account details, which are filled in
        // later through UpdateAsync.
        var created = new ClaudeProfile(id, trimmed, ClaudeAuthKind.CliLogin, ConfigDirectoryFor(id), AccountEmail: null, AccountLabel: null, LastVerifiedAt: null);

        profiles.Add(created);
        await SaveAsync(profiles, cancellationToken);
        return created;
    }

    /// <inheritdoc/>
    public async Task UpdateAsync(ClaudeProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var profiles = (await ListAsync(cancellationToken)).ToList();
        var index = profiles.FindIndex(p => p.Id == profile.Id);
        if (index < 0)
        {
            // An unknown id is ignored without error and nothing is written.
            return;
        }
        // The whole record is replaced, and the list is rewritten as a unit because the store only
        // holds the key as one JSON value.
        profiles[index] = profile;
        await SaveAsync(profiles, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var profiles = (await ListAsync(cancellationToken)).ToList();
        if (profiles.RemoveAll(p => p.Id == id) == 0)
        {
            // Skips the write when nothing matched, and the profile's config directory on disk is
            // left in place.
            return;
        }
        await SaveAsync(profiles, cancellationToken);
    }

    /// <summary>The profile's config directory, derived from its id under the data root.</summary>
    internal string ConfigDirectoryFor(Guid id) => Path.Combine(_paths.DataRoot, ProfilesFolder, id.ToString("N"));

    private Task SaveAsync(IReadOnlyList<ClaudeProfile> profiles, CancellationToken cancellationToken)
    {
        var stored = profiles.Select(p => new StoredProfile
        {
            Id = p.Id,
            Name = p.Name,
            AuthKind = p.AuthKind,
            AccountEmail = p.AccountEmail,
            AccountLabel = p.AccountLabel,
            LastVerifiedAt = p.LastVerifiedAt,
        }).ToList();
        return _settings.SetAsync("claude.profiles", JsonSerializer.Serialize(stored, SerializerOptions), cancellationToken);
    }

    /// <summary>
    /// Null account fields are left out of the JSON, and on reading they come back as null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The persisted shape — <see cref="ClaudeProfile"/> minus the derived config directory, spelled explicitly so a future rename of the record cannot silently orphan the blob.</summary>
    private sealed class StoredProfile
    {
        public Guid Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public ClaudeAuthKind AuthKind { get; set; }

        public string? AccountEmail { get; set; }

        public string? AccountLabel { get; set; }

        public DateTime? LastVerifiedAt { get; set; }
    }
}
