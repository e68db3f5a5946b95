using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// None is the zero value, so an unset or default field reads as None.
/// </summary>
internal enum FirstLaunchState
{
    None,
    NoWorkspace,
    Starting,
    Held,
    Refused,
    Failed,
    NeedsRecovery,
    StartAgent,
    Uncertain,
    WorkspaceGone,
    CheckFailed,
    Confirmed
}
