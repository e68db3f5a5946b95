namespace Zensavex.Application.Services.Automation.Format;

/// <summary>The closed set of shapes a declared field of a workflow node can hold.</summary>
public enum WorkflowFieldKind
{
    /// <summary>Free text.</summary>
    Text,
    /// <summary>A whole-value expression.</summary>
    Expression,
    /// <summary>Text with <c>{{ … }}</c> holes.</summary>
    Template,
    /// <summary>A scalar that is either a literal or exactly one reference.</summary>
    DynamicScalar,
    /// <summary>One of <see cref="WorkflowFieldSpec.Values"/>.</summary>
    Enum,
    Boolean,
    Integer,
    Duration,
    /// <summary>The id of another node.</summary>
    NodeReference,
    /// <summary>A plain value written as it is read (a discriminator).</summary>
    Literal,
    /// <summary>A string checked by length.</summary>
    String,
    /// <summary>A non-negative count.</summary>
    Count,
    /// <summary>One value of <see cref="WorkflowFieldSpec.Values"/>, offered as a choice.</summary>
    SingleChoice,
    /// <summary>Several values of <see cref="WorkflowFieldSpec.Values"/>.</summary>
    MultiChoice,
    StringList,
    EnumList,
    NodeReferenceList,
    /// <summary>A mapping of names to templates.</summary>
    TemplateMap,
    /// <summary>A mapping of names to value types.</summary>
    TypeMap,
    /// <summary>A mapping of option names to lists of text.</summary>
    OptionsMap,
    /// <summary>One nested record.</summary>
    Record,
    /// <summary>A list of records.</summary>
    RecordList,
    /// <summary>A record written once or as a list.</summary>
    Records,
    /// <summary>The mapping of node ids to nodes.</summary>
    NodeMap,
    /// <summary>The mapping of loop ids to loops.</summary>
    LoopMap,
    /// <summary>The mapping of node ids to canvas points.</summary>
    PointMap,
}
