/*
 * Pull request list filter numbered from one, so a zero value names no member.
 */
namespace Zensavex.Domain.Dto;

public enum PrFilter
{
    Mine = 1,
    Reviewing = 2,
    All = 3
}
