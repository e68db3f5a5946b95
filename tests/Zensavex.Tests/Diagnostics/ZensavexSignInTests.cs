using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Services;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.Interfaces;
using Zensavex.Git.FileSystem;
using Zensavex.Integrations.Credentials;
using Zensavex.Stubs.ZensavexServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.Diagnostics;

/// <summary>A sign-in round as the app composes it, against the stand-in server on 127.0.0.1.</summary>
public sealed class ZensavexSignInTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-account-").FullName;
    private StandInServer _server = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
        _services = ComposeAccount(_root);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Sign_in_through_the_loopback_redirect_files_the_account_and_serves_api_calls()
    {
        var account = _services.GetRequiredService<ZensavexServerAccountService>();

        var problem = await account.BeginSignInAsync(ZensavexSignInTarget.Address(_server.Origin));
        Assert.Null(problem);
        await account.LastSignIn!.WaitAsync(TimeSpan.FromSeconds(30));

        var view = await account.GetViewAsync();
        Assert.Null(view.Problem);
        Assert.Equal(ZensavexServerAccountPhase.SignedIn, view.Phase);
        Assert.Equal(_server.Email, view.AccountName);
        Assert.True(view.OffersTriggers);
        Assert.Equal(_server.Sessions.Keys.Single(), view.SessionId);

        // The refresh token lives in the secret store, not in the account file.
        var filed = await File.ReadAllTextAsync(Path.Combine(ZensavexServerAccountStore.RootOf(_root), "account.json"));
        Assert.Contains(view.SessionId!, filed);
        Assert.DoesNotContain("refresh", filed, StringComparison.OrdinalIgnoreCase);
        Assert.NotEmpty(Directory.EnumerateFiles(ZensavexServerAccountStore.SecretsRootOf(_root), "*", SearchOption.AllDirectories));

        var connection = _services.GetRequiredService<IZensavexServerConnection>();
        var me = await connection.SendAsync("GET", "me");
        Assert.Equal(200, me.Status);
    }

    [Fact]
    public async Task Device_key_is_registered_by_answering_the_sealed_challenge()
    {
        var account = await SignInAsync(_services, _server);

        Assert.Null(await account.SetUpDeviceKeyAsync());

        Assert.True((await account.GetViewAsync()).DeviceKeyConfirmed);
        Assert.NotNull(_server.Sessions.Values.Single().ConfirmedAt);
        Assert.True(((IZensavexServerConnection)account).SignedInForBindings);
    }

    [Fact]
    public async Task A_session_ended_on_the_server_parks_the_account()
    {
        var account = await SignInAsync(_services, _server);
        _server.RevokeAll();

        await Assert.ThrowsAsync<ZensavexServerSignedOutException>(
            () => _services.GetRequiredService<IZensavexServerConnection>().SendAsync("GET", "me"));

        var view = await account.GetViewAsync();
        Assert.Equal(ZensavexServerAccountPhase.SignedOut, view.Phase);
        Assert.Equal(ZensavexAccountAttention.SignInAgain, view.Attention);
        Assert.Equal(ZensavexAccountParkReason.SignedOutElsewhere, view.ParkReason);
    }

    [Fact]
    public async Task Sign_out_revokes_at_the_server_and_forgets_the_sign_in()
    {
        var account = await SignInAsync(_services, _server);
        var signedIn = await account.GetViewAsync();

        Assert.Equal(ZensavexSignOutResult.Recut, await account.SignOutAsync("someone-else"));
        Assert.Equal(ZensavexSignOutResult.SignedOut, await account.SignOutAsync(signedIn.SessionId));

        Assert.Equal(ZensavexServerAccountPhase.SignedOut, (await account.GetViewAsync()).Phase);
        Assert.Equal(0, _server.LiveRefreshTokens);
        Assert.Empty(Directory.EnumerateFiles(ZensavexServerAccountStore.SecretsRootOf(_root), "*", SearchOption.AllDirectories));
    }

    /// <summary>The account services as the app composes them, on a temp data root.</summary>
    internal static ServiceProvider ComposeAccount(string root)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IAppPaths>(new AppCoreHost.TempAppPaths(root));
        services.AddSingleton<IFolderFileSystem, FolderFileSystem>();
        services.AddSingleton<IFilesystemOpener, Browser>();
        services.AddSingleton<ICredentialStore>(new FileCredentialStore(Path.Combine(root, "credentials")));
        ZensavexServerComposition.AddZensavexServerAccount(services, "1.4.2", allowLoopbackHttp: true,
            new ZensavexAccountOptions(AllowCustomServer: true, "account.json"));
        return services.BuildServiceProvider();
    }

    /// <summary>Signs in at the server through the loopback redirect and waits for it to be filed.</summary>
    internal static async Task<ZensavexServerAccountService> SignInAsync(IServiceProvider services, StandInServer server)
    {
        var account = services.GetRequiredService<ZensavexServerAccountService>();
        Assert.Null(await account.BeginSignInAsync(ZensavexSignInTarget.Address(server.Origin)));
        await account.LastSignIn!.WaitAsync(TimeSpan.FromSeconds(30));
        return account;
    }

    /// <summary>The browser: follows the authorization URL's redirect back to the loopback listener.</summary>
    internal sealed class Browser : IFilesystemOpener
    {
        public Task OpenFolderAsync(string absolutePath, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task OpenFileAsync(string absolutePath, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task OpenPrivacySettingsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
        {
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                using var _ = await http.GetAsync(url);
            });
            return Task.CompletedTask;
        }
    }
}
