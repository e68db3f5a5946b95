namespace Zensavex.Application.Services.Automation.Format;

/// <summary>The kinds of token the expression lexer produces.</summary>
public enum WorkflowTokenKind
{
    /// <summary>A name or a word operator (and, or, not, contains, in, true, null).</summary>
    Identifier,
    Number,
    String,
    Dot,
    Comma,
    LeftParen,
    RightParen,
    LeftBracket,
    RightBracket,
    Bang,
    Minus,
    AndAnd,
    OrOr,
    Coalesce,
    Equal,
    NotEqual,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual,
    /// <summary>Text that is no token; the lexer has reported it.</summary>
    Error,
    /// <summary>The end of the text.</summary>
    End,
}
