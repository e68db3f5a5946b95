namespace Zensavex.Application.Services;

// Resolves the ordered list of (HostingProvider, Token) candidates for a
// repository's remote. Replaces the single-IAccountSelector.SelectForRepositoryAsync
// return path for multi-account fallback: the caller walks the list, attempting
// each token against the same ProviderRouter method, classifies auth-class
// failures (401/403/missing-scope), and tries the next candidate. Non-auth
// failures surface immediately. See DESIGN.md "Automatic Multi-Account Token
// Fallback" and PHASE_PLAN_MULTI_TOKEN_AUTH.md for the full design.
//
// Candidate ordering (load-bearing):
//   1. Host-exact DB rows for RepositoryRemote.Host, oldest-first by
//      CreatedAt — matches the pre-fallback selector's deterministic order.
//   2. DoesBelongToDomain matches not already in the host-exact set.
//   3. CLI-derived ambient candidates for GitHub/Gitlab remotes usually
//      append after unknown-host DB matches. A matching hosted Linear CLI
//      login/team candidate is prepended for Linear Atlas repositories so
//      `.linear.toml` is an authorization signal before saved PATs, while
//      GitHub/Gitlab CLI credentials mixed with Linear history remain
//      tie-breakers for saved provider accounts.
//   4. Any non-host Linear CLI candidates for Linear Atlas repositories.
public interface IProviderContextResolver
{
    // Resolve by raw account id (the picker uses this); accepts hosted OAuth
    // connection accounts as CLI-mode candidates.
    Task<ProviderContext> ResolveByAccountIdAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);

    // Resolve for a credential-backed account (PAT or OAuth).
    Task<ProviderContext> ResolveForAccountAsync(Zensavex.Domain.Entities.IntegrationAccount account, CancellationToken cancellationToken = default);
}
