using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A settings group for one provider account: the account's status prompt
/// rows and, where present, its own inbox type filter.
/// </summary>
public sealed record TaskAutomationAccountGroup(
    Guid AccountId,
    string AccountLabel,
    ProviderKind Provider,
    IReadOnlyList<TaskAutomationSettingsRow> StatusRows,
    InboxTypeFilterRow? InboxFilter)
{
    /// <summary>
    /// Lets the view bind visibility, since an account may have status rows but no inbox filter.
    /// </summary>
    public bool HasInboxFilter => InboxFilter is not null;
}
