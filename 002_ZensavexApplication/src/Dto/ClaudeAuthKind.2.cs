/*
 * Claude auth kinds; the only member, CliLogin, is zero.
 */
namespace Zensavex.Application.Dto;

public enum ClaudeAuthKind
{
    CliLogin = 0
}
