using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;

namespace Oblatix.ManicTime.Server.Authentication;

public static class AuthenticationSetup
{
    /// <summary>
    /// Windows sign-in: Negotiate on Windows, elsewhere the stand-in Basic sign-in over the accounts
    /// file.
    /// </summary>
    public static IServiceCollection AddServerAuthentication(this IServiceCollection services)
    {
        if (OperatingSystem.IsWindows())
        {
            services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();
        }
        else
        {
            services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
        }

        return services.AddAuthorization();
    }
}
