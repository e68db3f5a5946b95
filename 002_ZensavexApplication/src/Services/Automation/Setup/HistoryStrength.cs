namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// How well a pattern in the history is supported, in the words the digest gives the model:
/// "strong" when it recurs over several sessions on several days, "weak" when it was seen in one
/// session or on one day only, "moderate" in between.
/// </summary>
public static class HistoryStrength
{
    public const string Strong = "strong";
    public const string Moderate = "moderate";
    public const string Weak = "weak";

    public static string Of(int sessions, int days) =>
        sessions >= 3 && days >= 3 ? Strong
        : sessions <= 1 || days <= 1 ? Weak
        : Moderate;
}
