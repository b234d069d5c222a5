using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public class WebHostController
{
    private readonly string[] _args;
    private readonly CancellationTokenSource _stopped = new();

    public WebHostController(string[] args)
    {
        _args = args;
    }

    /// <summary>
    /// Runs the web host; returns when the token is cancelled or Stop was called.
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        using var app = BuildHost(_args);
        // Either the caller's token or Stop ends the wait below.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopped.Token);
        app.StartAsync(stop.Token).GetAwaiter().GetResult();
        // Cancelling the token makes WaitForShutdownAsync stop the host; the using then disposes
        // it.
        app.WaitForShutdownAsync(stop.Token).GetAwaiter().GetResult();
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo($"Stopping the server: {reason}");
        _stopped.Cancel();
    }

    public static WebApplication BuildHost(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        // A relative data folder is taken from the program's folder.
        builder.Configuration["DataFolder"] = Path.GetFullPath(
            builder.Configuration["DataFolder"] ?? "Data", builder.Environment.ContentRootPath);

        // ConfigureContainer<ContainerBuilder> below needs this factory, whose container builder
        // is Autofac's.
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        builder.Host.ConfigureContainer<ContainerBuilder>(container =>
        {
            container.RegisterModule<LicensingModule>();
            container.RegisterModule<ServerModule>();
            container.RegisterModule<MyTimelinesModule>();
        });

        // The controllers live here also when another assembly (a test runner) is the application.
        builder.Services.AddControllers().AddApplicationPart(typeof(WebHostController).Assembly).AddNewtonsoftJson();
        builder.Services.AddServerAuthentication();

        var app = builder.Build();
        app.UseRouting();
        // Authentication runs before UserContextMiddleware, which so sees the signed-in user, and
        // authorization runs after UseRouting, which picks the endpoint whose rules it checks.
        app.UseAuthentication();
        app.UseMiddleware<UserContextMiddleware>();
        app.UseUi();
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }
}
