using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The issuetype names Jira answers in a Russian-localized site, translated to their
/// English names, and the status names counted as terminal.
/// </summary>
public partial class JiraProvider
{
    /// <summary>
    /// The keys are compared without regard to case and are matched after trimming; names not
    /// listed pass through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> IssueTypeTranslations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["задача"] = "Task",
        ["ошибка"] = "Bug",
        ["баг"] = "Bug",
        ["история"] = "Story",
        ["эпик"] = "Epic",
        ["подзадача"] = "Sub-task",
        ["улучшение"] = "Improvement",
        ["новая функция"] = "New Feature",
        ["инцидент"] = "Incident",
    };

    // The terminal status names, English and Russian, compared case-insensitively.
    private static readonly HashSet<string> CompletedStatusNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "done",
        "closed",
        "resolved",
        "fixed",
        "complete",
        "completed",
        "cancelled",
        "canceled",
        "rejected",
        "won't do",
        "wont do",
        "won't fix",
        "wontfix",
        "duplicate",
        "declined",
        "obsolete",
        "закрыт",
        "закрыто",
        "закрыта",
        "выполнено",
        "выполнен",
        "выполнена",
        "готово",
        "решено",
        "решён",
        "решен",
        "отклонено",
        "отклонён",
        "отклонен",
        "отменено",
        "отменён",
        "отменен",
        "дубликат",
    };
    /// <summary>
    /// The two deployments of Jira, Cloud on the <c>/rest/api/3</c> path,
    /// Server and Data Center on the <c>/rest/api/2</c> path.
    /// </summary>
    private enum JiraDeployment
    {
        /// <summary>
        /// Cloud uses /rest/api/3 with Basic authorization; Server covers Data Center as well and
        /// uses /rest/api/2 with Bearer.
        /// </summary>
        Cloud,
        Server,
    }
}
