namespace Zensavex.Application.Services.Automation.Runs;

// The permission levels an ask node's harness can run under, in the workflow's own vocabulary.
// Each harness translates one into its own sandbox:
//   readOnly    — look but do not change: the tree, the network, GitHub.
//   development — change the code, not the host: the build and tests, linters and formatters, local
//                 git. No pushes, no network, no pull requests — full-access owns those.
//   fullAccess  — everything the tool can do, unsandboxed. Asking for it is still an explicit choice
//                 here rather than an absent argument.
public static class AgentPermissions
{
    /// <summary>
    /// Values are the workflow's literal strings and are compared as written, so changing one
    /// breaks stored workflows.
    /// </summary>
    public const string ReadOnly = "readOnly";
    public const string Development = "development";
    /// <summary>
    /// Requesting full access has to be written out; no default grants it.
    /// </summary>
    public const string FullAccess = "fullAccess";
}
