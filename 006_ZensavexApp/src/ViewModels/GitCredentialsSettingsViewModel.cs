using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Domain.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zensavex.App.ViewModels;

// The Git credentials section in Settings > Git Accounts. Settings are the app's
// preferences, so these write the global (user-level) config.
//
// Three blocks.
//
// HTTPS: one picker. It writes credential.helper and only offers '', manager and
// the platform's own stores. It never writes 'store': that saves the password in
// a readable plain-text file. A credential.helper value that holds a token is
// redacted for display but not changed.
//
// SSH key: the app writes core.sshCommand, which git reads as its own SSH command.
//
// Stored tokens: read on demand only, never on load.
public partial class GitCredentialsSettingsViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;
    private SettingsCommitCoordinator? _ownQueue;

    public GitCredentialsSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>
    /// Commits is used when it is set; otherwise a queue of this view's own is created once and
    /// kept, so every save from this section goes through the same queue.
    /// </summary>
    private SettingsCommitCoordinator Queue =>
        Commits ?? _ownQueue ?? (_ownQueue = new SettingsCommitCoordinator());

    public event Action<GitConfigWrite>? ConfigWritten;

    internal const string HelperKey = "credential.helper";
    internal const string SshCommandKey = "core.sshCommand";

    // --- Choice: the Git password store ---

    public SettingsSaveState PasswordStoreSave { get; } = new();

    // The raw credential.helper, for the redaction rule only. The store offered
    // for this value shows through _passwordStoreOptions.
    private string _confirmedPasswordStore = string.Empty;

    // Every value the helper key holds, in file order. Git uses all of them, so
    // more than one is reported rather than hidden, and the picker is then read-only.
    private IReadOnlyList<string> _helperValues = Array.Empty<string>();

    /// <summary>
    /// The last entry may be an extra option for a helper value that isn't offered;
    /// RefreshPasswordStoreOptions adds and removes it.
    /// </summary>
    private readonly ObservableCollection<GitSettingOption> _passwordStoreOptions =
        new(OfferedStores());

    public IReadOnlyList<GitSettingOption> PasswordStoreOptions => _passwordStoreOptions;

    // Two-way binding selects on the effective value, so a bound write to the same
    // value raises no change and loses nothing.
    public GitSettingOption? SelectedPasswordStore
    {
        get => _passwordStoreOptions.FirstOrDefault(o => o.Value == PasswordStore);
        set
        {
            // A bound write is ignored if the option isn't one of this list's entries, if the
            // store can't be edited, or if it only repeats the current value, so re-selecting
            // commits nothing.
            if (value != null
                && _passwordStoreOptions.Contains(value)
                && !IsPasswordStoreReadOnly
                && value.Value != PasswordStore)
            {
                PasswordStore = value.Value;
            }
        }
    }

    private bool _hydrating;

    [ObservableProperty]
    public partial string PasswordStore { get; set; } = string.Empty;

    partial void OnPasswordStoreChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedPasswordStore));
        // A value set by Show, a value set before the first load, the confirmed value itself, or a
        // read-only store starts no write.
        if (_hydrating || !_loaded || value == _confirmedPasswordStore
            || IsPasswordStoreReadOnly) return;

        // The value is captured now, so onApplied and the commit both use what was submitted even
        // if PasswordStore changes before the queue runs it.
        var submitted = value;
        Queue.CommitAsync(PasswordStoreSave,
                persist: async () =>
                {
                    using var scope = _scopeFactory.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<IGitCredentialService>()
                        .SetCredentialHelperAsync(submitted);
                },
                refresh: SettingsRefresh.None,
                onCommitted: () =>
                {
                    _confirmedPasswordStore = submitted;
                    // After a write of one value git holds at most one helper; an empty value
                    // means the key was cleared, so no helper is listed.
                    _helperValues = submitted.Length == 0
                        ? Array.Empty<string>() : new[] { submitted };
                    // Show keeps this assignment from starting a second commit.
                    Show(() => PasswordStore = submitted);
                    RefreshPasswordStoreOptions();
                    ConfigWritten?.Invoke(new GitConfigWrite(true, HelperKey,
                        submitted.Length == 0 ? null : submitted));
                },
                onFailed: () => Show(() => PasswordStore = _confirmedPasswordStore));
    }

    // Redacted display: a helper value that stores a token is shown redacted and
    // never edited.
    public bool IsPasswordStoreRedacted =>
        Zensavex.Domain.ValueObjects.GitUrlSecurity.RedactText(_confirmedPasswordStore)
        != _confirmedPasswordStore;

    // More than one helper is set. `git config --get` refuses to pick and git uses
    // EVERY helper, so showing one value as if it were the whole picture would mean
    // a token in a file this tool never writes goes unseen.
    public bool IsPasswordStoreMultiValued => _helperValues.Count > 1;

    /// <summary>
    /// A value none of the offered stores matches, such as 'store' or a helper with arguments, also
    /// makes the picker read-only.
    /// </summary>
    public bool IsPasswordStoreReadOnly =>
        IsPasswordStoreMultiValued || IsPasswordStoreRedacted
        || OfferedStores().All(store => store.Value != _confirmedPasswordStore);

    public string? PasswordStoreNote
    {
        get
        {
            if (IsPasswordStoreMultiValued)
                return "Git has more than one password store set. Change credential.helper in Advanced.";
            if (IsPasswordStoreRedacted)
                return "This store's setting holds a credential, so Zensavex doesn't change it. Edit it with Git.";
            return IsPasswordStoreReadOnly
                ? "Set outside Zensavex. Change credential.helper in Advanced."
                : null;
        }
    }

    private void RefreshPasswordStoreOptions()
    {
        var offeredCount = OfferedStores().Count;
        // Any entry past the offered count is the extra option added for a read-only value; the
        // list never holds more than one.
        var stale = _passwordStoreOptions.Count > offeredCount
            ? _passwordStoreOptions[^1] : null;
        if (IsPasswordStoreReadOnly)
        {
            // A helper value that cannot be written (a token, more than one helper)
            // is still real, so it is shown: never as if it were the whole picture.
            var label = DescribeStore(
                Zensavex.Domain.ValueObjects.GitUrlSecurity.RedactText(_confirmedPasswordStore));
            // With three helpers the note reads "· +2 more".
            var note = IsPasswordStoreMultiValued ? $"· +{_helperValues.Count - 1} more" : null;
            // The extra option is rebuilt only when its value, label or note has changed, so a
            // refresh with the same state leaves the ComboBox alone.
            if (stale == null || stale.Value != PasswordStore
                || stale.Label != label || stale.Note != note)
            {
                // Added BEFORE the old one is removed: removing the current
                // selection first lets ComboBox settle the binding on null and
                // write it back to the setting.
                _passwordStoreOptions.Add(new GitSettingOption(PasswordStore, label, note));
                if (stale != null) _passwordStoreOptions.Remove(stale);
            }
        }
        else if (stale != null)
        {
            // The store is editable again, so the extra option for the old value is dropped.
            _passwordStoreOptions.Remove(stale);
        }
        OnPropertyChanged(nameof(SelectedPasswordStore));
        OnPropertyChanged(nameof(IsPasswordStoreReadOnly));
        OnPropertyChanged(nameof(IsPasswordStoreMultiValued));
        OnPropertyChanged(nameof(PasswordStoreNote));
    }

    // Git keeps a password for a remote somewhere, and where is decided by the
    // credential.helper setting. "Use Git default" writes nothing.
    //
    // 'wincred' (Windows Credential Manager) is offered on Windows only, the
    // macOS Keychain on macOS only, and the in-memory cache on other platforms.
    private static IReadOnlyList<GitSettingOption> OfferedStores()
    {
        if (OperatingSystem.IsWindows())
            return new[]
            {
                new GitSettingOption("", "Use Git default"),
                new GitSettingOption("manager", "Git Credential Manager"),
                new GitSettingOption("wincred", "Windows Credential Manager"),
            };
        if (OperatingSystem.IsMacOS())
            return new[]
            {
                new GitSettingOption("", "Use Git default"),
                new GitSettingOption("osxkeychain", "macOS Keychain"),
                new GitSettingOption("manager", "Git Credential Manager"),
            };
        return new[]
        {
            new GitSettingOption("", "Use Git default"),
            new GitSettingOption("manager", "Git Credential Manager"),
            new GitSettingOption("cache", "In memory, for 15 minutes"),
        };
    }

    // A helper value may be followed by arguments (store --file=<path>, manager-core
    // --useHttpPath). Match on the executable and keep an unknown value as its own
    // label, so it is never displayed as one of the offered stores.
    public static string DescribeStore(string value)
    {
        // Only the first word counts as the executable; a path such as
        // /usr/bin/git-credential-manager.exe becomes git-credential-manager.
        var executable = value.Trim().Split(' ', 2)[0];
        if (executable.Length > 0) executable = Path.GetFileNameWithoutExtension(executable);
        return value.Trim() switch
        {
            "" => "Use Git default",
            "osxkeychain" => "macOS Keychain",
            "wincred" => "Windows Credential Manager",
            "manager" or "manager-core"
                => "Git Credential Manager",
            _ when executable == "git-credential-manager"
                   || executable == "git-credential-manager-core"
                => "Git Credential Manager",
            _ when value.Trim().StartsWith("cache", StringComparison.Ordinal)
                => "In memory (cache)",
            _ when value.Trim().StartsWith("store", StringComparison.Ordinal)
                => "Plain-text file (store)",
            _ => value.Trim()
        };
    }

    // --- SSH key ---

    public SettingsSaveState SshSave { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSshKey), nameof(SshKeyDisplay))]
    public partial string? SshKeyPath { get; set; }

    public bool HasSshKey => !string.IsNullOrWhiteSpace(SshKeyPath);
    public string SshKeyDisplay => HasSshKey
        ? GitSettingsText.Abbreviate(SshKeyPath!)
        : "Not set · Git uses your SSH config";

    [RelayCommand]
    private async Task BrowseSshKeyAsync()
    {
        string? path;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFilePicker>();
            path = await picker.PickFileAsync("Select SSH private key", GitSettingsText.DefaultSshDirectory());
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return;
        }
        // An empty path from the picker counts as cancelled.
        if (string.IsNullOrWhiteSpace(path)) return;   // cancelled: changes nothing

        // The path is shown only after the write succeeds, so a failed save leaves the old key on
        // display.
        await Queue.CommitAsync(SshSave,
            persist: async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IGitCredentialService>()
                    .SetSshKeyAsync(path);
            },
            refresh: SettingsRefresh.None,
            onCommitted: () =>
            {
                SshKeyPath = path;
                // core.sshCommand cannot hold a bare path: any value is the whole
                // command git runs, so the key is wrapped in an ssh invocation.
                ConfigWritten?.Invoke(new GitConfigWrite(true, SshCommandKey.ToLowerInvariant(),
                    $"ssh -i \"{path.Trim()}\""));
            });
    }

    [RelayCommand]
    private Task ClearSshKeyAsync() =>
        Queue.CommitAsync(SshSave,
            persist: async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IGitCredentialService>()
                    .ClearSshKeyAsync();
            },
            refresh: SettingsRefresh.None,
            onCommitted: () =>
            {
                SshKeyPath = null;
                ConfigWritten?.Invoke(new GitConfigWrite(true, SshCommandKey.ToLowerInvariant(), null));
            });

    // --- Stored tokens (read on demand only, below) ---

    public ObservableCollection<StoredTokenHostItem> StoredTokenHosts { get; } = new();

    // Shown while there are HTTPS remotes and no read has found the store empty.
    public bool ShowTokensRow => HttpsHosts.Count > 0 && !_tokensFoundNone;

    [ObservableProperty]
    public partial bool IsTokensExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsReadingTokens { get; set; }

    [ObservableProperty]
    public partial string? TokensError { get; set; }

    partial void OnIsTokensExpandedChanged(bool value)
    {
        // Expanding reads the list the first time.
        // ReadTokensAsync already guards on IsReadingTokens, so a second call
        // while one is in flight is harmless.
        if (value && !_tokensRead && !IsReadingTokens) _ = ReadTokensAsync();
    }

    private bool _tokensRead;

    // An empty list is a normal answer, not an error. Once a read has found no
    // stored tokens, the row goes: it would otherwise re-read and re-announce that
    // on every Settings visit.
    private bool _tokensFoundNone;

    [RelayCommand]
    private void ToggleTokens() => IsTokensExpanded = !IsTokensExpanded;

    [RelayCommand]
    private async Task ReadTokensAsync()
    {
        if (IsReadingTokens) return;
        IsReadingTokens = true;
        TokensError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var result = await scope.ServiceProvider
                .GetRequiredService<IGitCredentialService>().GetStoredHttpsTokenHostsAsync();
            // The list is cleared only after the read succeeds, so a failed read keeps the hosts
            // shown earlier.
            StoredTokenHosts.Clear();
            foreach (var host in result)
                StoredTokenHosts.Add(new StoredTokenHostItem(host));
            _tokensRead = true;
            // Once the list is read and found empty, the row is hidden for good.
            if (StoredTokenHosts.Count == 0) HideTokensRow();
        }
        catch (CredentialStoreException ex)
        {
            TokensError = CredentialErrorText.Describe(ex);
        }
        catch (Exception ex)
        {
            // Any other failure message may contain a URL with a token, so it is redacted before
            // it is shown.
            TokensError = Zensavex.Domain.ValueObjects.GitUrlSecurity.RedactText(ex.Message);
        }
        finally
        {
            IsReadingTokens = false;
        }
    }

    [RelayCommand]
    private Task ForgetTokenAsync(StoredTokenHostItem? item)
    {
        // A null item is ignored, so a command run with no parameter does nothing.
        if (item == null) return Task.CompletedTask;
        return Queue.CommitAsync(item.SaveState,
            persist: async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IGitCredentialService>()
                    .ClearHttpsPatAsync(item.Host);
            },
            refresh: SettingsRefresh.None,
            onCommitted: () =>
            {
                // Only what the forget did: the HTTPS hosts stay as they are.
                StoredTokenHosts.Remove(item);
                // Forgetting the last token hides the row, the same as a read that finds none.
                if (StoredTokenHosts.Count == 0) HideTokensRow();
            });
    }

    private void HideTokensRow()
    {
        _tokensFoundNone = true;
        // Collapsing first means the row doesn't come back open if it is shown again.
        IsTokensExpanded = false;
        OnPropertyChanged(nameof(ShowTokensRow));
    }

    // --- Loading ---

    /// <summary>
    /// The HTTPS remotes reported by the credential overview, refilled on each load.
    /// </summary>
    public ObservableCollection<HttpsRemoteHost> HttpsHosts { get; } = new();

    private bool _loaded;

    // The credential.helper lines git reports, NOT read back off the selection.
    [RelayCommand]
    public Task LoadAsync() =>
        RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IGitCredentialService>();
            var overview = await svc.GetOverviewAsync();
            // All helper values come from the overview here, so the multi-valued check covers
            // every helper git reports.
            _helperValues = overview.CredentialHelperValues;
            _confirmedPasswordStore = overview.CredentialHelper ?? string.Empty;
            Show(() => PasswordStore = _confirmedPasswordStore);
            SshKeyPath = overview.SshKeyPath;
            HttpsHosts.Clear();
            foreach (var host in overview.HttpsHosts) HttpsHosts.Add(host);
            // _loaded is set only after the fields are filled, so OnPasswordStoreChanged can't
            // treat the loaded value as an edit.
            _loaded = true;
            RefreshPasswordStoreOptions();
            OnPropertyChanged(nameof(ShowTokensRow));
        });

    // Apply a value written from elsewhere (the shared advanced view) WITHOUT
    // writing back, so the two views stay in step without a save loop. Only the
    // global keys this section owns are handled; a write before loading is ignored.
    public void ApplyExternalWrite(GitConfigWrite write)
    {
        if (!_loaded || !write.Global) return;
        if (write.Key.Equals(HelperKey, StringComparison.OrdinalIgnoreCase))
        {
            // RefreshPasswordStoreOptions runs after the Show block, not inside it.
            _confirmedPasswordStore = write.Value ?? string.Empty;
            // An outside write sets one value, so the list of helpers becomes just that value, or
            // empty when the key was cleared.
            _helperValues = write.Value != null ? new[] { write.Value } : Array.Empty<string>();
            Show(() => PasswordStore = _confirmedPasswordStore);
            RefreshPasswordStoreOptions();
        }
        else if (write.Key.Equals(SshCommandKey, StringComparison.OrdinalIgnoreCase))
        {
            // core.sshCommand holds a whole command, so only the key path is taken out of it.
            SshKeyPath = SshIdentity(write.Value);
        }
    }

    // Zensavex's own core.sshCommand is `ssh -i "<path>"`: show the path, so the
    // card names the identity the app writes. A command without `-i <path>` is
    // shown whole, and an empty command is no identity.
    private static string? SshIdentity(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var trimmed = command.Trim();
        // The first "-i" anywhere in the command is taken as the marker, so `ssh -i "C:\k"` yields
        // C:\k and `ssh -i key -v` yields key.
        var marker = trimmed.IndexOf("-i", StringComparison.Ordinal);
        if (marker < 0) return trimmed;
        var rest = trimmed[(marker + 2)..].TrimStart();
        if (rest.Length == 0) return trimmed;
        if (rest[0] == '"')
        {
            var end = rest.IndexOf('"', 1);
            // A `-i "...` with no closing quote has no path: show the command whole
            // rather than turning it into `"...` (a leading quote, junk as a path).
            return end > 0 ? rest[1..end] : trimmed;
        }
        var stop = rest.IndexOf(' ');
        return stop < 0 ? rest : rest[..stop];
    }

    // Assigns a value for display only: OnPasswordStoreChanged does not write it back.
    private void Show(Action assign)
    {
        // The flag is cleared in finally, so a failing assignment can't leave later edits marked
        // as loading, which would skip every save.
        _hydrating = true;
        try { assign(); }
        finally { _hydrating = false; }
    }
}

// Per host, so one saved token can be forgotten without signing out of the rest.
public sealed class StoredTokenHostItem
{
    public StoredTokenHostItem(string host)
    {
        Host = host;
        SaveState = new SettingsSaveState();
    }

    public string Host { get; }
    public SettingsSaveState SaveState { get; }
}
