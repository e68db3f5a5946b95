using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>One project as the digest summarizes it: activity counts, last activity, its
/// most-used commands and its issue key prefixes.</summary>
public sealed record HistoryDigestProject(
    string Key,
    string Name,
    string Group,
    string Scope,
    int Prompts,
    int Sessions,
    string LastActive,
    ImmutableArray<HistoryDigestCount> Commands,
    ImmutableArray<HistoryDigestIssuePrefix> IssuePrefixes);

/// <summary>A named item with its occurrence count.</summary>
public sealed record HistoryDigestCount(string Name, int Count);

/// <summary>One of a project's issue key prefixes with how often it was mentioned.</summary>
public sealed record HistoryDigestIssuePrefix(
    string Prefix,
    int Keys,
    int Mentions,
    int Sessions,
    string Strength,
    string Sample);

/// <summary>A host seen in the history with its occurrence count.</summary>
public sealed record HistoryDigestHost(string Host, int Count);
