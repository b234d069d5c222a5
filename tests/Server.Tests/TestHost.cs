using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;
using Server.Shell;

namespace Server.Tests;

/// <summary>
/// The host as the start builds it, on a free loopback port, with a new data folder that holds the
/// shipped data and a stand-in accounts file.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string AdminAccount = "EXAMPLE\\admin";
    public const string PlainAccount = "EXAMPLE\\plain";

    public string DataFolder { get; }

    public WebApplication App { get; }

    public HttpClient Http { get; }

    private TestHost(WebApplication app, string dataFolder)
    {
        App = app;
        DataFolder = dataFolder;
        Http = new HttpClient { BaseAddress = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()) };
    }

    /// <summary>
    /// Starts a host; prepare may write files into the data folder first.
    /// </summary>
    public static async Task<TestHost> StartAsync(Action<string>? prepare = null)
    {
        var dataFolder = Directory.CreateTempSubdirectory("server-tests-").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data")))
        {
            File.Copy(file, Path.Combine(dataFolder, Path.GetFileName(file)));
        }

        var accounts = Path.Combine(dataFolder, "accounts.json");
        File.WriteAllText(accounts, """
            [
              { "AccountName": "EXAMPLE\\admin", "Sid": "S-1-5-21-1-1-1-1001", "Password": "admin-pw", "DisplayName": "Admin User", "Email": "admin@example.com" },
              { "AccountName": "EXAMPLE\\plain", "Sid": "S-1-5-21-1-1-1-1002", "Password": "plain-pw", "DisplayName": "Plain User", "Email": "plain@example.com" }
            ]
            """);
        prepare?.Invoke(dataFolder);

        var app = WebHostController.BuildHost(["--DataFolder", dataFolder, "--WindowsAccountsFile", accounts,
            "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--applicationName", "Server.Tests"]);
        await app.StartAsync();
        return new TestHost(app, dataFolder);
    }

    public T Resolve<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// A request signed in with the stand-in Basic sign-in (the password is the account's name
    /// part followed by "-pw").
    /// </summary>
    public HttpRequestMessage Request(HttpMethod method, string path, string? account = AdminAccount)
    {
        var request = new HttpRequestMessage(method, path);
        if (account != null)
        {
            var credentials = $"{account}:{account.Split('\\')[^1]}-pw";
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        }

        return request;
    }

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? account = AdminAccount, HttpContent? content = null)
    {
        var request = Request(method, path, account);
        request.Content = content;
        return Http.SendAsync(request);
    }

    /// <summary>
    /// Runs what follows as the user, with the token that the user's server roles give, as a
    /// signed-in request does.
    /// </summary>
    public Task<IDisposable> RunAsAsync(ServerUser user)
    {
        // Not async: a user context set inside an async method would not flow back to the caller.
        var token = Resolve<ServerRoleDatabase>().GetAuthorizationTokenAsync(user, default).GetAwaiter().GetResult();
        return Task.FromResult(Resolve<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopesFactory.Create(user.UserId))));
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        Directory.Delete(DataFolder, true);
    }
}
