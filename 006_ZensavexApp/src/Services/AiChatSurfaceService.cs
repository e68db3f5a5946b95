
/*
 * Defines enums that classify AI model entries by tier and options by tone.
 */
namespace Zensavex.App.Services;

public enum AiModelTier
{
    Headline,
    SectionHeader,
    More,
    Alias,
    Action,
}

public enum AiOptionTone
{
    Neutral,
    Safe,
    Danger,
}
