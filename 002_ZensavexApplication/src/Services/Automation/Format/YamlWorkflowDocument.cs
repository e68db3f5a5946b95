/*
 * Declares shared constants and enums for YAML workflow handling, with no behaviour: string
 * diagnostic codes, a severity, and enums for a field's kind and a scalar's origin, context and
 * style.
 */
namespace Zensavex.Application.Services.Automation.Format;

// A YAML mapping key held as written: the plain text, the double-quoted content already unescaped,
// or the single-quoted content already unquoted.
public enum YamlFieldKind
{
    Verbatim,
    String,
}

/// <summary>
/// Each code is a const string with the yaml. prefix, so its value is copied into referencing
/// assemblies at compile time and changing one needs those callers rebuilt.
/// </summary>
public static class YamlDiagnosticCodes
{
    public const string Syntax = "yaml.syntax";
    public const string TooLarge = "yaml.too-large";
    public const string RootNotMapping = "yaml.root-not-mapping";
    public const string DuplicateKey = "yaml.duplicate-key";
    public const string NonScalarKey = "yaml.non-scalar-key";
    public const string Anchor = "yaml.anchor";
    public const string Alias = "yaml.alias";
    public const string Tag = "yaml.tag";
    public const string MergeKey = "yaml.merge-key";
    public const string Directive = "yaml.directive";
    public const string MultipleDocuments = "yaml.multiple-documents";
    public const string TabIndentation = "yaml.tab-indentation";
    public const string LineSeparator = "yaml.line-separator";
}

/// <summary>
/// Error is the first member, so default(YamlDiagnosticSeverity) is Error.
/// </summary>
public enum YamlDiagnosticSeverity
{
    Error,
    Warning,
}

public enum YamlScalarOrigin
{
    Source,
    String,
    Token,
}

public enum YamlScalarContext
{
    Block,
    Flow,
}

public enum YamlScalarStyle
{
    Plain,
    SingleQuoted,
    DoubleQuoted,
    Literal,
    Folded,
}
