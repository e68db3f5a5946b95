/*
 * Starts the app core with the build facts registered, builds the main window with a dialog
 * service that answers every dialog with null, and initializes it. It then opens the checklist and
 * checks that the checklist was filled from the setup state.
 */
using Zensavex.App;
using Zensavex.App.Services;
using Zensavex.Tests.Application;
using Zensavex.Tests.App.Settings;
using static Zensavex.Tests.App.Folders.FolderPageMainWindowTests;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Tests.App.Onboarding;

/// <summary>The getting-started checklist as the started main window wires it (MainWindowViewModel, temp data folder).</summary>
public sealed class GettingStartedChecklistWiringTests
{
    [Fact]
    public async Task The_getting_started_row_opens_a_checklist_filled_from_the_setup_once_the_window_has_started()
    {
        await using var host = await AppCoreHost.StartAsync(s => s.AddSingleton(BuildInfo.AppFacts));
        var window = SettingsHandOffTests.NewWindow(host, Answering<IDialogService>.Create((_, _) => null));
        // The window is started first because the test expects the checklist to be filled only
        // once the window has started.
        await window.InitializeAsync();

        // The sidebar's getting-started row toggles the checklist popover open.
        window.Onboarding.ToggleChecklistCommand.Execute(null);
        // Toggling starts a refresh without awaiting it, so the test awaits that task before
        // reading the checklist.
        await window.ChecklistRefreshTask;

        var checklist = window.Onboarding.Checklist;
        Assert.Equal("Set up an agent", checklist.AgentsItem.Title);
        Assert.True(checklist.AgentsItem.IsCurrent);
        // The row text is "Getting started" joined by " · " to the title of the current item.
        Assert.Equal("Getting started · Set up an agent", checklist.RowText);
        Assert.NotNull(checklist.Actions);
    }
}
