namespace Zensavex.Application.Services.Automation.Format;

/// <summary>How an exit of a node kind is written.</summary>
public enum WorkflowExitShape
{
    /// <summary>One target under the exit's key.</summary>
    Single,

    /// <summary>A list of targets (parallel branches).</summary>
    List,

    /// <summary>A list of cases, each with a discriminator value and a target.</summary>
    Cases,

    /// <summary>An exit named by its key, which a branch's <c>continue</c> may name.</summary>
    Key,

    /// <summary>A named output port of the node.</summary>
    Port,
}
