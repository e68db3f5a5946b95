namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// What a workflow field's requirement says when it fails: its
/// <see cref="Code"/>, its <see cref="Message"/> and a <see cref="Hint"/>.
///
/// <para>
/// <b>Messages are templated.</b> The message may carry a <c>{name}</c>
/// token, which <see cref="MessageFor"/> replaces with the node name.
/// </para>
/// </summary>
public sealed record WorkflowRequirement(string Code, string Message, string Hint)
{
    /// <summary>
    /// Substitutes the <c>{name}</c> token with <paramref name="nodeName"/>.
    /// </summary>
    public string MessageFor(string nodeName)
    {
        // A null name is rejected here rather than letting Replace treat it as an empty
        // replacement and silently drop the token.
        ArgumentNullException.ThrowIfNull(nodeName);
        // Ordinal match, so only the exact lowercase token is replaced; every occurrence is
        // substituted.
        return Message.Replace("{name}", nodeName, StringComparison.Ordinal);
    }
}
