using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Zensavex.Persistence;

/// <summary>
/// Applies the per-connection SQLite pragmas the service relies on. <c>busy_timeout</c> has to be configured on
/// every connection the pool hands out — it is a per-connection setting, not a database one. Without it a write that
/// hits a lock fails immediately with SQLITE_BUSY instead of retrying, which is what makes concurrent writers drop
/// writes. <c>synchronous=NORMAL</c> is safe in WAL mode and stops every commit costing an fsync, so it is set here
/// too. Careful! This does not "set" busy_timeout for the whole Database, just the connection. EF Core invokes this
/// on every connection open.
/// </summary>
internal sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    // A connection opened with OpenConnection() fires the synchronous event — so an async-only override would
    // silently skip it. Both overrides route through the same shared Apply().

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        Apply(connection);
    }

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Apply(connection);
        return Task.CompletedTask;
    }

    private static void Apply(DbConnection connection)
    {
        // The command goes through the raw connection, so it runs outside EF's own command
        // pipeline. 5000 is milliseconds: a locked write retries for up to five seconds before
        // SQLITE_BUSY surfaces.
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA busy_timeout=5000; PRAGMA synchronous=NORMAL;";
        pragma.ExecuteNonQuery();
    }
}
