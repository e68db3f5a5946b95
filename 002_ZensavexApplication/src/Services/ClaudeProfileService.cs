using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.Application.Dto;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// JSON-array-in-settings implementation of <see cref="IClaudeProfileService"/>. Custom profiles live
/// as an array of objects under a single <c>claude.profiles</c> setting key — each object carries only
/// non-secret fields (<c>id</c>, <c>name</c>, <c>authKind</c>, <c>accountEmail</c>, <c>accountLabel</c>,
/// <c>lastVerifiedAt</c>, <c>chromeProfileDirectory</c>).
///
/// The built-in default profile isn't stored in that array at all — it is rendered at runtime
/// (<see cref="ClaudeProfile.CreateDefault"/>), and only its user-chosen name, account and Chrome
/// linkage are persisted, each under its own setting key.
/// </summary>
public class ClaudeProfileService : IClaudeProfileService
{
    internal const string ProfilesFolder = "claude-profiles";

    /// <summary>
    /// Every field the read side ever reads of the default profile. Fetched in one
    /// <see cref="ISettingsService.GetManyAsync"/> round-trip by both <see cref="GetDisplayListAsync"/>
    /// (the full display list) and <see cref="GetDefaultAsync"/> (the per-launch resolution) — the two
    /// can't diverge on what they load from.
    /// </summary>
    private static readonly string[] DefaultKeys =
    [
        "claude.defaultProfileName",
        "claude.defaultProfileAccountEmail",
        "claude.defaultProfileAccountLabel",
        "claude.defaultProfileChromeDirectory",
    ];

    /// <summary>
    /// Omits null fields on write, so a profile with no account or Chrome link stores only id, name
    /// and authKind; on read, a missing field deserializes as null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The persisted shape. Deliberately not the public <see cref="ClaudeProfile"/> DTO — the config
    /// directory is derived rather than stored, so the stored form is explicitly mapped in
    /// <see cref="Parse"/> and <see cref="SaveAsync"/>.
    /// </summary>
    private sealed class StoredProfile
    {
        /// <summary>
        /// An absent or all-zero id deserializes as Guid.Empty, which Parse treats as a blank entry
        /// and drops.
        /// </summary>
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// An unknown number deserializes without error into this enum, so Parse checks it with
        /// Enum.IsDefined and drops the entry rather than handing out an undefined auth kind.
        /// </summary>
        public ClaudeAuthKind AuthKind { get; set; }
        public string? AccountEmail { get; set; }
        public string? AccountLabel { get; set; }
        public DateTime? LastVerifiedAt { get; set; }
        public string? ChromeProfileDirectory { get; set; }
    }

    private readonly ISettingsService _settings;
    private readonly IAppPaths _paths;

