/*
 * Defines two status enums: how reading a config file ended, and which kind of error TOML parsing
 * found.
 */
using System.Reflection;
using System.Text.Json;

namespace Zensavex.App.Services.AgentConfig;

internal enum ConfigReadStatus
{
    /// <summary>
    /// Missing comes first, so a default ConfigReadStatus value is Missing.
    /// </summary>
    Missing, Ok, TooLarge, AccessDenied, Unreadable, Forbidden
}
internal enum TomlErrorKind
{
    InputTooLarge, NestingTooDeep, UnexpectedCharacter,
    InvalidKey, ExpectedEquals, MissingValue, InvalidValue, InvalidNumber, InvalidDateTime,
    UnterminatedString, InvalidEscape, ControlCharacter, UnterminatedArray, UnterminatedInlineTable,
    UnterminatedHeader, GarbageAfterValue, GarbageAfterHeader,
    DuplicateKey, DuplicateTable, InlineTableExtended, KeyConflict,
    Internal
}
