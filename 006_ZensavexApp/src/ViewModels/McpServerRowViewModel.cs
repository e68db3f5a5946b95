using Avalonia.Controls;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One view-model per server, over the Application layer's
/// <see cref="McpServerInfo"/> model: turns the model's facts into the plain text the view renders.
/// <see cref="InWorkspace"/> is passed in by the caller, which knows the window's working
/// directory.
/// </summary>
public sealed class McpServerRowViewModel
{
    /// <summary>
    /// Both values are fixed at construction, so a row never changes after it is built; rebuild the
    /// row to reflect a new model or workspace.
    /// </summary>
    public McpServerRowViewModel(McpServerInfo info, bool inWorkspace)
    {
        Info = info;
        InWorkspace = inWorkspace;
    }

    public McpServerInfo Info { get; }

    public string Name => Info.Name;

    /// <summary>"stdio", "http", "sse" or "websocket" — claude's wire words, never localized.</summary>
    public string TransportLabel => Info.Transport switch
    {
        McpTransport.Stdio => "stdio",
        McpTransport.Http => "http",
        McpTransport.Sse => "sse",
        McpTransport.WebSocket => "websocket",
        _ => "other",
    };

    /// <summary>The value after the transport's dash: the command for stdio, the URL's host otherwise.</summary>
    public string? Target => Info.CommandName ?? Info.UrlHost;

    /// <summary>True when the server is enabled.</summary>
    public bool IsActive => Info.State == McpServerState.Enabled;

    /// <summary>The server's state in words.</summary>
    public string StateText => Info.State switch
    {
        McpServerState.Enabled => "Enabled",
        McpServerState.UserDisabled => "Turned off",
        McpServerState.UserOverridable => "On or off per project",
        McpServerState.Pending => "Waiting for approval",
        McpServerState.Denied => "Rejected in settings",
        McpServerState.RequiresTrust => "Approval depends on folder trust",
        McpServerState.RequiresWorkspaceTrust => "Not loaded — folder not trusted",
        McpServerState.Shadowed => "Overridden by the " + Info.ShadowedBy?.ToString().ToLowerInvariant()
                                   + " server",
        McpServerState.ManagedOut => "Blocked by managed configuration",
        _ => "Couldn't understand this entry",
    };

    /// <summary>env/headers/arguments/OAuth on one muted line — key names only.</summary>
    public string? KeysText
    {
        get
        {
            // Segments appear in a fixed order: env, headers, argument count, then OAuth. Only
            // names and counts are listed, never values.
            var parts = new List<string>();
            if (Info.EnvKeys.Count > 0) parts.Add("env: " + string.Join(", ", Info.EnvKeys));
            if (Info.HeaderKeys.Count > 0) parts.Add("headers: " + string.Join(", ", Info.HeaderKeys));
            // The count picks singular or plural wording: 1 gives "1 argument", 3 gives "3
            // arguments".
            if (Info.ArgumentCount > 0)
                parts.Add(Info.ArgumentCount == 1 ? "1 argument" : $"{Info.ArgumentCount} arguments");
            if (Info.HasOAuth) parts.Add("OAuth");
            // Null rather than an empty string when nothing applies, so the view can drop the
            // whole line.
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    public string SourceFile => Info.SourceFile;

    /// <summary>False on a .claude.json row: that file is not opened in the editor.</summary>
    public bool CanOpenSource => !Info.SourceFile.EndsWith(".claude.json", StringComparison.Ordinal);

    /// <summary>Explains why the source can't be opened; null when it can.</summary>
    public string? SourceHint => CanOpenSource
        ? null
        : "Change these with `claude mcp` — Zensavex never edits .claude.json.";

    /// <summary>Whether the server belongs to the window's workspace; supplied by the caller.</summary>
    public bool InWorkspace { get; }
}