    public ClaudeProfileService(ISettingsService settings, IAppPaths paths)
    {
        _settings = settings;
        _paths = paths;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ClaudeProfile>> ListAsync(CancellationToken cancellationToken = default)
    {
        var value = await _settings.GetAsync("claude.profiles", cancellationToken);
        return Parse(value);
    }

    /// <summary>
    /// Never throws on bad stored data: empty, whitespace, malformed JSON or a literal null all
    /// yield an empty list, so one corrupt blob makes every custom profile vanish from view until
    /// the next save overwrites it.
    /// </summary>
    private List<ClaudeProfile> Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        List<StoredProfile>? stored;
        try
        {
            stored = JsonSerializer.Deserialize<List<StoredProfile>>(raw, SerializerOptions);
        }
        catch (JsonException)
        {
            return [];
        }

        if (stored is null)
        {
            return [];
        }

        var list = new List<ClaudeProfile>(stored.Count);
        foreach (var entry in stored)
        {
            // Skip blank entries — shouldn't exist on disk (nothing writes one), but a corrupted
            // blob shouldn't crash the UI reading it.
            if (entry.Id == Guid.Empty || string.IsNullOrWhiteSpace(entry.Name)
                || !Enum.IsDefined(entry.AuthKind))
            {
                continue;
            }

            // Entries are kept in stored order and duplicates of the same id are not collapsed;
            // GetAsync returns the first match.
            list.Add(new ClaudeProfile(
                Id: entry.Id,
                Name: entry.Name.Trim(),
                AuthKind: entry.AuthKind,
                // Derived, not stored — Zensavex owns its own location per profile (see ConfigDirectoryFor).
                ConfigDirectory: ConfigDirectoryFor(entry.Id),
                AccountEmail: entry.AccountEmail,
                AccountLabel: entry.AccountLabel,
                LastVerifiedAt: entry.LastVerifiedAt,
                ChromeProfileDirectory: Blank(entry.ChromeProfileDirectory)));
        }

        return list;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The profile list and the default profile's fields are read through one
    /// <see cref="ISettingsService.GetManyAsync"/> round-trip.
    /// </remarks>
    public async Task<IReadOnlyList<ClaudeProfile>> GetDisplayListAsync(CancellationToken cancellationToken = default)
    {
        // The indexers below expect GetManyAsync to return an entry for every requested key, with
        // unset keys present rather than missing.
        var values = await _settings.GetManyAsync(["claude.profiles", .. DefaultKeys], cancellationToken);
        var stored = Parse(values["claude.profiles"]);

        // The default profile always comes first, ahead of the custom profiles in their stored
        // order.
        var list = new List<ClaudeProfile>(stored.Count + 1) { DefaultFrom(values) };
        list.AddRange(stored);
        return list;
    }

    /// <inheritdoc cref="IClaudeProfileService.GetDefaultAsync" />
    public async Task<ClaudeProfile> GetDefaultAsync(CancellationToken cancellationToken = default) =>
        DefaultFrom(await _settings.GetManyAsync(DefaultKeys, cancellationToken));

    private static ClaudeProfile DefaultFrom(IReadOnlyDictionary<string, string> values) =>
        ClaudeProfile.CreateDefault(values["claude.defaultProfileName"]) with
        {
            AccountEmail = Blank(values["claude.defaultProfileAccountEmail"]),
            AccountLabel = Blank(values["claude.defaultProfileAccountLabel"]),
            ChromeProfileDirectory = Blank(values["claude.defaultProfileChromeDirectory"]),
        };

    /// <summary>
    /// Turns empty or whitespace-only strings into null, so the empty string written to clear a
    /// setting reads back as "not set".
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <inheritdoc />
    /// <remarks>
    /// Stored under the default profile's own reserved keys rather than in the <c>claude.profiles</c>
    /// blob, the same way as its user-chosen name (<see cref="SetDefaultNameAsync"/>).
    /// </remarks>
    public async Task SetDefaultAccountAsync(string? email, string? label, CancellationToken cancellationToken = default)
    {
        // A null email or label is written as an empty string, which Blank turns back into null
        // when the default profile is read.
        await _settings.SetAsync("claude.defaultProfileAccountEmail", email ?? string.Empty, cancellationToken);
        await _settings.SetAsync("claude.defaultProfileAccountLabel", label ?? string.Empty, cancellationToken);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Stored under its own key rather than rebuilding the whole default via
    /// <see cref="CreateAsync"/>: the default isn't part of the <c>claude.profiles</c> blob, so no
    /// separate <see cref="ClaudeProfile.Id"/> is stored for it at all.
    /// </remarks>
    public Task SetDefaultNameAsync(string name, CancellationToken cancellationToken = default) =>
        _settings.SetAsync("claude.defaultProfileName", name?.Trim() ?? string.Empty, cancellationToken);

    /// <inheritdoc />
    public async Task<ClaudeProfile?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The default profile isn't in claude.profiles at all (rendered on demand instead), so
        // short-circuit before searching.
        if (id == ClaudeProfile.DefaultId)
        {
            // Returns null for the default id even though a default profile exists; callers
            // wanting it must use GetDefaultAsync.
            return null;
        }

        var profiles = await ListAsync(cancellationToken);
        return profiles.FirstOrDefault(p => p.Id == id);
    }

    /// <inheritdoc />
    public async Task<string?> GetConfigDirectoryAsync(Guid? id, CancellationToken cancellationToken = default)
    {
        if (id is null || id.Value == ClaudeProfile.DefaultId)
        {
            // Null signals "use the tool's own config location" for the default profile, and also
            // comes back for an unknown id.
            return null;
        }

        var profile = await GetAsync(id.Value, cancellationToken);
        return profile?.ConfigDirectory;
    }

    /// <inheritdoc />
    public async Task<ClaudeProfile> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("A Claude profile needs a name.", nameof(name));
        }

