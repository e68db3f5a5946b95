namespace Zensavex.Application.Services.Automation.Format;

/// <summary>What a key of a node mapping is to its node kind.</summary>
public enum WorkflowNodeKeyRole
{
    /// <summary>A key the node kind does not declare (user data).</summary>
    Unknown,

    /// <summary>A header key every node shares (id, type, name...).</summary>
    Header,

    /// <summary>A declared field of the node kind.</summary>
    Field,

    /// <summary>A policy key (retry, timeout, idleTimeout, onFailure).</summary>
    Policy,

    /// <summary>An exit of the node kind.</summary>
    Exit,

    /// <summary>An exit key of another node kind.</summary>
    ForeignExit,

    /// <summary>The key that selects the exits (an exit selector).</summary>
    Selector,
}
