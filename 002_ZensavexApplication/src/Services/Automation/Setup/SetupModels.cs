using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>A connection a setup page can already see — its kind, whether it is connected, a name and a host.</summary>
internal sealed record SetupConnectionState(string Kind, bool Connected, string Name, string Host);

/// <summary>A repository a setup page can already see — a name, its group, its provider.</summary>
internal sealed record SetupRepositoryState(string Name, string Group, string Provider);
