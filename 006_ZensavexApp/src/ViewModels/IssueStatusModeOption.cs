/*
 * Pairs a prompt mode with the label that ToString shows.
 */
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

public sealed record IssueStatusModeOption(IssueStatusPromptMode Mode, string Label)
{
    public override string ToString() => Label;
}
