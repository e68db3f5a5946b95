namespace Zensavex.Application.Dto;

/// <summary>
/// What the checkout flow needs to fetch and switch to a PR's head. Lives in
/// Application/Dto so the Csx.* wrappers can construct one from plain
/// arguments without taking a dependency on Zensavex.Integrations/<c>PrCheckoutPlan</c>.
/// </summary>
public sealed record PrCheckoutIntent(
    string RemoteName,
    string SourceRef,
    string PreferredBranch,
    string TargetBranch,
    string ExternalId);
