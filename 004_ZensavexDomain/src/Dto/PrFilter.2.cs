/*
 * Pull request filter choices numbered from one, so a default zero matches no member.
 */
namespace Zensavex.Domain.Dto;

public enum PrFilter
{
    Mine = 1,
    Reviewing = 2,
    All = 3,
}
