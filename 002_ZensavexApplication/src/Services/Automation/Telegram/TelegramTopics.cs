using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
///   The Telegram open-thread service over the single <c>telegram/</c> root. It mints and reuses one forum topic per
///   (subject × operator group), keeps the JSON map, and serializes concurrent openers of the same subject.
/// </summary>
/// <remarks>
///   Thread-safe: the file is only read and rewritten under a lock, and each subject's find-or-create holds its own
///   gate so a first notification and a thread that needs help never race into two topics for one subject.
///   Durability is the write-temp → Commit → atomic-rename dance, through the same
///   <see cref="DurableFile.Write" /> the credential files use: a torn map loses the remembered threads, so it is
///   replaced atomically, ordered before any read sees it. The file holds no secret: it is <c>0600</c> beside the
///   credentials it points at.
/// </remarks>
public sealed class TelegramTopics : ITelegramTopics
{
  /// <summary>The file name of the subject→thread map inside the telegram folder.</summary>
  public const string FileName = "topics.json";

  /// <summary>The on-disk schema the map is written with.</summary>
  private const int Schema = 1;

  /// <summary>The longest subject key this service accepts.</summary>
  private const int MaxSubjectKeyLength = 300;

  /// <summary>The topics file is bounded: a map of a few thousand conversations, never more.</summary>
  private const long MaxFileBytes = 16L * 1024 * 1024;

  private readonly ITelegramBotApi _api;
  private readonly ITelegramSettings _settings;
  private readonly IFolderFileSystem _fileSystem;
  private readonly TimeProvider _time;
  private readonly ILogger _logger;
  private readonly string _root;
  private readonly ConcurrentDictionary<string, SemaphoreSlim> _subjectLocks = new(StringComparer.Ordinal);
  private readonly Lock _fileGate = new();

  /// <summary>
  ///   Initializes a new instance of the <see cref="TelegramTopics" /> class.
  /// </summary>
  /// <param name="api">The Telegram HTTP boundary.</param>
  /// <param name="settings">The connection settings — bot token and operator group.</param>
  /// <param name="paths">The automation layout; the map lives in its <c>telegram/</c> folder.</param>
  /// <param name="fileSystem">The file operations that make the map durable.</param>
  /// <param name="time">The time provider.</param>
  /// <param name="logger">The logger.</param>
  public TelegramTopics(ITelegramBotApi api, ITelegramSettings settings, IAutomationPaths paths,
    IFolderFileSystem fileSystem, TimeProvider? time = null, ILogger<TelegramTopics>? logger = null)
  {
    _api = api ?? throw new ArgumentNullException(nameof(api));
    _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    ArgumentNullException.ThrowIfNull(paths);
    _root = paths.TelegramRoot;
    _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    _time = time ?? TimeProvider.System;
    _logger = logger ?? NullLogger<TelegramTopics>.Instance;
  }

  /// <summary>
  ///   The map's full path — <c>&lt;automation home&gt;/telegram/topics.json</c>, the file an operator can read.
  /// </summary>
  public string FilePath => Path.Combine(_root, FileName);

  /// <inheritdoc />
  public static string TopicName(string key, string? summary)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(key);
    var cleanKey = OneLine(key);
    var cleanSummary = OneLine(summary);
    // An empty summary leaves the key alone, with no trailing " · ".
    var name = cleanSummary.Length == 0 ? cleanKey : cleanKey + " · " + cleanSummary;

