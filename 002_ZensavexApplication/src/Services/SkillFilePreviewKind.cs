/*
 * Lists the kinds a skill file preview can hold; no member sets a value, so each takes its
 * position from zero.
 */
namespace Zensavex.Application.Services;

/// <summary>What a skill file preview holds.</summary>
public enum SkillFilePreviewKind
{
    Text,
    Markdown,
    SkillMarkdown,
    Binary,
    TooLarge,
    Link,
    LinkedFolder,
    LinkedOutside,
    Missing,
    NotFound,
    CloudOnly,
    Offline,
    Refused,
    Unavailable,
    Failed
}
