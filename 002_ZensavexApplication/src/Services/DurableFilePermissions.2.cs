/*
 * Enumerates two internal file permission levels, Private and Ordinary.
 */
namespace Zensavex.Application.Services;

internal enum DurableFilePermissions
{
    Private,
    Ordinary,
}
