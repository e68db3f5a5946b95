namespace Zensavex.Application.Services.Automation.Format;

/// <summary>The category of a <see cref="WorkflowExpressionError"/>.</summary>
public enum WorkflowExpressionErrorKind
{
    /// <summary>The text does not lex or parse as an expression.</summary>
    Syntax,

    /// <summary>A whole-value field mixes a reference with other text.</summary>
    DynamicScalar,
}
