/*
 * Maps a provider or harness name to a vector mark for display next to that name. The six host
 * marks are parsed from path strings on first request and cached in static fields. Harness names
 * are forwarded to HarnessIcons.BrandFor with a lowercase key, and any other name yields null.
 */
using Avalonia.Media;

namespace Zensavex.App.Services;

/// <summary>
/// Brand marks rendered next to a provider or harness name.
///
/// The marks denote the named host services and are not a claim of
/// affiliation with or endorsement by GitHub, GitLab, Atlassian, Microsoft,
/// Linear, JetBrains, or their affiliates.
/// </summary>
public static class ProviderIcons
{
    /// <summary>
    /// These strings are path markup read by StreamGeometry.Parse. Each one is parsed only when its
    /// name is first requested, so a parse error would surface at that first request rather than
    /// when the type loads.
    /// </summary>
    private const string GitHubPathData = "M12 .3a12 12 0 0 0-3.8 23.38c.6.12.83-.26.83-.57L9 21.07c-3.34.72-4.04-1.61-4.04-1.61-.55-1.39-1.34-1.76-1.34-1.76-1.08-.74.09-.73.09-.73 1.2.09 1.84 1.24 1.84 1.24 1.07 1.83 2.8 1.3 3.49 1 .1-.78.42-1.31.76-1.61-2.66-.3-5.47-1.33-5.47-5.930-1.31.47-2.38 1.24-3.22-.13-.3-.54-1.52.11-3.18 0 0 1-.32 3.3 1.23a11.5 11.5 0 0 1 6 0c2.28-1.55 3.29-1.23 3.29-1.23.65 1.66.24 2.88.12 3.18a4.65 4.65 0 0 1 1.23 3.22c0 4.61-2.8 5.63-5.48 5.92.43.37.81 1.1.81 2.22l-.01 3.29c0 .31.2.69.82.57A12 12 0 0 0 12 .3";
    private const string GitLabPathData = "m23.6 9.59-.03-.08L20.3.98a.85.85 0 0 0-.34-.4.87.87 0 0 0-1 .05.87.87 0 0 0-.29.44l-2.2 6.75H7.53L5.33 1.07a.86.86 0 0 0-.29-.44.87.87 0 0 0-1-.05.85.85 0 0 0-.34.4L.43 9.5l-.03.09a6.07 6.07 0 0 0 2.01 7l.01.01.03.02 4.98 3.73 2.46 1.86 1.5 1.13a1 1 0 0 0 1.22 0l1.5-1.13 2.46-1.86 5-3.75h.02a6.07 6.07 0 0 0 2-7z";
    private const string JiraPathData = "M11.57 11.51H0a5.22 5.22 0 0 0 5.23 5.22h2.13v2.06A5.22 5.22 0 0 0 12.58 24V12.52a1 1 0 0 0-1-1zm5.72-5.76H5.74a5.22 5.22 0 0 0 5.21 5.22h2.13v2.06a5.22 5.22 0 0 0 5.22 5.21V6.76a1 1 0 0 0-1-1zM23.01 0H11.46a5.22 5.22 0 0 0 5.21 5.22h2.13v2.05A5.22 5.22 0 0 0 24 12.48V1a1 1 0 0 0-.99-1z";
    private const string AzureDevOpsPathData = "M0 8.877 2.247 5.91l8.405-3.416V.022l7.37 5.393L2.966 8.338v8.225L0 15.707zm24-4.45v14.651l-5.753 4.9-9.303-3.057v3.056l-5.978-7.416 15.057 1.798V5.415z";
    private const string LinearPathData = "M2.886 4.18A11.982 11.982 0 0 1 11.99 0C18.624 0 24 5.376 24 12.009c0 3.64-1.62 6.903-4.18 9.105L2.887 4.18ZM1.817 5.626l16.556 16.556c-.524.33-1.075.62-1.65.866L.951 7.277c.247-.575.537-1.126.866-1.65ZM.322 9.163l14.515 14.515c-.71.172-1.443.282-2.195.322L0 11.358a12 12 0 0 1 .322-2.195Zm-.17 4.862 9.823 9.824a12.02 12.02 0 0 1-9.824-9.824Z";
    private const string YouTrackPathData = "M2.345 23.997A2.347 2.347 0 0 1 0 21.652V10.988C0 9.665.535 8.37 1.473 7.433l5.965-5.961A5.01 5.01 0 0 1 10.989 0h10.666A2.347 2.347 0 0 1 24 2.345v10.664a5.056 5.056 0 0 1-1.473 3.554l-5.965 5.965A5.017 5.017 0 0 1 13.007 24v-.003H2.345Zm8.969-6.854H5.486v1.371h5.828v-1.371ZM3.963 6.514h13.523v13.519l4.257-4.257a3.936 3.936 0 0 0 1.146-2.767V2.345c0-.678-.552-1.234-1.234-1.234H10.989a3.897 3.897 0 0 0-2.767 1.145L3.963 6.514Zm-.192.192L2.256 8.22a3.944 3.944 0 0 0-1.145 2.768v10.664c0 .678.552 1.234 1.234 1.234h10.666a3.9 3.9 0 0 0 2.767-1.146l1.512-1.511H3.771V6.706Z";

    /// <summary>
    /// Caches for the parsed geometries stay null until BrandFor first asks for the matching name,
    /// and later calls return that same Geometry instance instead of parsing again.
    /// </summary>
    private static Geometry? _gitHub;
    private static Geometry? _gitLab;
    private static Geometry? _jira;
    private static Geometry? _azureDevOps;
    private static Geometry? _linear;
    private static Geometry? _youTrack;

    /// <summary>
    /// Matching is exact and case-sensitive: "github" or "Azure Devops" fall to the default arm and
    /// return null, as does any unlisted name. "Claude" and "Claude Code" both map to the same
    /// harness key. The harness arms keep no cache here and go to HarnessIcons on every call.
    /// </summary>
    public static Geometry? BrandFor(string source) => source switch
    {
        "GitHub" => _gitHub ??= StreamGeometry.Parse(GitHubPathData),
        "GitLab" => _gitLab ??= StreamGeometry.Parse(GitLabPathData),
        "Jira" => _jira ??= StreamGeometry.Parse(JiraPathData),
        "Linear" => _linear ??= StreamGeometry.Parse(LinearPathData),
        "YouTrack" => _youTrack ??= StreamGeometry.Parse(YouTrackPathData),
        "Azure DevOps" => _azureDevOps ??= StreamGeometry.Parse(AzureDevOpsPathData),
        "Claude" or "Claude Code" => HarnessIcons.BrandFor("claude"),
        "Codex" => HarnessIcons.BrandFor("codex"),
        "OpenCode" => HarnessIcons.BrandFor("opencode"),
        _ => null,
    };
}
