/*
 * Wraps a setup connection help record for the view, passing its title, reason, steps and token
 * page through unchanged and adding flags that say whether the reason and token page link hold any
 * non-blank text.
 */
using System;
using System.Collections.Generic;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>A connection the app cannot make by itself, with the way out.</summary>
public sealed class WorkflowSetupConnectionViewModel
{
    public WorkflowSetupConnectionViewModel(SetupConnectionHelp help)
    {
        // Rejecting null here lets every pass-through property read Help without its own null
        // check.
        ArgumentNullException.ThrowIfNull(help);
        Help = help;
    }

    public SetupConnectionHelp Help { get; }

    public string Title => Help.Title;

    public string Reason => Help.Reason;

    public bool HasReason => !string.IsNullOrWhiteSpace(Help.Reason);

    public IReadOnlyList<string> Steps => Help.Steps;

    public string TokenPageUrl => Help.TokenPageUrl;

    /// <summary>
    /// A whitespace-only link counts as no token page, same as an empty one.
    /// </summary>
    public bool HasTokenPage => !string.IsNullOrWhiteSpace(Help.TokenPageUrl);
}
