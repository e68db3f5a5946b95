/*
 * Carries the fields needed to open a pull request, optionally as a draft.
 */
namespace Zensavex.Domain.Dto;

public record CreatePrRequest(
    string Title, string Body, string SourceBranch, string TargetBranch, bool Draft);
