namespace Zensavex.Application.Services.Automation.Format;

/// <summary>How a mapping or sequence is written: one entry per line, or inline.</summary>
public enum YamlCollectionStyle
{
    Block,
    Flow,
}
