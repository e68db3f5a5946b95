/*
 * Kinds of run link: ticket, pull request or Telegram topic.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum WorkflowRunLinkKind
{
    Ticket = 0,
    PullRequest = 1,
    TelegramTopic = 2
}
