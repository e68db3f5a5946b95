using System.Globalization;
using System.Net;
using System.Net.Http;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Octokit;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// Sorts a thrown provider error into the <see cref="AccountSyncProblemKind"/> it represents, reading
/// each SDK's own exception type. Rate limits are checked first (GitHub's <see cref="RateLimitExceededException"/>,
/// <see cref="SecondaryRateLimitExceededException"/> and <see cref="AbuseException"/>, plus any 429 status),
/// then refusals (401 and 403).
/// </summary>
public sealed class ProviderFailureClassifier : IProviderFailureClassifier
{
    public ProviderFailure? Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Classify the error inside any single-inner `AggregateException` so a refused token stays a
        // refusal rather than going unclassified.
        var inner = Unwrap(exception);

        // Rate limits are tested first because Octokit's limit exceptions derive from
        // ForbiddenException, so the 403 arm in Refusal would otherwise report them as a
        // restricted account.
        return RateLimit(inner) ?? Refusal(inner);
    }

    // `Task.Wait` rethrows a faulted task as an `AggregateException` wrapping the real error, so strip
    // every single-inner layer before the type checks below. An `AggregateException` carrying several
    // inner exceptions is left as it is.
    private static Exception Unwrap(Exception exception)
    {
        var current = exception;

        // A nested chain of single-inner aggregates is peeled one layer per pass. An aggregate
        // with zero or several inners stops the loop and is classified as it stands.
        while (current is AggregateException aggregate && aggregate.InnerExceptions is { Count: 1 })
        {
            current = aggregate.InnerExceptions[0];
        }

        return current;
    }

    private static ProviderFailure? RateLimit(Exception ex)
    {
        // Read each SDK's own limit type first - a GitHub rate limit carries a wall-clock reset - and a 429
        // no SDK typed is read off the status below.
        TimeSpan? retryAfter;

        switch (ex)
        {
            // The application's own rate-limit type is matched before any SDK type, and its
            // RetryAfter is used unchanged.
            case ProviderRateLimitedException limited:
                retryAfter = limited.RetryAfter;
                break;
            case RateLimitExceededException primary:
                // This interval is worked out from the limit's reset time. It can come out zero or
                // negative once that reset has passed, which the check below handles.
                retryAfter = primary.GetRetryAfterTimeSpan();
                break;
            case SecondaryRateLimitExceededException:
                retryAfter = null;
                break;
            case AbuseException abuse:
                retryAfter = abuse.RetryAfterSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null;
                break;
            // A bare `ApiException` 429 may still carry a `Retry-After` header on its response.
            case ApiException api when api.StatusCode == HttpStatusCode.TooManyRequests:
                retryAfter = RetryAfterHeader(api.HttpResponse);
                break;
            // NGitLab does not expose the response on its exception, so no interval can be read.
            case NGitLab.GitLabException gitLab when gitLab.StatusCode == HttpStatusCode.TooManyRequests:
                retryAfter = null;
                break;
            // This arm sits above the plain HttpRequestException 429 case, so an Azure DevOps
            // limit keeps whatever wait it carries.
            case Exception when AzureDevOpsProvider.IsRateLimit(ex):
                retryAfter = AzureDevOpsProvider.ToRateLimited(ex).RetryAfter;
                break;
            // A 429 no SDK typed would otherwise go unclassified.
            case HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests }:
            case ProviderReadException { StatusCode: (int)HttpStatusCode.TooManyRequests }:
                retryAfter = null;
                break;
            default:
                return null;
        }

        // A wait of zero or less, from a passed reset or a header of "0", becomes null, meaning no
        // known wait rather than an immediate retry.
        if (retryAfter is { } wait && wait <= TimeSpan.Zero)
        {
            retryAfter = null;
        }

        return new ProviderFailure(AccountSyncProblemKind.RateLimited, retryAfter);
    }

    // The HTTP response's `Retry-After` header, read when the SDK exception type does not carry it (GitHub's
    // bare `ApiException` 429). Whole seconds only - an HTTP-date header is not parsed here.
    private static TimeSpan? RetryAfterHeader(IResponse? response)
    {
        var headers = response?.Headers;

        if (headers is null)
        {
            return null;
        }

        foreach (KeyValuePair<string, string> header in headers)
        {
            if (string.Equals(header.Key, "Retry-After", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(header.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
            {
                return TimeSpan.FromSeconds(seconds);
            }
        }

        return null;
    }

    private static ProviderFailure? Refusal(Exception ex) => ex switch
    {
        ProviderReadException read => FromStatus(read.StatusCode, read.Resource),
        AuthorizationException => new ProviderFailure(AccountSyncProblemKind.TokenRefused, null),
        ForbiddenException => new ProviderFailure(AccountSyncProblemKind.NoAccess, null),
        ApiException api => FromStatus((int)api.StatusCode, null),
        NGitLab.GitLabException gitLab => FromStatus((int)gitLab.StatusCode, null),
        VssUnauthorizedException => new ProviderFailure(AccountSyncProblemKind.TokenRefused, null),
        // The stored credential is missing or unreadable, which the user fixes by signing in again.
        LinkedCredentialUnavailableException unavailable when
            unavailable.Failure is LinkedCredentialFailure.SourceMissing or LinkedCredentialFailure.SignedOut
            => new ProviderFailure(AccountSyncProblemKind.TokenRefused, null),
        VssServiceResponseException vss => FromStatus((int)vss.HttpStatusCode, null),
        HttpRequestException { StatusCode: { } code } => FromStatus((int)code, null),
        _ => null,
    };

    /// <summary>
    /// A null status, or any code other than 401 or 403, leaves the error unclassified.
    /// </summary>
    private static ProviderFailure? FromStatus(int? status, string? resource) => status switch
    {
        401 => new ProviderFailure(AccountSyncProblemKind.TokenRefused, null),
        // A refused read carries the resource it was refused on.
        403 => new ProviderFailure(AccountSyncProblemKind.NoAccess, null, resource),
        _ => null,
    };
}
