using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>A rendered template: the program-data value, or an error text.</summary>
public sealed record RunRender(RunValue Value, string? Error)
{
    /// <summary>
    /// Validity is decided by the error alone, so an invalid render always carries the null value.
    /// </summary>
    public bool IsValid => Error is null;

    public static RunRender Of(RunValue value) => new(value, null);

    public static RunRender Invalid(string error) => new(RunValue.Null, error);
}
