// Stand-in: Windows sign-in (Negotiate against a domain) is not available on this machine. This
// handler signs in an account of the stand-in accounts file with HTTP Basic authentication when
// its password matches.
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Server.Authentication;

public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Basic";

    private readonly WindowsAccountDirectory _directory;

    public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
        UrlEncoder encoder, WindowsAccountDirectory directory)
        : base(options, logger, encoder)
    {
        _directory = directory;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) ||
            header.Parameter is null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        string[] parts;
        try
        {
            parts = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            return Task.FromResult(AuthenticateResult.Fail("Malformed credentials."));
        }

        var account = parts.Length == 2 ? _directory.FindByName(parts[0]) : null;
        if (account == null || account.Password != parts[1])
        {
            return Task.FromResult(AuthenticateResult.Fail("Wrong account name or password."));
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, account.AccountName), new Claim(ClaimTypes.Sid, account.Sid)], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = $"{SchemeName} realm=\"server\"";
        return base.HandleChallengeAsync(properties);
    }
}
