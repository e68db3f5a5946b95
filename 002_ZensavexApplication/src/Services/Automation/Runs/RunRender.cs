using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
///     One render: the typed value a hole or a template produced, or the reason it could not be made.
/// </summary>
/// <remarks>The failure is returned as a value rather than thrown.</remarks>
public sealed record RunRender(RunValue Value, string? Error)
{
    /// <summary>
    /// A successful render has no error, and IsValid tests exactly that.
    /// </summary>
    public static RunRender Of(RunValue value)
    {
        return new RunRender(value, null);
    }

    /// <summary>
    /// A failure still carries RunValue.Null, so read Value only after checking IsValid.
    /// </summary>
    public static RunRender Invalid(string error)
    {
        return new RunRender(RunValue.Null, error);
    }

    /// <summary>Whether a value was produced.</summary>
    public bool IsValid => Error is null;
}
