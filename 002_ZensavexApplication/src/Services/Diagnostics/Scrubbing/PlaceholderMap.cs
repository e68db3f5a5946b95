using System.Security.Cryptography;
using System.Text;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// The bundle's memory of what a placeholder meant: one token per distinct
/// value, in order of first appearance, so the same value keeps the same
/// placeholder wherever it appears — within a file and across the bundle —
/// which is what lets triage still follow an identifier through a log.
/// </summary>
public sealed class PlaceholderMap
{
    /// <summary>The opening half of every placeholder: ‹</summary>
    public const char Open = '‹';

    /// <summary>The closing half: ›</summary>
    public const char Close = '›';

    private readonly Dictionary<(LiteralKind Kind, string Value), string> _tokens = [];
    private readonly Dictionary<LiteralKind, int> _counters = [];
    private readonly Lock _gate = new();
    private readonly byte[] _salt;

    /// <param name="salt">
    /// The per-bundle salt, at least 16 bytes. A fixed or reused salt would let
    /// hashed ids be correlated across bundles.
    /// </param>
    public PlaceholderMap(ReadOnlySpan<byte> salt)
    {
        // A shorter salt throws rather than being padded.
        if (salt.Length < 16)
        {
            throw new ArgumentException("The salt must be at least 16 bytes.", nameof(salt));
        }

        // The salt is copied, so the caller's buffer can change later without changing any id.
        _salt = salt.ToArray();
    }

    /// <summary>A map with a fresh random 256-bit salt.</summary>
    public PlaceholderMap()
        : this(RandomNumberGenerator.GetBytes(32))
    {
    }

    /// <summary>How many numbered placeholders the map has minted so far.</summary>
    public int Count
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _tokens.Count;
            }
        }
    }

    /// <summary>
    /// A frozen copy that can be used on its own while the live map keeps
    /// growing. Both copies share the salt, so the same value is the same
    /// placeholder on either side of the cut.
    /// </summary>
    internal PlaceholderMap Copy()
    {
        // The new map gets the same salt bytes, so HashId agrees between the original and the
        // copy.
        var copy = new PlaceholderMap(_salt);
        using (_gate.EnterScope())
        {
            foreach (var (key, token) in _tokens)
            {
                copy._tokens[key] = token;
            }

            foreach (var (kind, counter) in _counters)
            {
                copy._counters[kind] = counter;
            }
        }

        return copy;
    }

    /// <summary>The placeholder for this value of this kind, minting it on first sight.</summary>
    public string For(LiteralKind kind, string value)
    {
        var word = WordOf(kind);

        // One identity per run: these kinds are never numbered.
        if (IsSingleton(kind))
        {
            // Singletons skip the lock and never touch _tokens or _counters; Count does not
            // include them.
            return Token(word);
        }

        // The key is normalized, so "/Users/A/" and "/users/a" share a placeholder, while the same
        // text under two kinds gets two.
        var key = (kind, Normalize(value));

        using (_gate.EnterScope())
        {
            if (_tokens.TryGetValue(key, out var existing))
            {
                return existing;
            }

            // Counters are per kind and start at 1: the first path is ‹path-1› and the first
            // remote is ‹remote-1›.
            var next = _counters.GetValueOrDefault(kind) + 1;
            _counters[kind] = next;

            var token = Token($"{word}-{next}");
            _tokens[key] = token;
            return token;
        }
    }

    /// <summary>A stable opaque id: hmac-sha256 truncated, keeping the first 8 hex chars.</summary>
    public string HashId(string value)
    {
        // The empty GUID identifies nothing and passes through unchanged.
        if (Guid.TryParse(value, out var guid) && guid == Guid.Empty)
        {
            return value;
        }

        // The input is trimmed and lower-cased first, so case variants hash alike. The result is
        // "id-" plus 4 digest bytes as 8 lower-case hex characters, e.g. "id-3fa91c0e".
        var digest = HMACSHA256.HashData(_salt, Encoding.UTF8.GetBytes(value.Trim().ToLowerInvariant()));
        return "id-" + Convert.ToHexStringLower(digest.AsSpan(0, 4));
    }

    /// <summary>The token for a word: <c>‹path-2›</c> reads back as the second path seen.</summary>
    public static string Token(string word) => $"{Open}{word}{Close}";

    /// <summary>The word a kind's placeholder uses.</summary>
    public static string WordOf(LiteralKind kind) => kind switch
    {
        LiteralKind.User => "user",
        LiteralKind.Machine => "machine",
        LiteralKind.Domain => "domain",
        LiteralKind.Pipe => "pipe",
        LiteralKind.Home => "home",
        LiteralKind.Data => "data",
        LiteralKind.Temp => "tmp",
        LiteralKind.Login => "login",
        LiteralKind.Email => "email",
        LiteralKind.Owner => "owner",
        LiteralKind.Person => "person",
        LiteralKind.RepoName => "name",
        LiteralKind.Repo => "repo",
        LiteralKind.Worktree => "wt",
        LiteralKind.Remote => "remote",
        LiteralKind.Host => "host",
        LiteralKind.Branch => "branch",
        LiteralKind.Issue => "issue",
        LiteralKind.Title => "title",
        LiteralKind.Project => "project",
        LiteralKind.Cloud => "cloud",
        LiteralKind.Command => "cmd",
        LiteralKind.Profile => "profile",
        LiteralKind.Path => "path",
        LiteralKind.Ref => "ref",
        _ => "text",
    };

    /// <summary>
    /// One identity per run for these kinds — a run has one user, machine,
    /// domain, pipe, home, data and temp location, so per-value numbering
    /// would only scatter them across placeholders.
    /// </summary>
    public static bool IsSingleton(LiteralKind kind) => kind is
        LiteralKind.User
        or LiteralKind.Machine
        or LiteralKind.Domain
        or LiteralKind.Pipe
        or LiteralKind.Home
        or LiteralKind.Data
        or LiteralKind.Temp;

    /// <summary>
    /// Two spellings of one value are one value: surrounding whitespace and
    /// trailing separators dropped, a Mac's NFD-decomposed letters folded to
    /// NFC, and case ignored.
    /// </summary>
    internal static string Normalize(string value) =>
        value.Trim().TrimEnd('/', '\\').Normalize(NormalizationForm.FormC).ToLowerInvariant();
}
