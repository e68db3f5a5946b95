namespace Zensavex.Application.Services;

/// <summary>Why a Claude launch was not decorated for telemetry capture; None when it was.</summary>
public enum TelemetrySkipReason
{
    None,
    Disabled,
    OperatorSetting,
    UserConfigured,
    UserConfiguresOtel,
    NotClaudeLaunch,
    Subcommand,
    CompositeCommand,
    CustomCommand,
    CloudSession,
    ForeignBackend,
    EnvironmentNotTrusted,
    NoEndpoint,
    ReceiverUnavailable,
    ShellEnvironmentUnavailable,
    SettingsUnwritable,
    SettingsFlagOwnedByUser,
    AlreadyUndecorated,
    LaunchFileWriteFailed,
    UnsafeLaunchFilePath,
    RoutingPathUnsafe
}
