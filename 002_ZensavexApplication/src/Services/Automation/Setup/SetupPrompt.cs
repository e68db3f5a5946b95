using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// What the model reads each pass: the instruction spec, the catalog of what
/// Zensavex can do, the captured state, and the conversation.
/// </summary>
internal static class SetupPrompt {
    /// <summary>Enough dialog to resume, bounded so a long thread cannot blow the context.</summary>
    public const int ConversationTurns = 12;

    /// <summary>Characters of that dialog, counted after the cut above.</summary>
    public const int ConversationChars = 24000;

    private const string ResourceName = "Zensavex.Automation.Setup.instructions.md";

    /// <summary>
    /// Read once on first use; a missing resource throws there and on every later access.
    /// </summary>
    private static readonly Lazy<string> Embedded = new(ReadEmbedded);
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The spec exactly as embedded — the "clean Zensavex" baseline.</summary>
    public static string BaseInstructions => Embedded.Value;

    /// <summary>The spec plus the workflow format brief for this server's own capabilities.</summary>
    public static string Instructions(IRunCapabilityCatalog catalog)
        => BaseInstructions.TrimEnd() + "\n\n" + WorkflowFormatBrief.Generate(catalog);

    /// <summary>One user-side message: state, digest, dialog, excerpt, repair, and the user's words.</summary>
    public static string Build(SetupPromptInput input) {
        ArgumentNullException.ThrowIfNull(input);

        // Only successful status checks go in — they carry the project's real
        // vocabulary, which is what lets the model shape a workflow for it.
        var state = new {
            phase = input.Phase,
            language = input.Language,
            mode = input.Mode,
            connections = input.Connections.Select(c => new { kind = c.Kind, connected = c.Connected, name = c.Name, host = c.Host }),
            repositories = input.Repositories.Select(r => new { name = r.Name, group = r.Group, provider = r.Provider }),
            templates = WorkflowBuiltInTemplates.All.Select(t => new { id = t.Id, name = t.Name }),
            skills = input.Skills,
            verified = input.Verified.Where(v => v.Ok).Select(v => new {
                project = v.ProjectKey,
                statuses = v.Statuses,
                drafted = v.KnownNames.Except(v.Statuses, StringComparer.OrdinalIgnoreCase),
                stateField = v.SampleKey,
                values = v.SampleStatus,
                transitions = v.Transitions,
            }),
        };

        var builder = new StringBuilder();
        // The state section is always first and always present, even when every list is empty.
        builder.Append("<state>\n").Append(JsonSerializer.Serialize(state, Json)).Append("\n</state>\n");

        // Optional sections are omitted entirely when blank rather than sent as empty tags.
        if (!string.IsNullOrWhiteSpace(input.Digest)) {
            builder.Append("<digest>\n").Append(input.Digest).Append("\n</digest>\n");
        }

        string dialog = Conversation(input.Conversation);
        if (dialog.Length > 0) builder.Append("<conversation>\n").Append(dialog).Append("</conversation>\n");

        if (!string.IsNullOrWhiteSpace(input.CurrentYaml)) {
            builder.Append("<current_workflow>\n").Append(input.CurrentYaml.TrimEnd()).Append("\n</current_workflow>\n");
        }

        if (!string.IsNullOrWhiteSpace(input.Repair)) {
            builder.Append("<repair>\n").Append(input.Repair.TrimEnd()).Append("\n</repair>\n");
        }

        // An empty or blank user message is replaced by a mode-specific opener, so this section is
        // always present and last.
        builder.Append("<user_message>\n")
            .Append(string.IsNullOrWhiteSpace(input.UserMessage) ? FirstTurn(input.Mode) : input.UserMessage.Trim())
            .Append("\n</user_message>\n");

        return builder.ToString();
    }

    private static string Conversation(IReadOnlyList<SetupMessage> messages) {
        var parts = new List<string>();
        int size = 0;

        // Walks newest-first so the cut keeps the latest turns; at most ConversationTurns messages
        // are looked at, whatever their size.
        foreach (SetupMessage message in messages.Reverse().Take(ConversationTurns)) {
            string text = message.Kind switch {
                SetupMessageKind.User => "user",
                SetupMessageKind.Assistant => "assistant",
                _ => "zensavex",
            };
            // Each piece already ends in a newline, so the closing tag can follow directly.
            string piece = $"[{text}] {message.Text.Trim()}\n";
            // Stops at the first piece that would overflow, so the kept dialog stays contiguous; a
            // single newest message over the budget leaves the dialog empty and the section is
            // skipped.
            if (size + piece.Length > ConversationChars) break;

            size += piece.Length;
            parts.Add(piece);
        }

        // Turns were gathered newest-first; reversing restores reading order for the model.
        parts.Reverse();
        return string.Concat(parts);
    }

    /// <summary>
    /// An unknown mode falls back to a plain prompt to continue.
    /// </summary>
    private static string FirstTurn(string mode) => mode switch {
        "history" => "Изучи дайджест и предложи один workflow, который автоматизирует то, что я повторяю чаще всего. Если контекста мало — задай один короткий вопрос.",
        "manual" => "Я опишу процесс словами.",
        _ => "Продолжай.",
    };

    private static string ReadEmbedded() {
        using Stream stream = typeof(SetupPrompt).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The setup instructions are missing from the assembly.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Line endings are normalized so the spec reads the same whichever platform packed the
        // resource.
        return reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
    }
}
