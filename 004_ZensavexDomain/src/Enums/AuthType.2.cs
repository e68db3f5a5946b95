/*
 * Authentication methods numbered from one; an unset zero value names no member.
 */
namespace Zensavex.Domain.Enums;

public enum AuthType
{
    Pat = 1,
    DeviceCode = 2,
    BasicAuth = 3,
}
