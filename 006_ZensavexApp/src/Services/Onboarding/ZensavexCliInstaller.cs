/*
 * Declares the kind of CLI repair needed, and whether an install can proceed; every value after
 * Installable says why it is not needed or cannot happen.
 */
using System.Security.Cryptography;

namespace Zensavex.App.Services.Onboarding;

internal enum ZensavexCliRepair
{
    None,
    Shadowed,
    StaleLink
}

internal enum StatusInstallability
{
    Installable,
    AlreadyOn,
    AwaitingTrust,
    BuiltIn,
    NotApplicable,
    CheckFailed,
    CliNotFound,
    ShellOnlyCli,
    NeedsRestart,
    PluginsUnsupported,
    ForeignMarketplace,
    ShellTargetDiffers,
    TargetUnknown,
    ZensavexCliUnavailable
}
