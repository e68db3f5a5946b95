/*
 * Declares the workflow view enums: node shapes, save-conflict choices, surface looks, editor
 * banners, setup picks, start-card modes, templates and webhook phases.
 */
namespace Zensavex.App.ViewModels;

public enum WorkflowNodeShape
{
    Standard,
    Trigger,
    Compact,
    End
}

/// <summary>
/// In ResolveConflictAsync, Overwrite, Reload and SaveAsCopy each act; KeepEditing ends the loop
/// with nothing done.
/// </summary>
public enum WorkflowConflictChoice
{
    KeepEditing,
    Overwrite,
    Reload,
    SaveAsCopy
}

public enum WorkflowSurfaceLook
{
    Canvas,
    Preview
}

/// <summary>
/// UpdateBanner fills the first three members from the disk state and the rest from read-only
/// reasons.
/// </summary>
public enum WorkflowEditorBannerKind
{
    None,
    ChangedOnDisk,
    ChangedOnDiskInvalid,
    Missing,
    NewerSchema,
    Link,
    TooLarge,
    NotUtf8
}

public enum WorkflowSetupPickKind
{
    Agent,
    Model,
    Profile
}

public enum WorkflowSetupStartCardMode
{
    Suggest,
    InProgress,
    NoAgent
}

public enum WorkflowSetupStartCardPlacement
{
    Library,
    SetupPage
}

public enum WorkflowSetupSummaryChoice
{
    Closed,
    Send,
    Change
}

public enum WorkflowTemplateKind
{
    BuiltIn,
    Source,
    Blank
}

public enum WorkflowWebhookPhase
{
    Loading,
    Unavailable,
    SignedOut,
    Unsupported,
    ReadyNoKey,
    ProofFailed,
    NotCreated,
    Created,
    AccountUnavailable,
    UpdateRequired
}
