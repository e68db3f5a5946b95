namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Everything one pass needs to know beyond the instruction spec: what is
/// connected, what exists, what the project's status field looks like, what
/// was drafted before, the dialog so far, the current YAML, and the repair.
/// </summary>
/// <remarks>
/// The conversation and the machine state are separate channels on purpose.
/// The former carries intent and nuance; the latter carries facts.
/// </remarks>
internal sealed record SetupPromptInput(
    string Phase,
    string Language,
    string Mode,
    IReadOnlyList<SetupConnectionState> Connections,
    IReadOnlyList<SetupRepositoryState> Repositories,
    IReadOnlyList<string> Skills,
    IReadOnlyList<SetupStatusCheck> Verified,
    string Digest,
    IReadOnlyList<SetupMessage> Conversation,
    string CurrentYaml,
    string Repair,
    string UserMessage);
