using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>A finite number. The non-finite numbers have no representation.</summary>
public sealed record RunNumber : RunValue
{
    /// <summary>A number, rejecting a non-finite value and normalising negative zero to zero (GTUI.20 §8.2).</summary>
    public RunNumber(double value)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "A run value holds finite numbers only.");
        }

        // Since -0.0 == 0.0, this replaces negative zero with positive zero, so equality, hashing
        // and rendering never see -0.
        Value = value == 0d ? 0d : value;
    }

    /// <summary>The wrapped number.</summary>
    public double Value { get; }

    /// <inheritdoc />
    public override RunValueKind Kind => RunValueKind.Number;

    /// <summary>The exact integer value, or <see langword="null"/> when the number is fractional or too large to be exact.</summary>
    public long? AsInteger()
    {
        // The magnitude bound of 2^53 keeps the cast exact. For example, 3.0 gives 3, while 3.5
        // and 1e20 give null.
        return Value == Math.Floor(Value) && Math.Abs(Value) <= MaxExactInteger ? (long)Value : null;
    }

    /// <summary>The exact decimal text — the one pair the word renderer and expressions read alike (GTUI.20 §8.2).</summary>
    public string ToText()
    {
        // The "R" format with the invariant culture gives text that parses back to the same
        // double. For example, 0.1 renders as "0.1" and never with a comma.
        return Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }
}
