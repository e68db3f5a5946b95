/*
 * Runs the workflow library against a real temp data folder from PersistenceStore, with
 * WorkflowLibraryService creating and importing files and WorkflowEditorSession editing them.
 * Files live under automation/workflows as <id>.workflow.yaml. The id is derived from the name at
 * creation and stays when the name later changes. Writes carry the hash of the text that was read,
 * so a file changed on disk in between is not overwritten. A broken file is listed as Invalid with
 * the same line and message the editor shows, and ids that would leave the folder are refused.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Persistence;
using Zensavex.Tests.Persistence;

namespace Zensavex.Tests.Automation;

/// <summary>
/// The workflow library on a temp data folder, with the library service (its run settings in the
/// folder's state.db) and the editor session on top.
/// </summary>
public sealed class WorkflowLibraryTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test on a fresh instance. The scope
    /// supplies the ZensavexDbContext that SettingsService needs.
    /// </summary>
    private PersistenceStore _store = null!;
    private AsyncServiceScope _scope;
    private WorkflowLibrary _library = null!;
    private WorkflowLibraryService _service = null!;

    public async Task InitializeAsync()
    {
        _store = await PersistenceStore.InitializedAsync();
        _scope = _store.Scope();
        _library = new WorkflowLibrary(AutomationPaths.ForDataRoot(_store.DataRoot));
        _service = new WorkflowLibraryService(_library, new SettingsService(_scope.ServiceProvider.GetRequiredService<ZensavexDbContext>()));
    }

    /// <summary>
    /// The scope was made from the store, so it is disposed before the store.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _scope.DisposeAsync();
        await _store.DisposeAsync();
    }

    [Fact]
    public async Task A_workflow_is_listed_saved_and_renamed()
    {
        var created = await _service.CreateBlankAsync("Nightly check");
        Assert.True(created.IsCreated, created.Refusal);
        // The name "Nightly check" becomes the id nightly-check: lower case, with the space turned
        // into a hyphen.
        Assert.Equal("nightly-check", created.Id);
        Assert.True(File.Exists(Path.Combine(_store.DataRoot, "automation", "workflows", "nightly-check.workflow.yaml")));

        var listed = Assert.Single(await _library.ListAsync());
        // A blank workflow already counts one trigger.
        Assert.Equal(("nightly-check", WorkflowListState.Ok, "Nightly check", 1), (listed.Id, listed.State, listed.Name, listed.TriggerCount));

        var opened = await WorkflowEditorSession.OpenAsync(_library, "nightly-check");
        var session = opened.Session!;
        // Apply runs the edit on the session's document in memory; nothing reaches the file until
        // SaveAsync.
        Assert.False(session.Apply(d => WorkflowEdits.SetWorkflowField(d, "name", "Morning check")).IsRefused);
        Assert.Equal(WorkflowSaveOutcome.Saved, (await session.SaveAsync()).Outcome);

        // The name changes; the id, which is the file's name, stays.
        var renamed = Assert.Single(await _library.ListAsync());
        Assert.Equal(("nightly-check", "Morning check"), (renamed.Id, renamed.Name));
        Assert.Contains("name: Morning check", (await _library.ReadAsync("nightly-check"))!.Text);

        // A second workflow of the first name gets the next free id.
        Assert.Equal("nightly-check-2", (await _service.CreateBlankAsync("Nightly check")).Id);
    }

    [Fact]
    public async Task A_save_over_a_file_changed_on_disk_is_a_conflict()
    {
        var id = (await _service.CreateBlankAsync("Shared")).Id!;
        var read = (await _library.ReadAsync(id))!;
        // Appending after ReadAsync makes the file's hash differ from the stamp that was read.
        File.AppendAllText(_library.GetPath(id), "# edited elsewhere\n");

        // The expected hash is the one from the read. On a mismatch the outcome is Conflict, the
        // returned stamp is the current on-disk one, and the file is left as it is.
        var result = await _library.ReplaceAsync(id, read.Text, read.Stamp.Hash);

        Assert.Equal(WorkflowWriteOutcome.Conflict, result.Outcome);
        Assert.Equal(await _library.HashAsync(id), result.Stamp!.Hash);
        Assert.EndsWith("# edited elsewhere\n", File.ReadAllText(_library.GetPath(id)));
    }

    [Fact]
    public async Task A_broken_workflow_is_refused_with_the_error_its_editor_shows()
    {
        _library.EnsureFolder();
        // The name line is indented five spaces instead of four, so the YAML does not parse.
        File.WriteAllText(_library.GetPath("broken"), "schemaVersion: 1\nname: Broken\nnodes:\n  T1:\n    type: trigger\n     name: Start\n");

        var listed = Assert.Single(await _library.ListAsync());
        var session = (await WorkflowEditorSession.OpenAsync(_library, "broken")).Session!;
        var shown = session.TextError!;
        var imported = await _service.ImportAsync(_library.GetPath("broken"), "Copy");

        Assert.Equal(WorkflowListState.Invalid, listed.State);
        Assert.Equal((shown.Line, shown.Message), (listed.ErrorLine, listed.ErrorMessage));
        Assert.False(imported.IsCreated);
        Assert.Equal($"The file is not a workflow Zensavex can open: line {shown.Line}: {shown.Message}", imported.Refusal);
        // The import was refused, so the broken file is still the only workflow file in the
        // folder.
        Assert.Single(Directory.GetFiles(_library.WorkflowsFolder, "*.workflow.yaml"));
    }

    [Fact]
    public async Task An_id_that_steps_out_of_the_folder_is_refused()
    {
        // GetPath throws on an id that steps out of the folder. CreateAsync does not throw on an
        // id with spaces and capitals; it reports BadId instead. ReadTemplateAsync throws on "..".
        Assert.Throws<ArgumentException>(() => _library.GetPath("../outside"));
        Assert.Equal(WorkflowWriteOutcome.BadId, (await _library.CreateAsync("Not An Id", "schemaVersion: 1\n")).Outcome);
        await Assert.ThrowsAsync<ArgumentException>(() => _library.ReadTemplateAsync("..", "x"));
    }
}