    // Telegram caps the name at 128 characters; the slug is the stable half, so the summary is what gives way.
    return name.Length <= 128 ? name : name[..127].TrimEnd() + "…";
  }

  /// <inheritdoc />
  public static string TopicUrl(long chatId, int threadId)
  {
    // A supergroup's chat id `-100<ChatId>` has its prefix stripped to form the `/c/` route an operator clicks.
    var route = chatId.ToString(CultureInfo.InvariantCulture);
    // "-1001234567890" loses its "-100" and becomes route "1234567890"; any other negative id only
    // drops its sign, so a basic group "-4567" routes as "4567".
    route = route.StartsWith("-100", StringComparison.Ordinal) ? route[4..] : route.TrimStart('-');
    return "https://t.me/c/" + route + "/" + threadId.ToString(CultureInfo.InvariantCulture);
  }

  /// <inheritdoc />
  public async Task<TelegramTopicLink?> FindAsync(string subjectKey, CancellationToken cancellationToken = default)
  {
    RequireSubject(subjectKey);
    // A missing group yields null rather than throwing, unlike RequireReadyAsync, so a lookup
    // works before the bot is set up.
    var settings = await _settings.ReadAsync(cancellationToken).ConfigureAwait(false);
    if (settings.ChatId is not { } chatId)
    {
      return null;
    }

    var entry = Find(Load(), chatId, subjectKey);
    return entry is null ? null : ToLink(entry);
  }

  /// <inheritdoc />
  public Task<TelegramTopicLink?> FindByThreadAsync(long chatId, int threadId,
    CancellationToken cancellationToken = default)
  {
    // This reads the map without the settings; it matches any group's entry and also throws no
    // error when the bot is not set up.
    var entry = Load().FirstOrDefault(e => e.ChatId == chatId && e.ThreadId == threadId);
    return Task.FromResult(entry is null ? null : ToLink(entry));
  }

  /// <inheritdoc />
  public async Task<TelegramTopicLink> EnsureAsync(string subjectKey, string? name, string? runId,
    CancellationToken cancellationToken = default)
  {
    RequireSubject(subjectKey);
    var (token, chatId) = await RequireReadyAsync(cancellationToken).ConfigureAwait(false);

    // One creation per subject at a time: two notifications for the same run must share its thread, not race two
    // topics out of Telegram.
    var gate = _subjectLocks.GetOrAdd(subjectKey, _ => new SemaphoreSlim(1, 1));
    // The gate is per subject and is never removed from _subjectLocks, so one SemaphoreSlim stays
    // alive for each distinct subject this instance has seen.
    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      // The map is read after the gate is taken, so a thread a competing caller just created is
      // found instead of duplicated.
      var existing = Find(Load(), chatId, subjectKey);
      if (existing is not null)
      {
        // A caller may know the run first; remembering it beats re-asking the ledger when the thread breaks.
        if (runId is not null && existing.RunId != runId)
        {
          // Only the run id and timestamp change; the thread, name and closed flag stay as they
          // were.
          existing = Upsert(existing with { RunId = runId, UpdatedAt = _time.GetUtcNow() });
        }

        return ToLink(existing);
      }

      return ToLink(await CreateAsync(token, chatId, subjectKey, name, runId, cancellationToken).ConfigureAwait(false));
    }
    finally
    {
      gate.Release();
    }
  }

  /// <inheritdoc />
  public async Task<TelegramTopicLink?> CloseAsync(string subjectKey, CancellationToken cancellationToken = default)
  {
    RequireSubject(subjectKey);
    var (token, chatId) = await RequireReadyAsync(cancellationToken).ConfigureAwait(false);
    var gate = _subjectLocks.GetOrAdd(subjectKey, _ => new SemaphoreSlim(1, 1));
    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      var entry = Find(Load(), chatId, subjectKey);
      if (entry is null)
      {
        return null;
      }

      // An already closed entry skips the API call and the write; the close is idempotent.
      if (!entry.Closed)
      {
        try
        {
          await _api.CloseForumTopicAsync(token, chatId, entry.ThreadId, cancellationToken).ConfigureAwait(false);
        }
        catch (TelegramApiException ex) when (ex.IsTopicMissing)
        {
          // Already gone — as good as closed, and retrying the close can never succeed.
          _logger.LogInformation("The Telegram topic of a finished run is gone; it is recorded as closed");
        }

        // Marked closed whether the close call succeeded or the topic was missing, so a later
        // close returns at once instead of calling Telegram again.
        entry = Upsert(entry with { Closed = true, UpdatedAt = _time.GetUtcNow() });
      }

      return ToLink(entry);
    }
    finally
    {
      gate.Release();
    }
  }

  /// <inheritdoc />
  public async Task<TelegramTopicLink> ReopenAsync(string subjectKey, string? name, string? runId,
    CancellationToken cancellationToken = default)
  {
    RequireSubject(subjectKey);
    var (token, chatId) = await RequireReadyAsync(cancellationToken).ConfigureAwait(false);
    var gate = _subjectLocks.GetOrAdd(subjectKey, _ => new SemaphoreSlim(1, 1));
    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      var entry = Find(Load(), chatId, subjectKey);
      if (entry is null)
      {
        // Reopening a subject with no remembered thread opens a fresh one, and that is not
        // reported as recreated.
        return ToLink(await CreateAsync(token, chatId, subjectKey, name, runId, cancellationToken).ConfigureAwait(false));
      }

      try
      {
        await _api.ReopenForumTopicAsync(token, chatId, entry.ThreadId, cancellationToken).ConfigureAwait(false);
      }
      catch (TelegramApiException ex) when (ex.IsTopicMissing)
      {
        // Reopening a deleted thread can never succeed; the run restarted in a fresh one.
        return ToLink(await CreateAsync(token, chatId, subjectKey, name, runId ?? entry.RunId, cancellationToken).ConfigureAwait(false), recreated: true);
      }

      return ToLink(Upsert(entry with { Closed = false, RunId = runId ?? entry.RunId, UpdatedAt = _time.GetUtcNow() }));
    }
    finally
    {
      gate.Release();
    }
  }

  /// <inheritdoc />
  public async Task<TelegramTopicLink> RelinkAsync(string subjectKey, int goneThreadId, string? name, string? runId,
    CancellationToken cancellationToken = default)
  {
    RequireSubject(subjectKey);
    var (token, chatId) = await RequireReadyAsync(cancellationToken).ConfigureAwait(false);
    var gate = _subjectLocks.GetOrAdd(subjectKey, _ => new SemaphoreSlim(1, 1));
    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      var entry = Find(Load(), chatId, subjectKey);

      // Someone else already healed it while this call waited on the gate — hand them their thread back.
      if (entry is not null && entry.ThreadId != goneThreadId)
      {
        if (runId is not null && entry.RunId != runId)
        {
          entry = Upsert(entry with { RunId = runId, UpdatedAt = _time.GetUtcNow() });
        }

        return ToLink(entry);
      }

      // Reached when the entry is missing or still points at the gone thread; the run id falls
      // back to the remembered one so the new thread keeps its run.
      return ToLink(await CreateAsync(token, chatId, subjectKey, name, runId ?? entry?.RunId, cancellationToken)
          .ConfigureAwait(false),
        recreated: true);
    }
    finally
    {
      gate.Release();
    }
  }

  private async Task<TopicEntry> CreateAsync(string token, long chatId, string subjectKey, string? name, string? runId,
    CancellationToken cancellationToken)
  {
    // The title is built from the name when one is given, else from the subject key; the summary
    // slot stays empty, and TopicName still caps the title at 128 characters.
    var title = string.IsNullOrWhiteSpace(name) ? TopicName(subjectKey, null) : TopicName(name, null);
    var topic = await _api.CreateForumTopicAsync(token, chatId, title, cancellationToken).ConfigureAwait(false);
    var now = _time.GetUtcNow();
    // The name saved is the one Telegram returned, which may differ from the title that was sent.
    return Upsert(new TopicEntry(chatId, topic.ThreadId, subjectKey, runId, topic.Name, false,
      TopicUrl(chatId, topic.ThreadId), now, now));
  }

  /// <summary>Remembers <paramref name="entry" />, replacing any entry for the same subject and group.</summary>
  private TopicEntry Upsert(TopicEntry entry)
  {
    // Load takes the same lock again; .NET's Lock is re-entrant for the owning thread, so the
    // nested EnterScope does not deadlock.
    using (_fileGate.EnterScope())
    {
      // The map is reloaded inside the file lock so an upsert for another subject, written between
      // this caller's read and now, is kept rather than overwritten.
      var entries = Load();
      // Replacement is by (chat, subject), not by thread, so a recreated thread overwrites the
      // gone one rather than leaving two entries for the subject.
      entries.RemoveAll(e => e.ChatId == entry.ChatId && string.Equals(e.SubjectKey, entry.SubjectKey, StringComparison.Ordinal));
      entries.Add(entry);
      // The folder is created on every write, so the map can be saved even if the telegram folder
      // was removed after startup.
      RunFiles.CreatePrivateDirectory(_root);
      var file = new TopicsFile(Schema, entries);
      DurableFile.Write(FilePath, JsonSerializer.SerializeToUtf8Bytes(file, RunJson.File), overwrite: true,
        _fileSystem, DurableFilePermissions.Private);
      return entry;
    }
  }

  /// <summary>Loads the map, or an empty list when there is none yet.</summary>
  private List<TopicEntry> Load()
  {
    using (_fileGate.EnterScope())
    {
      try
      {
        // ReadAllBytes is given the 16 MiB cap and returns null when there is no file yet; the
        // caller reads null as an empty map.
        var bytes = RunFiles.ReadAllBytes(FilePath, MaxFileBytes);
        if (bytes is null)
        {
          return [];
        }

        var file = JsonSerializer.Deserialize<TopicsFile>(bytes, RunJson.File);
        if (file is null)
        {
          return [];
        }

        // Entries with a blank subject or a thread id of zero or below are dropped on read, so
        // Find and FindByThread never return them; the next Upsert writes the file without them.
        return (file.Topics ?? []).Where(e => !string.IsNullOrWhiteSpace(e.SubjectKey) && e.ThreadId > 0).ToList();
      }
      catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException)
      {
        // A torn or foreign map costs the remembered threads, never a send: set it aside and start over.
        _logger.LogWarning("The Telegram topics map was unreadable and is set aside ({Error})", ex.GetType().Name);
        // Moving the map aside keeps the unreadable bytes for an operator to inspect; the next
        // Upsert then starts a fresh file, and every subject gets a new thread on its next Ensure.
        RunFiles.MoveAside(FilePath, ".corrupt");
        return [];
      }
    }
  }

  /// <summary>The entry for (<paramref name="chatId" />, <paramref name="subjectKey" />); the last one wins.</summary>
  private static TopicEntry? Find(List<TopicEntry> entries, long chatId, string subjectKey)
  {
    // Upsert removes before it adds, so one file normally holds a single entry per pair; the last
    // match still wins when a hand-edited or merged map holds duplicates.
    return entries.LastOrDefault(e => e.ChatId == chatId && string.Equals(e.SubjectKey, subjectKey, StringComparison.Ordinal));
  }

  /// <summary>The bot token and group every conversation needs, or the reason there is none.</summary>
  private async Task<(string Token, long ChatId)> RequireReadyAsync(CancellationToken cancellationToken)
  {
    var settings = await _settings.ReadAsync(cancellationToken).ConfigureAwait(false);
    if (settings.ChatId is not { } chatId)
    {
      throw new InvalidOperationException("No Telegram group is set up for runs.");
    }

    var token = await _settings.ReadTokenAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("No Telegram bot is connected.");
    return (token, chatId);
  }

  private static TelegramTopicLink ToLink(TopicEntry entry, bool recreated = false) =>
    new(entry.ChatId, entry.ThreadId, entry.SubjectKey, entry.RunId, entry.Name, entry.Closed, entry.Url,
      entry.CreatedAt, recreated);

  private static void RequireSubject(string subjectKey)
  {
    // The key is limited to 300 characters, since it becomes both a dictionary key in
    // _subjectLocks and a field in the file.
    if (string.IsNullOrWhiteSpace(subjectKey) || subjectKey.Length > MaxSubjectKeyLength)
    {
      throw new ArgumentException("Not a subject key.", nameof(subjectKey));
    }
  }

  /// <summary>Folds whitespace and control characters to single spaces — a topic name is one display line.</summary>
  private static string OneLine(string? text)
  {
    if (string.IsNullOrWhiteSpace(text))
    {
      return string.Empty;
    }

    var sb = new System.Text.StringBuilder(text.Length);
    var pendingSpace = false;
    foreach (var ch in text.Trim())
    {
      if (char.IsWhiteSpace(ch) || char.IsControl(ch))
      {
        pendingSpace = true;
        continue;
      }

      // Whitespace is only written before the next visible character and never at the start, so "
      // a\n\tb " becomes "a b" with no leading or trailing space.
      if (pendingSpace && sb.Length > 0)
      {
        sb.Append(' ');
      }

      pendingSpace = false;
      sb.Append(ch);
    }

    return sb.ToString();
  }

  /// <summary>The serialized shape of the map, tagged with the schema it was written with.</summary>
  private sealed record TopicsFile(int Schema, List<TopicEntry> Topics);

  /// <summary>One remembered conversation: which thread serves which subject in which operator group.</summary>
  private sealed record TopicEntry(
    long ChatId,
    int ThreadId,
    string SubjectKey,
    string? RunId,
    string Name,
    bool Closed,
    string Url,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
}
