/*
 * Sends the same signed callback twice through the IWebhookCallbackClient that
 * AddWebhookCallbackClient registers, to a LoopbackHttpServer on 127.0.0.1. Marked Public, it is
 * refused as AddressRefused. Marked Private, it is posted and the 202 comes back. The server's
 * queue holding exactly one POST shows that the refused callback never left the machine.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;

namespace Zensavex.Tests.Integrations;

public sealed class WebhookCallbackClientTests
{
    [Fact]
    public async Task A_public_callback_to_this_machine_is_refused_before_it_is_sent_and_a_private_one_is_delivered()
    {
        using var server = new LoopbackHttpServer(_ => (202, "{}"));
        using var sp = new ServiceCollection().AddWebhookCallbackClient().BuildServiceProvider();
        var client = sp.GetRequiredService<IWebhookCallbackClient>();
        WebhookCallbackRequest To(WebhookCallbackNetwork network) => new(new Uri(server.BaseUrl + "/hook"), network,
            [new("X-Signature", "sha256=abc")], "{\"ok\":true}"u8.ToArray(), TimeSpan.FromSeconds(10));

        var refused = await client.SendAsync(To(WebhookCallbackNetwork.Public));
        var delivered = await client.SendAsync(To(WebhookCallbackNetwork.Private));

        Assert.Equal(WebhookCallbackOutcome.AddressRefused, refused.Outcome);
        Assert.Equal((WebhookCallbackOutcome.Answered, 202), (delivered.Outcome, delivered.Status));
        Assert.Equal("POST /hook", Assert.Single(server.Requests).Line);
    }
}
