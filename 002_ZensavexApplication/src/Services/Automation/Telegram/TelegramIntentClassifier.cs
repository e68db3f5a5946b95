namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// The language fallback for the group listener: it resolves what a person means when no matcher
/// does — "это можно взять?", "deadline passed: what now?", "ну давай" without a ticket key.
/// "No intent" is a normal answer; the listener then asks one clarification or does nothing.
/// </summary>
public interface ITelegramIntentClassifier
{
    /// <summary>Whether an engine satisfying the intent tier is configured.</summary>
    bool IsAvailable { get; }

    /// <summary>Classifies the conversation; null when unclassifiable, disabled, or failed.</summary>
    Task<TelegramIntent?> ClassifyAsync(TelegramIntentRequest request, CancellationToken ct);
}

/// <summary>What a classifier sees — one bounded pass, never the whole chat history.</summary>
/// <param name="Messages">Recent messages, oldest first, the last one being the current utterance.</param>
/// <param name="ActiveTickets">Issues in work, so a described task can resolve to a real key.</param>
/// <param name="Language">The group's response language (en/ru).</param>
public sealed record TelegramIntentRequest(
    IReadOnlyList<string> Messages,
    IReadOnlyList<TelegramIntentTicket> ActiveTickets,
    string Language);

/// <summary>One active ticket the classifier may refer to.</summary>
public sealed record TelegramIntentTicket(string Key, string Title, string Status);

/// <summary>What the person means in a group conversation.</summary>
/// <remarks>
/// A classified intent is only ever a proposal: the listener still replies in the group, pins
/// messages and deep-links the user, exactly as if they had typed the command. A misclassified
/// status request is therefore indistinguishable from one typed by hand; a misclassified command
/// would be worse, which is why matchers are tried first.
/// </remarks>
/// <param name="Kind">One of <see cref="TelegramIntentKinds"/>.</param>
/// <param name="TicketKey">The workflow ticket key, when the intent names one.</param>
/// <param name="Workflow">The workflow name, when the person named one.</param>
/// <param name="Instruction">The verbatim instruction text of an instruct intent.</param>
/// <param name="Clarify">A clarification question to ask instead of acting, when the intent is unclear.</param>
public sealed record TelegramIntent(
    string Kind,
    string? TicketKey,
    string? Workflow,
    string? Instruction,
    string? Clarify);

/// <summary>
/// Wire values shared with the model schema enum; renaming one breaks parsing of model answers.
/// </summary>
public static class TelegramIntentKinds
{
    /// <summary>
    /// Case matters: IsKnown compares ordinally, so "StartTicket" from the model becomes None.
    /// </summary>
    public const string StartTicket = "startTicket";
    public const string Status = "status";
    public const string Instruct = "instruct";
    public const string None = "none";

    /// <summary>A kind the action dispatcher knows how to perform.</summary>
    public static bool IsKnown(string? kind) => kind is StartTicket or Status or Instruct or None;
}
