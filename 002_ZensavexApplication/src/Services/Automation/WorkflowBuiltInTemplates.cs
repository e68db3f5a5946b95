using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.Application.Services.Automation
{
    /// <summary>Built-in templates, embedded in the assembly as YAML resources.</summary>
    public static class WorkflowBuiltInTemplates
    {
        public const string TaskImplementation = "task-implementation";
        public const string JiraFullCycle = "jira-full-cycle";
        public const string StandupDigest = "standup-digest";
        public const string InvestigateOnWebhook = "investigate-on-webhook";

        private const string ResourcePrefix = "Zensavex.Automation.Templates.";

        /// <summary>Entry points the gallery offers.</summary>
        public static ImmutableArray<WorkflowBuiltInTemplate> All { get; } = ImmutableArray.Create(
            new WorkflowBuiltInTemplate(TaskImplementation, "Task implementation", "Turn a task into tested changes in your repository.", "zensavex.manual"),
            new WorkflowBuiltInTemplate(StandupDigest, "Standup digest", "Summarize activity, plans and blockers for yourself or your team.", "schedule"));

        /// <summary>Complete workflows on a non-manual trigger, reachable from the starter gallery rather than the gallery's main row.</summary>
        public static ImmutableArray<WorkflowBuiltInTemplate> Starters { get; } = ImmutableArray.Create(
            new WorkflowBuiltInTemplate(InvestigateOnWebhook, "Investigate on webhook", "A Zensavex server webhook's alert: an agent checks it, opens a draft PR with a fix, and answers isReal and reason.", "zensavex.webhook"));

        /// <summary>
        /// Resolves a listed template id, and also the Jira full cycle id, which is not in All and
        /// so is absent from the gallery's main row. Starter ids are not found here.
        /// </summary>
        public static WorkflowBuiltInTemplate Find(string id)
        {
            // This builds a new instance on each call rather than sharing one held in a list.
            if (id == JiraFullCycle)
            {
                return new WorkflowBuiltInTemplate(JiraFullCycle, "Jira ticket full cycle", "From a ticket assigned to you to a merged PR accepted by QA.", "jira.issue.assigned");
            }

            // Ids match ordinally, so case matters. An unknown id yields null.
            return All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));
        }

        public static WorkflowBuiltInTemplate FindStarter(string id) => Starters.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));

        /// <summary>The YAML text of a built-in template, normalized to LF line endings.</summary>
        public static string Text(string id)
        {
            // The id is checked against the known templates before it becomes part of a resource
            // name. An unknown id throws rather than probing the assembly.
            if (Find(id) is null && FindStarter(id) is null)
            {
                throw new ArgumentException("That is not a built-in template.", nameof(id));
            }

            // For "standup-digest" the resource name is
            // "Zensavex.Automation.Templates.standup-digest.workflow.yaml".
            using var stream = typeof(WorkflowBuiltInTemplates).Assembly.GetManifestResourceStream(ResourcePrefix + id + ".workflow.yaml")
                ?? throw new InvalidOperationException("A built-in template is missing from the assembly.");
            // StreamReader still detects and skips a leading byte order mark, so it never reaches
            // the text.
            using var reader = new StreamReader(stream, new UTF8Encoding(false));
            var text = reader.ReadToEnd();

            // The embedded text may carry CRLF line endings; callers always get LF.
            return text.Replace("\r\n", "\n", StringComparison.Ordinal);
        }
    }
}
