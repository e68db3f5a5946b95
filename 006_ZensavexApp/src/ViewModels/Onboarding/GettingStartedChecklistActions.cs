/*
 * Bundles the callbacks a caller supplies for each checklist action into one immutable record, so
 * the whole set travels as a single value.
 */
using System;
using System.Threading.Tasks;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// RetryStatus is the only callback taking an argument, a string, and Close is the only synchronous
/// one, returning no task to await.
/// </summary>
internal sealed record GettingStartedChecklistActions(
    Func<Task> ContinueSetup,
    Func<Task> ChangeAgents,
    Func<Task> OpenFirstAgent,
    Func<Task> Confirm,
    Func<Task> DidNotStart,
    Func<Task> TryAgain,
    Func<Task> StartOver,
    Func<Task> OpenProject,
    Func<Task> LineAction,
    Func<string, Task> RetryStatus,
    Func<Task> SetUpWorkflow,
    Func<Task> ReviewChanges,
    Func<Task> ConnectAccounts,
    Func<Task> AddMoreProjects,
    Func<Task> Dismiss,
    Action Close);
