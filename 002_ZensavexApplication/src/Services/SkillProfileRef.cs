namespace Zensavex.Application.Services;

/// <summary>
/// A populated Claude profile on the machine. <c>Label</c> is display-only (the expertise
/// browser's profile picker); <c>ConfigDirectory</c> is the resolved <c>%USERPROFILE%\...</c> root
/// whose <c>.claude</c> skills the scan descends into.
/// </summary>
public sealed record SkillProfileRef(string Label, string ConfigDirectory);
