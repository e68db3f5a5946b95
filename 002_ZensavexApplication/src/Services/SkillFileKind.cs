namespace Zensavex.Application.Services;

/// <summary>The kind of an entry in a skill folder.</summary>
public enum SkillFileKind
{
    File,
    Directory,
    Link,
    FileLink,
    DirectoryLink,
    LinkToDirectory,
    BrokenLink,
    LinkBroken
}
