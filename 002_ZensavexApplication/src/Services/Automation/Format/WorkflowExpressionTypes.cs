using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>Contextual reference root used by expressions and pipeline diagnostics.</summary>
public enum WorkflowReferenceRoot
{
    /// <summary>The trigger's payload (<c>trigger.…</c>).</summary>
    Trigger,
    /// <summary>An earlier node's output (<c>nodes.id.…</c>).</summary>
    Nodes,
    /// <summary>The run itself (<c>run.…</c>).</summary>
    Run,
    /// <summary>Workflow variables (<c>vars.…</c>).</summary>
    Vars,
    /// <summary>The run's target (<c>target.…</c>).</summary>
    Target,
    /// <summary>The event a node waited for (<c>event.…</c>).</summary>
    Event,
    /// <summary>The run's inputs.</summary>
    Inputs
}

/// <summary>Binary expression operators in deterministic precedence order data.</summary>
public enum WorkflowBinaryOperator
{
    /// <summary>Null-coalescing operator.</summary>
    Coalesce,
    /// <summary>Logical and.</summary>
    And,
    /// <summary>Logical or.</summary>
    Or,
    /// <summary>Value equality.</summary>
    Equal,
    /// <summary>Value inequality.</summary>
    NotEqual,
    /// <summary>Less-than comparison.</summary>
    Less,
    /// <summary>Less-than-or-equal comparison.</summary>
    LessOrEqual,
    /// <summary>Greater-than comparison.</summary>
    Greater,
    /// <summary>Greater-than-or-equal comparison.</summary>
    GreaterOrEqual,
    /// <summary>List or text containment.</summary>
    Contains,
    /// <summary>Membership in a list.</summary>
    In
}

/// <summary>Reference expression such as <c>common.DocumentId</c> or <c>stepType.Query</c>.</summary>
public sealed record WorkflowReferenceExpression : WorkflowExpression
{
    /// <summary>Initializes a reference expression.</summary>
    /// <param name="Root">Resolved reference root.</param>
    /// <param name="NodeId">Node identifier.</param>
    /// <param name="Segments">Path segments after the concrete reference owner.</param>
    /// <param name="Span">Source span.</param>
    public WorkflowReferenceExpression(
        WorkflowReferenceRoot Root,
        string NodeId,
        ImmutableArray<WorkflowPathSegment> Segments,
        WorkflowValueSpan Span) : base(Span)
    {
        // Explicit records keep their positional parameters in the constructor, so no copies are
        // made for us and each one has to be assigned here. Any new property added to this
        // constructor needs its own assignment.
        this.Root = Root;
        this.NodeId = NodeId;
        this.Segments = Segments;
    }

    /// <summary>Resolved reference root.</summary>
    public WorkflowReferenceRoot Root { get; init; }

    /// <summary>Node identifier.</summary>
    public string NodeId { get; init; }

    /// <summary>Path segments after the concrete reference owner.</summary>
    public ImmutableArray<WorkflowPathSegment> Segments { get; init; }

    /// <summary>Deconstructs the reference expression.</summary>
    /// <param name="Root">Resolved reference root.</param>
    /// <param name="NodeId">Node identifier.</param>
    /// <param name="Segments">Path segments after the concrete reference owner.</param>
    /// <param name="Span">Source span.</param>
    public void Deconstruct(
        out WorkflowReferenceRoot Root,
        out string NodeId,
        out ImmutableArray<WorkflowPathSegment> Segments,
        out WorkflowValueSpan Span)
    {
        // Span is set in the base record, but it is deconstructed here last, after the node's own
        // fields. Every expression record uses that order, so positional patterns always take the
        // span in the final slot.
        Root = this.Root;
        NodeId = this.NodeId;
        Segments = this.Segments;
        Span = this.Span;
    }
}

/// <summary>List literal expression.</summary>
public sealed record WorkflowListExpression : WorkflowExpression
{
    /// <summary>Initializes a list expression.</summary>
    /// <param name="Items">Items in authored order.</param>
    /// <param name="Span">Source span.</param>
    public WorkflowListExpression(ImmutableArray<WorkflowExpression> Items, WorkflowValueSpan Span) : base(Span) => this.Items = Items;

    /// <summary>Items in authored order.</summary>
    public ImmutableArray<WorkflowExpression> Items { get; init; }

    /// <summary>Deconstructs the list expression.</summary>
    /// <param name="Items">Items in authored order.</param>
    /// <param name="Span">Source span.</param>
    public void Deconstruct(out ImmutableArray<WorkflowExpression> Items, out WorkflowValueSpan Span)
    {
        // This order has to match the constructor's (Items, Span). A positional pattern such as
        // WorkflowListExpression(var items, _) depends on it.
        Items = this.Items;
        Span = this.Span;
    }
}

/// <summary>Logical negation expression.</summary>
public sealed record WorkflowNotExpression : WorkflowExpression
{
    /// <summary>Initializes a negation expression.</summary>
    /// <param name="Operand">Negated operand.</param>
    /// <param name="Span">Source span.</param>
    public WorkflowNotExpression(WorkflowExpression Operand, WorkflowValueSpan Span) : base(Span) => this.Operand = Operand;

    /// <summary>Negated operand.</summary>
    public WorkflowExpression Operand { get; init; }

    /// <summary>Deconstructs the negation expression.</summary>
    /// <param name="Operand">Negated operand.</param>
    /// <param name="Span">Source span.</param>
    public void Deconstruct(out WorkflowExpression Operand, out WorkflowValueSpan Span)
    {
        // This keeps the same parameter order as the constructor. Swapping it would silently
        // rebind positional patterns in visitors that unwrap negations.
        Operand = this.Operand;
        Span = this.Span;
    }
}

/// <summary>Binary expression.</summary>
public sealed record WorkflowBinaryExpression : WorkflowExpression
{
    /// <summary>Initializes a binary expression.</summary>
    /// <param name="Operator">Binary operator.</param>
    /// <param name="Left">Left operand.</param>
    /// <param name="Right">Right operand.</param>
    /// <param name="Span">Source span.</param>
    public WorkflowBinaryExpression(
        WorkflowBinaryOperator Operator,
        WorkflowExpression Left,
        WorkflowExpression Right,
        WorkflowValueSpan Span) : base(Span)
    {
        // Operator is assigned separately from Left and Right. A default record with only the
        // operands set would leave Operator at Coalesce, which is the enum's zero value.
        this.Operator = Operator;
        this.Left = Left;
        this.Right = Right;
    }

    /// <summary>Binary operator.</summary>
    public WorkflowBinaryOperator Operator { get; init; }

    /// <summary>Left operand.</summary>
    public WorkflowExpression Left { get; init; }

    /// <summary>Right operand.</summary>
    public WorkflowExpression Right { get; init; }

    /// <summary>Deconstructs the binary expression.</summary>
    /// <param name="Operator">Binary operator.</param>
    /// <param name="Left">Left operand.</param>
    /// <param name="Right">Right operand.</param>
    /// <param name="Span">Source span.</param>
    public void Deconstruct(
        out WorkflowBinaryOperator Operator,
        out WorkflowExpression Left,
        out WorkflowExpression Right,
        out WorkflowValueSpan Span)
    {
        // The order is operator, left, right, span. That matches the constructor, so patterns like
        // WorkflowBinaryExpression(WorkflowBinaryOperator.And, var l, var r, _) bind each value to
        // the right slot.
        Operator = this.Operator;
        Left = this.Left;
        Right = this.Right;
        Span = this.Span;
    }
}
