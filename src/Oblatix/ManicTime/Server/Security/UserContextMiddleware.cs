using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Runs a signed-in request in the context of its user, whom the first sign-in creates; other
/// requests run with AuthorizationToken.NotSet.
/// </summary>
public class UserContextMiddleware
{
    private readonly RequestDelegate _next;

    public UserContextMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IWindowsUserFinder windowsUserFinder,
        IUserContextScopeFactory userContextScopeFactory, ServerRoleDatabase serverRoleDatabase)
    {
        var name = context.User.Identity is { IsAuthenticated: true } identity ? identity.Name : null;
        var windowsUser = name == null ? null : windowsUserFinder.Find(name);
        if (windowsUser == null)
        {
            await _next(context);
            return;
        }

        var userService = context.RequestServices.GetRequiredService<IUserService>();
        var user = (await userService.GetOrCreateUserAsync(windowsUser, context.RequestAborted).ConfigureAwait(false)).ServerUser;
        var token = await serverRoleDatabase.GetAuthorizationTokenAsync(user, context.RequestAborted).ConfigureAwait(false);
        using (userContextScopeFactory.Create(new UserContext(user, token, SettingsScopesFactory.Create(user.UserId))))
        {
            await _next(context);
        }
    }
}
