namespace Zensavex.Domain.Dto.Catalog;

/// <summary>
/// One component a plugin-directory listing reports that its plugin provides - a command, settings
/// page, startup task, file handler, etc., per the directory's submitter.
/// </summary>
/// <param name="Type">
/// The component type, such as <c>SettingsPage</c> or <c>StartupTask</c>.
/// </param>
/// <param name="Name">
/// The component's type name.
/// </param>
/// <param name="AccessType">
/// The component's instantiation strategy.
/// </param>
public sealed record DirectoryComponent(
    string Type,
    string Name,
    string AccessType);
