namespace Zensavex.App.Services;

/// <summary>
/// What the user is about to lose if they leave the setup wizard now.
/// </summary>
public record SetupDraftLoss(string DraftTitle, int Answers, bool HasOpenQuestion);
