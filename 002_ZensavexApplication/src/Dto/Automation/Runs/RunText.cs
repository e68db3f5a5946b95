namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>Text — any .NET string, including the empty one.</summary>
public sealed record RunText : RunValue
{
    /// <summary>Text over the given string — never <see langword="null"/>.</summary>
    public RunText(string value)
    {
        // Null is rejected here, so callers that want the JSON null must use RunValue.Of or Null.
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>The wrapped string.</summary>
    public string Value { get; }

    /// <inheritdoc />
    public override RunValueKind Kind => RunValueKind.Text;
}
