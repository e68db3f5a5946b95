/*
 * Immutable records hold a card's heading and optional note, plus optional before and after fact
 * sets whose Has flags report which optional values are present.
 */
using Avalonia.Media;


using CommunityToolkit.Mvvm.ComponentModel;

using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

public sealed record LooseFileSideFacts(
    string Label,
    string TypeText,
    string? SizeText,
    string? Sha256,
    string? LinkTarget)
{
    /// <summary>
    /// Hashes longer than 12 characters are cut to their first 12, so a 64-character digest shows
    /// 12; shorter or null values pass through unchanged.
    /// </summary>
    public string? ShortSha256 => Sha256 is { Length: > 12 } value ? value[..12] : Sha256;

    public bool HasSize => SizeText is not null;

    public bool HasSha256 => Sha256 is not null;

    public bool HasLinkTarget => LinkTarget is not null;
}

public sealed record LooseFileCard(
    string Heading,
    string? Note,
    LooseFileSideFacts? Before,
    LooseFileSideFacts? After);
