/*
 * Declares three enums for the agent status dialog: how the target shell conflicts, the user's
 * choice, and progress through the CLI and plugin installs to a final state.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.App.Services.Telemetry;

namespace Zensavex.App.Services.Onboarding;

internal enum StatusTargetConflict
{
    None,
    ShellDiffers,
    ShellUnknown
}

internal enum AgentStatusChoice
{
    Approve,
    Decline,
    Leave,
    Ineligible
}

internal enum AgentStatusProgress
{
    None,
    Waiting,
    InstallingCli,
    InstallingPlugin,
    On,
    AwaitingTrust,
    NeedsZensavexCli,
    Failed,
    Ineligible
}
