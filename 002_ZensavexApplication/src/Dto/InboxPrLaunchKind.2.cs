/*
 * Kinds of inbox pull request launch, numbered explicitly zero to four.
 */
namespace Zensavex.Application.Dto;

public enum InboxPrLaunchKind
{
    ReviewRequested = 0,
    Activity = 1,
    CiFailure = 2,
    Reply = 3,
    PostMergeCiFailure = 4
}
