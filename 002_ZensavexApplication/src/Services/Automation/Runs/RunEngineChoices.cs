namespace Zensavex.Application.Services.Automation.Runs;

// The FROZEN panel EnumChoices for open-human-question's choice row: the engine's atom tokens the
// panel chooses from for a question with no preset. The target's presets fill `choices` instead,
// so the two sets never meet the one-vocabulary rule.
public static class RunEngineChoices
{
    /// <summary>
    /// Values are shown and matched as written; the set is frozen, so add none here.
    /// </summary>
    public const string Continue = "Continue";
    public const string Stop = "Stop";
    public const string Retry = "Retry";
    public const string Skip = "Skip";
    public const string Start = "Start";
    public const string Confirm = "Confirm";
    // The permission grants, in the product's words rather than the removed trigger verb's.
    public const string AllowOnce = "Allow once";
    public const string AllowAlways = "Always allow here";
    public const string Deny = "Deny";
}
