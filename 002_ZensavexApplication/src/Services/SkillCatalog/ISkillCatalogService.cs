namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>Fetches and caches the three catalog lists.</summary>
/// <remarks>
/// <para>
/// The API is documented as rate-limited, so this holds a per-source cache and never asks for the
/// same list twice inside a window. A failed fetch keeps the last good result rather than
/// replacing it with an error state, because a momentarily unreachable site is the common case.
/// </para>
/// <para>
/// <see cref="InvalidateLists"/> drops the fetched catalog lists but deliberately not the install
/// and removal records below: a record is a fact of what is on disk, a list is only a description
/// of what a server said was available.
/// </para>
/// </remarks>
public interface ISkillCatalogService
{
    /// <summary>Whatever has been fetched, without touching the network. Empty when nothing has.</summary>
    Task<SkillCatalogSnapshot> GetCachedAsync(
        SkillCatalogContext context,
        CancellationToken cancellationToken = default);

    /// <summary>Reloads any source whose cache has expired, or all of them when forced.</summary>
    Task<SkillCatalogSnapshot> RefreshAsync(
        SkillCatalogContext context,
        bool force,
        CancellationToken cancellationToken = default);

    /// <summary>Drops the fetched catalog lists, so the next <see cref="RefreshAsync"/> asks every
    /// source again. Stars included, for a user who added a repository and wants to see why it has
    /// none. Install and removal records are not cleared: a record is a fact of what is on disk, a
    /// list is only a description of what a server said was available.</summary>
    void InvalidateLists();

    /// <summary>Remembers an MCP server this app wrote into a configuration.</summary>
    /// <remarks>
    /// <para>
    /// An MCP entry is fetched from its catalog's https endpoint, and a reinstall rewrites the file
    /// key, which must match that same endpoint. A caller given a record the other way round, with
    /// stdio on it, has nothing to write and must not remember it.
    /// </para>
    /// </remarks>
    void RecordMcpInstall(CatalogInstallRecord record);

    /// <summary>The install records a single entry's variants resolve to.</summary>
    IReadOnlyList<CatalogInstallRecord> McpInstallsOf(CatalogEntry entry);

    /// <summary>Forgets an MCP record by id.</summary>
    /// <remarks>
    /// <para>
    /// <c>mcp_server</c> only: the configuration is edited one server at a time, without deleting
    /// the file, so forgetting is all an uninstall can do and restoring one needs no copied files.
    /// </para>
    /// </remarks>
    void ForgetInstall(string id);
}

/// <remarks>
/// <para>
/// <see cref="IStandaloneSkillInstaller"/>. Copies the downloaded concrete folder into a skills
/// directory; refuses a name some other harness at this scope already owns for something else,
/// since both read the same path.
/// </para>
/// </remarks>
public interface IStandaloneSkillInstaller
{
    /// <summary>Downloads and validates, without writing anywhere permanent.</summary>
    Task<(PreparedSkill? Skill, string? Error)> PrepareAsync(
        CatalogEntry entry,
        CancellationToken cancellationToken = default);

    /// <summary>Copies the prepared files into the folder and records the install. Throws
    /// <see cref="SkillIdentityCollisionException"/> when another harness at this scope already owns the name for
    /// something else: <paramref name="harness"/> says which of the project's skills folders this
    /// install is writing into, and the caller passes its own harness word, so the app's scan can
    /// put "your Cursor folder" where a bare folder string would have to say ".agents/skills".</summary>
    string? Commit(PreparedSkill skill, string skillsRoot, string harness, string configDir);

    /// <summary>Throws away a staged download that will not be committed.</summary>
    void Discard(PreparedSkill skill);

    /// <summary>Every install this app has recorded for the entry's skill folder.</summary>
    IReadOnlyList<CatalogInstallRecord> InstallsOf(CatalogEntry entry);

    /// <summary>Removes every recorded install of a skill folder.</summary>
    Task<string?> UninstallAsync(CatalogInstallRecord record);
}
