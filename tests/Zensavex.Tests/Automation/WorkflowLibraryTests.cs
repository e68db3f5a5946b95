using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;

namespace Zensavex.Tests.Automation;

/// <summary>The workflow library on a temp data folder, with the library service and editor session on top.</summary>
public sealed class WorkflowLibraryTests : IDisposable
{
    private readonly string _dataRoot = Path.Combine(Path.GetTempPath(), "zensavex-workflows-" + Guid.NewGuid().ToString("N"));
    private readonly WorkflowLibrary _library;
    private readonly WorkflowLibraryService _service;

    public WorkflowLibraryTests()
    {
        _library = new WorkflowLibrary(AutomationPaths.ForDataRoot(_dataRoot));
        _service = new WorkflowLibraryService(_library, new MemorySettings());
    }

    public void Dispose()
    {
        try { Directory.Delete(_dataRoot, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_workflow_is_listed_saved_and_renamed()
    {
        var created = await _service.CreateBlankAsync("Nightly check");
        Assert.True(created.IsCreated, created.Refusal);
        Assert.Equal("nightly-check", created.Id);
        Assert.True(File.Exists(Path.Combine(_dataRoot, "automation", "workflows", "nightly-check.workflow.yaml")));

        var listed = Assert.Single(await _library.ListAsync());
        Assert.Equal(("nightly-check", WorkflowListState.Ok, "Nightly check", 1), (listed.Id, listed.State, listed.Name, listed.TriggerCount));

        var opened = await WorkflowEditorSession.OpenAsync(_library, "nightly-check");
        var session = opened.Session!;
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
        File.AppendAllText(_library.GetPath(id), "# edited elsewhere\n");

        var result = await _library.ReplaceAsync(id, read.Text, read.Stamp.Hash);

        Assert.Equal(WorkflowWriteOutcome.Conflict, result.Outcome);
        Assert.Equal(await _library.HashAsync(id), result.Stamp!.Hash);
        Assert.EndsWith("# edited elsewhere\n", File.ReadAllText(_library.GetPath(id)));
    }

    [Fact]
    public async Task A_broken_workflow_is_refused_with_the_error_its_editor_shows()
    {
        _library.EnsureFolder();
        File.WriteAllText(_library.GetPath("broken"), "schemaVersion: 1\nname: Broken\nnodes:\n  T1:\n    type: trigger\n     name: Start\n");

        var listed = Assert.Single(await _library.ListAsync());
        var session = (await WorkflowEditorSession.OpenAsync(_library, "broken")).Session!;
        var shown = session.TextError!;
        var imported = await _service.ImportAsync(_library.GetPath("broken"), "Copy");

        Assert.Equal(WorkflowListState.Invalid, listed.State);
        Assert.Equal((shown.Line, shown.Message), (listed.ErrorLine, listed.ErrorMessage));
        Assert.False(imported.IsCreated);
        Assert.Equal($"The file is not a workflow Zensavex can open: line {shown.Line}: {shown.Message}", imported.Refusal);
        Assert.Single(Directory.GetFiles(_library.WorkflowsFolder, "*.workflow.yaml"));
    }

    [Fact]
    public async Task An_id_that_steps_out_of_the_folder_is_refused()
    {
        Assert.Throws<ArgumentException>(() => _library.GetPath("../outside"));
        Assert.Equal(WorkflowWriteOutcome.BadId, (await _library.CreateAsync("Not An Id", "schemaVersion: 1\n")).Outcome);
        await Assert.ThrowsAsync<ArgumentException>(() => _library.ReadTemplateAsync("..", "x"));
    }

    /// <summary>The settings store, in memory: the library service only resets and reads run settings.</summary>
    private sealed class MemorySettings : ISettingsService
    {
        private readonly Dictionary<string, string?> _values = new(StringComparer.Ordinal);

        public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) =>
            Task.FromResult(_values.GetValueOrDefault(key));

        public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default)
        {
            _values[key] = value;
            return Task.CompletedTask;
        }

        public Task SetManyAsync(IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default)
        {
            foreach (var (key, value) in values) _values[key] = value;
            return Task.CompletedTask;
        }

        public async Task<bool> GetBoolAsync(string key, bool defaultValue, CancellationToken cancellationToken = default) =>
            bool.TryParse(await GetAsync(key, cancellationToken), out var value) ? value : defaultValue;

        public Task SetBoolAsync(string key, bool value, CancellationToken cancellationToken = default) =>
            SetAsync(key, value ? "true" : "false", cancellationToken);
    }
}
