using System.Net;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Persistence;

namespace Server.Tests;

public class HostAndStoreTests
{
    [Fact]
    public async Task TheStartedHostAnswersOverHttp()
    {
        await using var host = await TestHost.StartAsync();

        // Sent without an account; an unknown path gives 404 once the host is up.
        var response = await host.SendAsync(HttpMethod.Get, "/no-such-page", account: null);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task SettingsAreReadBackOnlyWhenCommittedAndStayInTheirScope()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Resolve<GlobalAppSettings>();
        var userScopes = new[] { new SettingsScope("User", "7") };

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("Color", "blue");
            await updater.CommitAsync(default);
        }

        // Disposed without CommitAsync, so red is dropped and blue stays.
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("Color", "red");
        }

        // A value in the user scope leaves the global one unchanged.
        using (var updater = await settings.GetUpdaterAsync(userScopes, null, default))
        {
            updater.Set("Color", "green");
            await updater.CommitAsync(default);
        }

        Assert.Equal("blue", settings.GetSnapshot().Get<string>("Color"));
        Assert.Equal("green", settings.GetSnapshot(userScopes).Get<string>("Color"));
        // No AuthenticationType was set, so this is the default the snapshot gives.
        Assert.Equal("Windows", settings.GetSnapshot().AuthenticationType());
    }

    [Fact]
    public void StoreIsEmptyWithoutItsFileAndKeepsWhatIsWritten()
    {
        var folder = Directory.CreateTempSubdirectory("store-").FullName;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection([new("DataFolder", folder)]).Build();

        Assert.Empty(new JsonStore<string>(configuration, "Items").Read());

        // Each JsonStore is new, so the read below comes from the file, not from memory.
        new JsonStore<string>(configuration, "Items").Update(items => items.Add("one"));

        Assert.Equal(["one"], new JsonStore<string>(configuration, "Items").Read());
        Directory.Delete(folder, true);
    }
}
