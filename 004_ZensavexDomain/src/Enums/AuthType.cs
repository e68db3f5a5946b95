/*
 * Ways an account authenticates, numbered from one, so a zero value names no member.
 */
namespace Zensavex.Domain.Enums;

public enum AuthType
{
    Pat = 1,
    DeviceCode = 2,
    BasicAuth = 3,
    Linked = 4
}
