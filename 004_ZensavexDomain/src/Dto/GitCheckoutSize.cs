namespace Zensavex.Domain.Dto;

/// <summary>
/// Size estimate for a folder tree that may be registered as a local git checkout.
/// File and byte totals cover the working tree.
/// </summary>
public sealed record GitCheckoutSize(
    int FileCount,
    long TotalBytes,
    int UnsizedFileCount = 0);
