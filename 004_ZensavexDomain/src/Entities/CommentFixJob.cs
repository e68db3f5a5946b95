/*
 * Tracks one fix job for a pull request comment through its lifecycle: Queue creates it as Queued
 * with zero attempts, Start marks it Running, and Complete, Cancel or Fail end it, each stamping
 * CompletedAt with the caller's time. Properties are init-only over private fields, so after
 * construction the state changes only through these methods. No method checks the current status,
 * so a call in any order is accepted.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

public class CommentFixJob
{
    private string _suggestionPath;
    private int _attempts;
    private DateTime? _startedAt;
    private DateTime? _completedAt;
    private string _errorMessage;
    private CommentFixJobStatus _status = CommentFixJobStatus.Queued;

    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid PullRequestCommentId { get; init; }

    public CommentFixJobStatus Status { get => _status; init => _status = value; }

    public string SuggestionPath { get => _suggestionPath; init => _suggestionPath = value; }

    public int Attempts { get => _attempts; init => _attempts = value; }

    public DateTime? StartedAt { get => _startedAt; init => _startedAt = value; }

    public DateTime? CompletedAt { get => _completedAt; init => _completedAt = value; }

    public string ErrorMessage { get => _errorMessage; init => _errorMessage = value; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public PullRequestComment? Comment { get; set; }

    /// <summary>
    /// CreatedAt takes the caller's time, replacing the default that reads the clock.
    /// </summary>
    public static CommentFixJob Queue(Guid pullRequestCommentId, DateTime nowUtc) => new()
    {
        PullRequestCommentId = pullRequestCommentId,
        Status = CommentFixJobStatus.Queued,
        CreatedAt = nowUtc,
        Attempts = 0
    };

    /// <summary>
    /// The attempt count is not touched here; RecordAttempt sets it separately.
    /// </summary>
    public void Start(DateTime nowUtc)
    {
        _status = CommentFixJobStatus.Running;
        _startedAt = nowUtc;
    }

    public const int MaxAttempts = 3;

    /// <summary>
    /// Stores the given number as is rather than adding one, so a caller on its second try passes
    /// 2.
    /// </summary>
    public void RecordAttempt(int attempt)
    {
        _attempts = attempt;
    }

    public void Complete(string suggestionPath, DateTime nowUtc)
    {
        _status = CommentFixJobStatus.Completed;
        _suggestionPath = suggestionPath;
        _completedAt = nowUtc;
    }

    public void Cancel(DateTime nowUtc)
    {
        _status = CommentFixJobStatus.Cancelled;
        _completedAt = nowUtc;
    }

    private const int MaxErrorMessageLength = 1000;

    /// <summary>
    /// Unlike Complete, this leaves SuggestionPath as it was.
    /// </summary>
    public void Fail(string message, DateTime nowUtc)
    {
        _status = CommentFixJobStatus.Failed;
        _completedAt = nowUtc;
        _errorMessage = Truncate(message, MaxErrorMessageLength);
    }

    /// <summary>
    /// A null or empty value yields an empty string, and a 1500-character message keeps only its
    /// first 1000 characters.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length > maxLength ? value[..maxLength] : value;
    }
}
