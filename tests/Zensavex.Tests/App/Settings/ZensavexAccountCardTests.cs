using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.Interfaces;
using Zensavex.Git.FileSystem;
using Zensavex.Integrations.Credentials;
using Zensavex.Stubs.ZensavexServer;
using Zensavex.Tests.Application;
using Zensavex.Tests.Diagnostics;

namespace Zensavex.Tests.App.Settings;

/// <summary>
/// The Zensavex account card (<see cref="ZensavexAccountSettingsViewModel"/>) reading the Application's
/// account view, signed in against the stand-in server on 127.0.0.1 as the Diagnostics sign-in tests do.
/// </summary>
public sealed class ZensavexAccountCardTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-card-").FullName;
    private StandInServer _server = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
        _services = ZensavexSignInTests.ComposeAccount(_root);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_session_ended_at_the_server_shows_the_card_parked_with_a_sign_in_again()
    {
        var account = await ZensavexSignInTests.SignInAsync(_services, _server);

        var card = new ZensavexAccountSettingsViewModel(_services.GetRequiredService<IServiceScopeFactory>());
        await card.LoadAsync();
        Assert.True(card.IsSignedIn);
        Assert.False(card.IsParked);
        Assert.Equal(_server.Email, card.EmailLine);

        // The server ends the session; the next API call finds out and parks the sign-in.
        _server.RevokeAll();
        await Assert.ThrowsAsync<ZensavexServerSignedOutException>(
            () => _services.GetRequiredService<IZensavexServerConnection>().SendAsync("GET", "me"));
        await card.LoadAsync();

        Assert.True(card.IsParked);
        Assert.True(card.HasIdentity);
        Assert.True(card.ShowSignInButton);
        Assert.Equal(ZensavexAccountPresentation.SignInAgainLabel, card.SignInLabel);
        Assert.EndsWith("Sign in again.", card.AttentionSentence);
        Assert.False(card.ShowForget);
    }
}
