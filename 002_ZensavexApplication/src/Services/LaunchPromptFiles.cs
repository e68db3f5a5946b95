namespace Zensavex.Application.Services;

/// <summary>The prompt files one launch wrote, keyed by variant, under one launch id.</summary>
public sealed record LaunchPromptFiles(string LaunchId, IReadOnlyDictionary<string, string> PathsByVariant);
