using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Persistence;

namespace Zensavex.Tests.Persistence;

/// <summary>
/// A state.db in a temp data folder, registered and initialized the way the program does it
/// (AddZensavexPersistence, then InitializeDatabaseAsync before first use).
/// </summary>
internal sealed class PersistenceStore : IAsyncDisposable
{
    private PersistenceStore(string dataRoot)
    {
        DataRoot = dataRoot;
        DatabasePath = Path.Combine(dataRoot, "state.db");
        Services = new ServiceCollection().AddZensavexPersistence(DatabasePath).BuildServiceProvider();
    }

    public string DataRoot { get; }
    public string DatabasePath { get; }
    public ServiceProvider Services { get; }

    /// <summary>A data folder whose database has not been initialized yet.</summary>
    public static PersistenceStore Uninitialized()
    {
        var root = Path.Combine(Path.GetTempPath(), "zensavex-persistence-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return new PersistenceStore(root);
    }

    public static async Task<PersistenceStore> InitializedAsync()
    {
        var store = Uninitialized();
        await store.Services.InitializeDatabaseAsync();
        return store;
    }

    /// <summary>A fresh scope: its own context, so reads after a save come from the file.</summary>
    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataRoot, recursive: true); } catch (IOException) { }
    }
}
