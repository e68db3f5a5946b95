using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Zensavex.Persistence;

/// <summary>
/// Applies per-connection SQLite pragmas whenever EF opens a connection:
/// <list type="bullet">
///   <item><description><c>busy_timeout=5000</c> makes SQLite wait up to 5s for a lock held by
///     another connection to clear instead of failing straight away with <c>SQLITE_BUSY</c>;
///     EF Core's SQLite provider does not retry transient failures by default.</description></item>
///   <item><description><c>synchronous=NORMAL</c> reduces fsyncs on commit.</description></item>
/// </list>
/// Migrations stay in EF.
/// </summary>
internal sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        => Apply(connection);

    public override Task ConnectionOpenedAsync(
        DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    { Apply(connection); return Task.CompletedTask; }

    private static void Apply(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA busy_timeout=5000; PRAGMA synchronous=NORMAL;";
        cmd.ExecuteNonQuery();
    }
}
