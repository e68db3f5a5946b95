/*
 * Rewrites stored repository remote lists so that every fetch and push URL has gone through
 * GitUrlSecurity.Sanitize. SanitizeJson turns one JSON array of remotes into its sanitized text,
 * and RunAsync applies it to the RemotesJson column of each row in the repositories table over the
 * context's raw connection. RunAsync reads all rows first and then updates only those whose text
 * would change. It opens the connection only if it was closed, and closes it again only in that
 * case.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence;

public static class RemoteCacheSanitizer
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static string SanitizeJson(string json)
    {
        // Null or whitespace input, invalid JSON and arrays holding a null element all become an
        // empty array, so unreadable data is replaced rather than kept.
        if (string.IsNullOrWhiteSpace(json))
        {
            return "[]";
        }

        try
        {
            var remotes = JsonSerializer.Deserialize<List<GitRemote>>(json, Options);
            if (remotes is null || remotes.Any(remote => remote is null))
            {
                return "[]";
            }

            // A null fetch URL is sanitized as an empty string, so such a remote always differs
            // afterwards, while a null push URL stays null.
            var sanitized = remotes
                .Select(remote => remote with
                {
                    FetchUrl = GitUrlSecurity.Sanitize(remote.FetchUrl ?? string.Empty),
                    PushUrl = remote.PushUrl is null ? null : GitUrlSecurity.Sanitize(remote.PushUrl),
                })
                .ToList();

            // Returning the input unchanged when no remote differs keeps its exact text, so
            // RunAsync's string comparison skips that row.
            return sanitized.SequenceEqual(remotes) ? json : JsonSerializer.Serialize(sanitized);
        }
        catch (JsonException)
        {
            return "[]";
        }
    }

    public static async Task<int> RunAsync(ZensavexDbContext db, CancellationToken cancellationToken = default)
    {
        var connection = db.Database.GetDbConnection();
        var opened = connection.State != ConnectionState.Open;
        if (opened)
        {
            await db.Database.OpenConnectionAsync(cancellationToken);
        }

        try
        {
            var replacements = new List<(string Id, string Original, string Sanitized)>();
            // The reader is drained and disposed before any UPDATE runs, since a connection may
            // not accept another command while a reader is open.
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Id, RemotesJson FROM repositories";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var original = reader.GetString(1);
                    var safe = SanitizeJson(original);
                    if (safe != original)
                    {
                        replacements.Add((reader.GetString(0), original, safe));
                    }
                }
            }

            var changed = 0;
            foreach (var (id, original, safe) in replacements)
            {
                await using var command = connection.CreateCommand();
                // Also matching the original text leaves a row edited since the read untouched and
                // uncounted.
                command.CommandText = "UPDATE repositories SET RemotesJson = $safe WHERE Id = $id AND RemotesJson = $original";
                AddParameter(command, "$safe", safe);
                AddParameter(command, "$id", id);
                AddParameter(command, "$original", original);
                changed += await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // This counts rows actually updated, which can be fewer than the replacements
            // collected.
            return changed;
        }
        finally
        {
            if (opened)
            {
                await db.Database.CloseConnectionAsync();
            }
        }
    }

    private static void AddParameter(DbCommand command, string name, string value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
