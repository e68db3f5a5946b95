using System.Collections.Concurrent;
using Avalonia.Media;
using TextMateSharp.Grammars;
using TextMateSharp.Registry;
using TextMateSharp.Themes;

namespace Zensavex.App.Services;

/// <summary>
/// Resolves a grammar for a file path and tokenizes single lines into colored runs, using
/// the TextMate grammar engine (TextMateSharp + TextMateSharp.Grammars) with the bundled
/// Dark+ theme.
/// </summary>
public sealed class DiffSyntaxHighlighter
{
    private readonly RegistryOptions _options;
    private readonly Registry _registry;
    private readonly Theme _theme;
    /// <summary>
    /// The cache is keyed by scope name, not extension, so extensions of the same language share
    /// one grammar. A null result is cached too, so a failing grammar is not retried.
    /// </summary>
    private readonly ConcurrentDictionary<string, IGrammar?> _grammars = new(StringComparer.Ordinal);
    /// <summary>
    /// Brushes are cached by theme color id, so each color is parsed and allocated only once per
    /// highlighter.
    /// </summary>
    private readonly ConcurrentDictionary<int, IBrush?> _brushes = new();

    public DiffSyntaxHighlighter()
    {
        _options = new RegistryOptions(ThemeName.DarkPlus);
        _registry = new Registry(_options);
        _theme = _registry.GetTheme();
    }

    /// <summary>
    /// Returns the grammar for <paramref name="filePath"/>'s extension, or <c>null</c> when
    /// none is bundled for it. The scope -&gt; grammar map is memoized.
    /// </summary>
    public IGrammar? ResolveGrammar(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;
        // Path.GetExtension honors both '/' and '\\' on every platform, so it works for
        // relative paths, full POSIX paths, and Windows paths alike.
        var extension = System.IO.Path.GetExtension(filePath);
        if (string.IsNullOrEmpty(extension))
            return null;

        var language = _options.GetLanguageByExtension(extension);
        if (language is null)
            return null;

        // Each check returns null rather than throwing; a null means the caller renders the file
        // as plain text.
        var scopeName = _options.GetScopeByLanguageId(language.Id);
        if (string.IsNullOrEmpty(scopeName))
            return null;

        // GetOrAdd makes repeat tab opens for the same language free instead of a fresh
        // grammar load each time; a GetOrAdd race costs at most an extra load.
        return _grammars.GetOrAdd(scopeName, static (s, self) =>
        {
            try
            {
                return self._registry.LoadGrammar(s);
            }
            catch
            {
                // A null grammar falls through to plain rendering — a broken grammar
                // resource shouldn't take the whole diff tab down.
                return null;
            }
        }, this);
    }

    /// <summary>
    /// Tokenizes <paramref name="line"/> with <paramref name="grammar"/>, threading
    /// <paramref name="state"/> between calls so multi-line constructs (block comments,
    /// template literals, here-docs, multi-line strings) carry their scope across lines.
    /// Callers feed lines in document order and pass the same grammar for the whole file.
    /// Returns one (text, brush) tuple per non-empty token slice — a null brush means "use
    /// the default foreground" (e.g. scopes the theme has no rule for, or a color resolution
    /// failure).
    /// </summary>
    public IReadOnlyList<(string Text, IBrush? Brush)> Tokenize(
        string line,
        IGrammar grammar,
        ref IStateStack? state)
    {
        // The 100 ms limit bounds time spent on a pathological line; the result then carries
        // whatever tokens were produced.
        var result = grammar.TokenizeLine(line, state, TimeSpan.FromMilliseconds(100));
        var segments = new List<(string Text, IBrush? Brush)>();
        foreach (var token in result.Tokens)
        {
            // Token indices are clamped into the line, so an out-of-range token cannot make
            // Substring throw; zero-width slices are dropped.
            var start = Math.Max(0, Math.Min(token.StartIndex, line.Length));
            var end = Math.Max(start, Math.Min(token.EndIndex, line.Length));
            if (end <= start)
                continue;

            var text = line.Substring(start, end - start);
            IBrush? brush = null;
            try
            {
                var rules = _theme.Match(token.Scopes);
                if (rules is not null)
                {
                    // The first rule that has a color and resolves to a brush wins; rules without
                    // a foreground are passed over.
                    foreach (var rule in rules)
                    {
                        if (rule is null)
                            continue;
                        // A negative foreground id means the rule sets no color.
                        if (rule.foreground < 0)
                            continue;

                        brush = ResolveBrush(rule.foreground);
                        if (brush is not null)
                            break;
                    }
                }
            }
            catch
            {
                // Scope-match/color-resolve failures just use the default foreground.
                brush = null;
            }

            segments.Add((text, brush));
        }

        // The state is written back only after the whole line succeeds, so the next call continues
        // from this line's end state.
        state = result.RuleStack;
        return segments;
    }

    private IBrush? ResolveBrush(int colorId) =>
        _brushes.GetOrAdd(colorId, static (id, self) =>
        {
            try
            {
                // Accept theme colors with or without the leading '#'.
                var hex = self._theme.GetColor(id);
                if (string.IsNullOrEmpty(hex))
                    return null;
                hex = hex.StartsWith('#') ? hex : "#" + hex;
                // An unparsable color is cached as null, and that token falls back to the default
                // foreground.
                return Color.TryParse(hex, out var color) ? new SolidColorBrush(color) : null;
            }
            catch
            {
                return null;
            }
        }, this);
}