        // Read, modify, write with no lock: two concurrent writers can each save their own copy of
        // the list and one change is lost.
        var profiles = (await ListAsync(cancellationToken)).ToList();
        var defaultProfile = await GetDefaultAsync(cancellationToken);

        // Uniqueness is on the user-chosen display name, including the default profile's.
        if (profiles.Any(p => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(defaultProfile.Name, trimmed, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"A Claude profile named '{trimmed}' already exists.");
        }

        // New profiles always start as CliLogin (terminal-driven auth) with no account yet.
        var id = Guid.NewGuid();
        var created = new ClaudeProfile(
            Id: id,
            Name: trimmed,
            AuthKind: ClaudeAuthKind.CliLogin,
            ConfigDirectory: ConfigDirectoryFor(id),
            AccountEmail: null,
            AccountLabel: null,
            LastVerifiedAt: null,
            ChromeProfileDirectory: null);

        profiles.Add(created);
        await SaveAsync(profiles, cancellationToken);
        return created;
    }

    /// <inheritdoc />
    public async Task UpdateAsync(ClaudeProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var profiles = (await ListAsync(cancellationToken)).ToList();
        // Matches on Id only; an update addressed to the default id finds nothing, since the
        // default is not in this list, and returns without saving.
        var idx = profiles.FindIndex(p => p.Id == profile.Id);
        if (idx < 0)
        {
            return;
        }

        // Never let the caller's DTO overwrite the Chrome linkage — that's owned exclusively by
        // SetChromeProfileAsync; a caller that happens to have a stale copy of the DTO shouldn't be
        // able to clobber a newer value just by saving an unrelated name/email change.
        profiles[idx] = profile with { ChromeProfileDirectory = profiles[idx].ChromeProfileDirectory };
        await SaveAsync(profiles, cancellationToken);
    }

    /// <inheritdoc />
    public async Task SetChromeProfileAsync(Guid id, string? chromeProfileDirectory, CancellationToken cancellationToken = default)
    {
        // Whitespace-only or empty input clears the link, stored as null in the blob or as an
        // empty string for the default profile.
        var directory = Blank(chromeProfileDirectory?.Trim());

        // The default profile isn't held in the claude.profiles blob at all — handled as its own
        // settings write rather than going through the list-mutate-save path below.
        if (id == ClaudeProfile.DefaultId)
        {
            await _settings.SetAsync("claude.defaultProfileChromeDirectory", directory ?? string.Empty, cancellationToken);
            return;
        }

        var profiles = (await ListAsync(cancellationToken)).ToList();
        var idx = profiles.FindIndex(p => p.Id == id);
        if (idx < 0)
        {
            // Unknown id: silently ignored.
            return;
        }

        profiles[idx] = profiles[idx] with { ChromeProfileDirectory = directory };
        await SaveAsync(profiles, cancellationToken);
    }

    /// <inheritdoc />
    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var profiles = (await ListAsync(cancellationToken)).ToList();
        // Removing the default id matches nothing here and leaves its reserved keys untouched.
        var removed = profiles.RemoveAll(p => p.Id == id);
        if (removed == 0)
        {
            return;
        }

        await SaveAsync(profiles, cancellationToken);
        // The profile's own config directory is intentionally left in place on delete.
    }

    /// <summary>
    /// The fixed <c>claude-profiles/&lt;id in N format&gt;/</c> directory under the data root that a
    /// profile's <c>CLAUDE_CONFIG_DIR</c> points at. Derived, never stored or user-editable — see
    /// <see cref="CreateAsync"/>.
    /// </summary>
    internal string ConfigDirectoryFor(Guid id) =>
        Path.Combine(_paths.DataRoot, ProfilesFolder, id.ToString("N"));

    /// <summary>
    /// Rewrites the whole blob each time, so any stored entry that Parse skipped as invalid is
    /// dropped permanently on the next save.
    /// </summary>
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
            ChromeProfileDirectory = p.ChromeProfileDirectory,
        }).ToList();

        var json = JsonSerializer.Serialize(stored, SerializerOptions);
        return _settings.SetAsync("claude.profiles", json, cancellationToken);
    }
}
