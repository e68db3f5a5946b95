namespace Zensavex.App.ViewModels;

/// <summary>
/// A prompt the user can start a first task from.
/// </summary>
/// <param name="Label">The chip's text, short enough to fit on one chip.</param>
/// <param name="Prompt">
/// The full task text. Empty for <see cref="NoProject"/>'s first row, which means the
/// new-task field stays empty and the user types their own prompt.
/// </param>
public sealed record StarterTask(string Label, string Prompt)
{
    /// <summary>
    /// The first row of <see cref="FirstWorkspace"/>, for code that needs a non-empty default prompt.
    /// </summary>
    public static StarterTask Default => FirstWorkspace[0];

    /// <summary>
    /// A copy of <paramref name="starter"/> with its prompt retargeted at a folder
    /// rather than a repository.
    /// </summary>
    public static StarterTask ForFolder(StarterTask starter)
    {
        // A null starter throws here rather than failing later inside the with-expression.
        ArgumentNullException.ThrowIfNull(starter);

        // The wording must match the starter prompts exactly; changing it there without changing
        // it here leaves folder prompts still mentioning a repository.
        const string repositoryReference = "in this repository";
        const string folderReference = "in this folder";
        // Only the exact, case-sensitive phrase is replaced, so a prompt that names the repository
        // in other words keeps it. Prompts without the phrase, including the empty fill-in prompt,
        // come back unchanged in a new copy.
        return starter with { Prompt = starter.Prompt.Replace(repositoryReference, folderReference, StringComparison.Ordinal) };
    }

    /// <summary>
    /// Whether <paramref name="prompt"/> is one of the <see cref="FirstWorkspace"/>
    /// starters, either as written or in its folder form.
    /// </summary>
    public static bool IsCodebaseStarter(string prompt)
    {
        // An empty prompt never matches, so the fill-in starter and an empty new-task field are
        // not taken for codebase starters. Both the repository wording and the folder wording of
        // each row are compared, since either may have been offered.
        return !string.IsNullOrEmpty(prompt)
            && FirstWorkspace.Any(s => string.Equals(s.Prompt, prompt, StringComparison.Ordinal)
                || string.Equals(StarterTask.ForFolder(s).Prompt, prompt, StringComparison.Ordinal));
    }

    /// <summary>True for the starter whose input is left empty for the user to fill in.</summary>
    public bool IsFillIn => Prompt.Length == 0;

    /// <summary>
    /// What a brand-new workspace offers: one starter per row, top to bottom.
    /// </summary>
    public static IReadOnlyList<StarterTask> FirstWorkspace { get; } =
    [
        new("Explain this codebase",
            "Explain this codebase: what it does, its main entry points and key modules, "
            + "and what I should read first. Don't change any files."),
        new("Fix one small bug",
            "Find one small, low-risk bug or TODO in this codebase and fix it. "
            + "Keep the change minimal and explain it in your final message."),
        new("Write agent instructions",
            "Create or update the instructions file for coding agents in this repository "
            + "(CLAUDE.md for Claude Code, AGENTS.md for others): how to build, run and test it, "
            + "the project layout and conventions. Keep it short."),
    ];

    /// <summary>
    /// What is offered before any project exists: a blank field for a question of the
    /// user's own, or a prompt to draft a small script.
    /// </summary>
    public static IReadOnlyList<StarterTask> NoProject { get; } =
    [
        new("Ask a question", ""),
        new("Draft a script",
            "Draft a small script for me in this folder. "
            + "First ask me what it should do and which language to use."),
    ];
}
