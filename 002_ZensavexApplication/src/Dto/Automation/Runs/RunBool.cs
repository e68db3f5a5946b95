namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>A boolean value. One shared instance per constant — <see cref="True"/> and <see cref="False"/>.</summary>
public sealed record RunBool(bool Value) : RunValue
{
    /// <inheritdoc />
    public override RunValueKind Kind => RunValueKind.Bool;
}
