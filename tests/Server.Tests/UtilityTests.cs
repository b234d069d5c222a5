using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Ui;

namespace Server.Tests;

public class UtilityTests
{
    [Fact]
    public void StringProtectorNeedsKeyAndIvThenRoundTrips()
    {
        // StringProtector keeps its key and IV in static state, so this only holds while no
        // earlier test in the process has set them.
        Assert.Throws<InvalidOperationException>(() => StringProtector.Encrypt("text"));

        StringProtector.SetKey(Enumerable.Range(1, 24).Select(i => (byte)i).ToArray());
        StringProtector.SetIv(new byte[8]);

        var encrypted = StringProtector.Encrypt("some text");
        Assert.NotEqual("some text", encrypted);
        Assert.Equal("some text", StringProtector.Decrypt(encrypted));
    }

    [Fact]
    public void ResourceKeyRoundTripsThroughItsTextForm()
    {
        var key = new ResourceKey(ResourceType.Server, "a;b");

        // The type is written as its number before the first ';'. The name keeps its own ';', and
        // Parse still restores it, so only the first separator splits.
        Assert.Equal("0;a;b", key.Format());
        Assert.Equal(key, ResourceKey.Parse(key.Format()));
        Assert.Equal(ResourceKey.Server, ResourceKey.Parse(ResourceKey.Server.Format()));
        Assert.NotEqual(ResourceKey.Server, key);
        // Null text gives a null key rather than an exception.
        Assert.Null(ResourceKey.Parse(null));
    }

    [Fact]
    public async Task NdJsonHasOneCamelCasedLinePerItem()
    {
        using var stream = new MemoryStream();

        await new[] { new Item("a", 1), new Item("b", 2) }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);

        // Every item, the last one included, ends with "\n".
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public async Task UiOutputFormatterWritesIndentedCamelCasedJsonOnly()
    {
        // The body is swapped for a MemoryStream so the written bytes can be read back.
        var http = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        OutputFormatterWriteContext Context(string contentType) =>
            new(http, (stream, encoding) => new StreamWriter(stream, encoding), typeof(Item), new Item("a", 1)) { ContentType = contentType };

        Assert.False(UiRequestJsonOutputFormatter.Default.CanWriteResult(Context("text/plain")));
        var context = Context("application/json");
        Assert.True(UiRequestJsonOutputFormatter.Default.CanWriteResult(context));
        await UiRequestJsonOutputFormatter.Default.WriteAsync(context);

        // Line endings are normalised so the expectation holds on every platform. No newline
        // follows the closing brace.
        Assert.Equal("{\n  \"name\": \"a\",\n  \"count\": 1\n}", Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray()).ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("  ")]
    public void HostPortOfNothingIsNull(string? text)
    {
        Assert.Null(HostPort.Parse(text));
    }

    [Fact]
    public void HostPortSeparatorsAreEmptyHere()
    {
        // The separators are hidden strings of the absent table, so the text form has none.
        Assert.Equal("", HostPort.Empty.Format());
        // The host is trimmed before formatting.
        Assert.Equal("host80", HostPort.Create(" host ", "80").Format());
        // Text with no separator is all host, with a null port.
        Assert.Equal(HostPort.Create("host80", null), HostPort.Parse("host80"));
    }

    /// <summary>
    /// ProbeHandler always names its user "probe", so an empty body means the middleware did not
    /// authenticate that request.
    /// </summary>
    [Theory]
    [InlineData("ui-test/SignedInProbeRequest", "probe")]
    [InlineData("ui-test/AnonymousProbeRequest", "")]
    [InlineData("ui-test/NoSuchRequest", "")]
    [InlineData("ui-test-other/SignedInProbeRequest", "")]
    public async Task OnlyUiRequestsThatAreNotAnonymousAreAuthenticated(string path, string user)
    {
        await using var host = await TestHost.StartAsync();
        // The program's default policy names no scheme; a probe scheme makes the middleware's
        // authentication visible.
        host.Resolve<IAuthenticationSchemeProvider>().AddScheme(new AuthenticationScheme("Probe", null, typeof(ProbeHandler)));
        host.Resolve<IOptions<AuthorizationOptions>>().Value.DefaultPolicy = new AuthorizationPolicyBuilder("Probe").RequireAuthenticatedUser().Build();

        var response = await host.SendAsync(HttpMethod.Post, path, account: null);

        response.EnsureSuccessStatusCode();
        Assert.Equal(user, await response.Content.ReadAsStringAsync());
    }

    private record Item(string Name, int Count);
}

/// <summary>
/// Console.SetOut is process-wide, so these tests must not run alongside others.
/// </summary>
[Collection(nameof(ConsoleTests))]
[CollectionDefinition(nameof(ConsoleTests), DisableParallelization = true)]
public class ConsoleTests
{
    [Fact]
    public void JsonConsoleOutputWritesOneLinePerEndedLine()
    {
        var output = new JsonSerializedConsoleWriterOutput();
        var console = new StringWriter();
        var standardOutput = Console.Out;
        Console.SetOut(console);
        try
        {
            // Text without a line ending is held back and prefixed to the next written line,
            // giving "Loading". The Verbose line is dropped without flushing it.
            output.Write(ConsoleWriterEntryType.Feedback, "Load", ConsoleLineEnding.None);
            output.Write(ConsoleWriterEntryType.Verbose, "skipped", ConsoleLineEnding.NewLine);
            output.Write(ConsoleWriterEntryType.Error, "ing", ConsoleLineEnding.NewLine);
            output.Write(ConsoleWriterEntryType.Feedback, "done", ConsoleLineEnding.NewLine);
            // An undefined line ending is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => output.Write(ConsoleWriterEntryType.Feedback, "x", (ConsoleLineEnding)9));
        }
        finally
        {
            // Restoring in finally keeps the real console for later tests even if an assertion
            // fails.
            Console.SetOut(standardOutput);
        }

        Assert.Equal($"{{\"type\":\"Error\",\"value\":\"Loading\"}}{Environment.NewLine}{{\"type\":\"Feedback\",\"value\":\"done\"}}{Environment.NewLine}", console.ToString());
    }
}

/// <summary>
/// The route segment picks these types by class name.
/// </summary>
[UiRequest]
public class SignedInProbeRequest;

[UiRequest(Access = UiRequestAccess.Anonymous)]
public class AnonymousProbeRequest;

public class UiRequestsController : ControllerBase
{
    [HttpPost("ui-test/{requestName}")]
    public string? Post(string requestName) => User.Identity?.Name;

    [HttpPost("ui-test-other/{requestName}")]
    public string? Other(string requestName) => User.Identity?.Name;
}

public class ProbeHandler : IAuthenticationHandler
{
    public Task InitializeAsync(AuthenticationScheme scheme, HttpContext context) => Task.CompletedTask;

    public Task<AuthenticateResult> AuthenticateAsync() => Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(
        new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "probe")], "Probe")), "Probe")));

    public Task ChallengeAsync(AuthenticationProperties? properties) => Task.CompletedTask;

    public Task ForbidAsync(AuthenticationProperties? properties) => Task.CompletedTask;
}
