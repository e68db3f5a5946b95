namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>The JSON <c>null</c> — the singleton unset value.</summary>
public sealed record RunNull : RunValue
{
    /// <summary>The one unset value (GTUI.20 §8.1).</summary>
    internal static RunNull Instance { get; } = new();

    /// <summary>
    /// The constructor is private so that Instance stays the only null value.
    /// </summary>
    private RunNull()
    {
    }

    /// <inheritdoc />
    public override RunValueKind Kind => RunValueKind.Null;
}
