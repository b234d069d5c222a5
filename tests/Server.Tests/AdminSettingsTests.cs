using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class AdminSettingsTests
{
    private const string Screenshots = "/ui-api/screenshotsSettings";

    /// <summary>
    /// Starts a host with the given global settings; the administrator signs in first and so
    /// becomes user 1.
    /// </summary>
    private static async Task<TestHost> StartAsync(string globalSettings = """{ "AuthenticationType": "Windows" }""")
    {
        var host = await TestHost.StartAsync(folder =>
            File.WriteAllText(Path.Combine(folder, "Settings.json"), $$"""{ "Global": {{globalSettings}} }"""));
        await host.SendAsync(HttpMethod.Get, Screenshots);
        return host;
    }

    private static async Task<JToken> GetJsonAsync(TestHost host, string path, string account = TestHost.AdminAccount)
    {
        var response = await host.SendAsync(HttpMethod.Get, path, account);
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ScreenshotsSettingsAreSavedAndDisablingKeepsFolderAndDays()
    {
        await using var host = await StartAsync();

        (await host.SendAsync(HttpMethod.Post, Screenshots + "?screenshotsEnabled=true&path=/tmp/shots&isPathDefault=false&daysLimitValue=7")).EnsureSuccessStatusCode();
        // Compared as compact JSON text, so the names, order and casing of the properties all
        // matter.
        Assert.Equal("""{"enabled":true,"dir":"/tmp/shots","keepDays":7}""", (await GetJsonAsync(host, Screenshots)).ToString(Newtonsoft.Json.Formatting.None));

        (await host.SendAsync(HttpMethod.Post, Screenshots + "?screenshotsEnabled=false")).EnsureSuccessStatusCode();
        // Disabling sends no folder or days, yet both keep their saved values.
        Assert.Equal("""{"enabled":false,"dir":"/tmp/shots","keepDays":7}""", (await GetJsonAsync(host, Screenshots)).ToString(Newtonsoft.Json.Formatting.None));

        // Read back from the file as after a restart.
        var stored = new GlobalAppSettings(host.Resolve<IConfiguration>()).GetSnapshot().GetScreenshotsSettings();
        Assert.Equal((false, "/tmp/shots", 7), (stored.Enabled, stored.Dir, stored.KeepDays));
    }

    [Fact]
    public async Task UnderOpenIdConnectScreenshotsSettingsShowOnlyEnabledAndAreNotChanged()
    {
        await using var host = await StartAsync("""
            { "AuthenticationType": "OpenIdConnect", "ScreenshotsSettings": { "Enabled": true, "Dir": "/data/shots", "KeepDays": 3 } }
            """);

        (await host.SendAsync(HttpMethod.Post, Screenshots + "?screenshotsEnabled=false")).EnsureSuccessStatusCode();

        // The post is accepted but changes nothing, and the answer hides the folder and days.
        Assert.Equal("""{"enabled":true,"dir":null,"keepDays":null}""", (await GetJsonAsync(host, Screenshots)).ToString(Newtonsoft.Json.Formatting.None));
        var stored = host.Resolve<GlobalAppSettings>().GetSnapshot().GetScreenshotsSettings();
        Assert.Equal((true, "/data/shots", 3), (stored.Enabled, stored.Dir, stored.KeepDays));
    }

    [Fact]
    public async Task SetupPostDownloadsTheTrackerSettingsWithTheRequestUrlAndForbidOverride()
    {
        await using var host = await StartAsync();

        var response = await host.SendAsync(HttpMethod.Post, "/ui-api/setup");

        response.EnsureSuccessStatusCode();
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        // The expected url is the scheme, host and port of the test client, without a path.
        var expected = new JObject { ["server"] = new JObject { ["url"] = host.Http.BaseAddress!.GetLeftPart(UriPartial.Authority) }, ["_override"] = "forbid" };
        Assert.True(JToken.DeepEquals(expected, JToken.Parse(await response.Content.ReadAsStringAsync())));
    }

    [Fact]
    public async Task SetupGetGivesTheStoredDeploymentContentAndFailsWithoutOne()
    {
        await using var host = await StartAsync();

        // With no DeploymentContent stored yet, the download fails.
        Assert.False((await host.SendAsync(HttpMethod.Get, "/ui-api/setup")).IsSuccessStatusCode);

        using (var updater = await host.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("DeploymentContent", JObject.Parse("""{ "Server": { "Url": "https://tracking.example.com" }, "_override": "allow" }"""));
            await updater.CommitAsync(default);
        }

        var content = await GetJsonAsync(host, "/ui-api/setup");
        // Stored as Server and Url, the content comes back with lower-case names.
        Assert.Equal("https://tracking.example.com", (string)content["server"]!["url"]!);
        Assert.Equal("allow", (string)content["_override"]!);
    }

    /// <summary>
    /// Under Windows authentication every name here is Invalid. Under ManicTime, "Anna" finds the
    /// user saved as anna, as case is ignored; ben has a lock secret and so is Disabled; an unsaved
    /// name is Invalid.
    /// </summary>
    [Theory]
    [InlineData("Windows", "", ClientValidStatus.Invalid)]
    [InlineData("Windows", "name", ClientValidStatus.Invalid)]
    [InlineData("ManicTime", "Anna", ClientValidStatus.Valid)]
    [InlineData("ManicTime", "ben", ClientValidStatus.Disabled)]
    [InlineData("ManicTime", "nobody", ClientValidStatus.Invalid)]
    public async Task CheckUserTellsWhetherTheClientAccountCanSignIn(string authenticationType, string name, ClientValidStatus expected)
    {
        await using var host = await StartAsync($$"""{ "AuthenticationType": "{{authenticationType}}" }""");
        var users = host.Resolve<IUserDatabase>();
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "anna", "anna", "Anna"), default);
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ben", "ben", "Ben", lockSecretHash: "secret"), default);

        var status = await GetJsonAsync(host, "/ui-api/setup/checkUser?updateClientPassword=false&clientUsername=" + Uri.EscapeDataString(name));

        Assert.Equal((int)expected, (int)status);
    }

    /// <summary>
    /// With updateClientPassword true the posted password is checked; with false the stored
    /// DeploymentContent password plain-pw is, so "wrong" is ignored for plain and admin fails.
    /// Another domain is Invalid even with the same password.
    /// </summary>
    [Theory]
    [InlineData("EXAMPLE\\admin", "admin-pw", true, ClientValidStatus.Valid)]
    [InlineData("EXAMPLE\\plain", "admin-pw", true, ClientValidStatus.Invalid)]
    [InlineData("OTHER\\admin", "admin-pw", true, ClientValidStatus.Invalid)]
    [InlineData("EXAMPLE\\plain", "wrong", false, ClientValidStatus.Valid)]
    [InlineData("EXAMPLE\\admin", "admin-pw", false, ClientValidStatus.Invalid)]
    public async Task CheckUserChecksTheWindowsAccountWithThePostedOrStoredPassword(string name, string password, bool updateClientPassword, ClientValidStatus expected)
    {
        await using var host = await StartAsync("""{ "AuthenticationType": "Windows", "DeploymentContent": { "Server": { "Password": "plain-pw" } } }""");

        var status = await GetJsonAsync(host, $"/ui-api/setup/checkUser?clientUsername={Uri.EscapeDataString(name)}&clientPassword={password}&updateClientPassword={updateClientPassword}");

        Assert.Equal((int)expected, (int)status);
    }

    /// <summary>
    /// DeploymentContent is stored so that GET setup would succeed for an allowed user; each
    /// failure here comes from the missing operation.
    /// </summary>
    [Theory]
    [InlineData("GET", Screenshots)]
    [InlineData("POST", Screenshots + "?screenshotsEnabled=false")]
    [InlineData("GET", "/ui-api/setup")]
    [InlineData("POST", "/ui-api/setup")]
    [InlineData("GET", "/ui-api/setup/checkUser?clientUsername=DOMAIN%5Cname")]
    public async Task AUserWithoutTheOperationGetsAnError(string method, string path)
    {
        await using var host = await StartAsync("""
            { "AuthenticationType": "Windows", "DeploymentContent": { "Server": { "Url": "https://tracking.example.com" } } }
            """);

        var response = await host.SendAsync(new HttpMethod(method), path, TestHost.PlainAccount);

        Assert.False(response.IsSuccessStatusCode);
    }
}
