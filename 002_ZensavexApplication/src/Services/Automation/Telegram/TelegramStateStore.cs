/*
 * Persists one TelegramPollState as a JSON file in the Telegram folder, and Read and Save are
 * serialized by one lock. Read returns a fresh Start state in three cases: nothing is stored; the
 * JSON cannot be parsed, and that file is then moved aside with a .corrupt suffix; or the schema,
 * bot id or offset does not fit. Save stamps the schema and writes the whole file durably with
 * private permissions.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Где остановился опрос: следующий номер обновления и полка
/// обработанных. Входящие не дают повторных ответов после
/// перезапуска. Испорченный файл не лечат на старте: байты
/// откладываются в сторону, и опрос начинается заново. Папку
/// состояния сообщает <c>IAutomationPaths</c>.
/// </summary>
public sealed class TelegramStateStore
{
    public const string FileName = "state.json";

    /// <summary>
    /// Read ignores any stored file whose schema differs and starts over.
    /// </summary>
    const int Schema = 1;

    // Перед разбором в память.
    const long MaxFileBytes = 1024 * 1024;

    readonly string _root;
    readonly IFolderFileSystem _fileSystem;
    readonly ILogger _logger;
    readonly Lock _gate = new();

    public TelegramStateStore(IAutomationPaths paths, IFolderFileSystem fileSystem, ILogger<TelegramStateStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _root = paths.TelegramRoot;
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logger = (ILogger?)logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    public string FilePath => Path.Combine(_root, FileName);

    public TelegramPollState Read(long botId)
    {
        using var _ = _gate.EnterScope();
        StoredState? stored;
        try
        {
            // A null result is taken as nothing stored yet.
            var bytes = RunFiles.ReadAllBytes(FilePath, MaxFileBytes);
            if (bytes is null)
            {
                return TelegramPollState.Start(botId);
            }

            stored = JsonSerializer.Deserialize<StoredState>(bytes, RunJson.File);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException)
        {
            _logger.LogWarning("Telegram poller state was unreadable and is set aside; polling starts over ({Error})", ex.GetType().Name);
            RunFiles.MoveAside(FilePath, ".corrupt");
            return TelegramPollState.Start(botId);
        }

        // A ledger kept for another bot is not reused, so switching bots restarts polling at
        // offset zero.
        if (stored is null
            || stored.Schema != Schema
            || stored.BotId != botId
            || stored.Offset < 0)
        {
            return TelegramPollState.Start(botId);
        }

        // Handled may be absent in the JSON, and TakeLast keeps the newest ids, so 600 stored ids
        // load as the last 500.
        var handled = stored.Handled ?? [];
        return new TelegramPollState(
            botId,
            stored.Offset,
            [.. handled.TakeLast(TelegramPollState.LedgerSize)],
            stored.LastUpdateAt);
    }

    public void Save(TelegramPollState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        using var _ = _gate.EnterScope();
        RunFiles.CreatePrivateDirectory(_root);
        // The schema number is written here so Read can reject files of a different layout.
        var stored = new StoredState(Schema, state.BotId, state.Offset, [.. state.Handled], state.LastUpdateAt);
        DurableFile.Write(FilePath, JsonSerializer.SerializeToUtf8Bytes(stored, RunJson.File), overwrite: true,
            fileSystem: _fileSystem, permissions: DurableFilePermissions.Private);
    }

    sealed record StoredState(
        int Schema,
        long BotId,
        long Offset,
        List<long> Handled,
        DateTimeOffset? LastUpdateAt = null);
}
