/*
 * Checks that ISettingsService stores values in the database. A string and a bool written in one
 * scope are read back through a new scope's service. The bool read returns the stored true over
 * its false default, and a key never written reads as null.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;

namespace Zensavex.Tests.Application;

public sealed class SettingsTests
{
    [Fact]
    public async Task A_value_written_is_read_back_from_the_database_in_a_new_scope()
    {
        await using var host = await AppCoreHost.StartAsync();
        using (var scope = host.Services.CreateScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetAsync("test.value", "hello");
            await settings.SetBoolAsync("test.flag", true);
        }

        using (var scope = host.Services.CreateScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            Assert.Equal("hello", await settings.GetAsync("test.value"));
            Assert.True(await settings.GetBoolAsync("test.flag", false));
            Assert.Null(await settings.GetAsync("test.missing"));
        }
    }
}
