using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Who a piece of work runs for: the user, what the user may do and the user's settings scopes.
/// </summary>
public class UserContext
{
    public UserContext(ServerUser user, AuthorizationToken authorizationToken, SettingsScope[] settingsScopes)
    {
        User = user;
        AuthorizationToken = authorizationToken;
        SettingsScopes = settingsScopes;
    }

    public ServerUser User { get; }

    public AuthorizationToken AuthorizationToken { get; }

    public SettingsScope[] SettingsScopes { get; }
}

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Runs what follows in the same flow with this user context, until the result is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// Keeps the current user context in an AsyncLocal, so it follows the work through awaits.
/// </summary>
public class CurrentUserContext : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public ServerUser User => Current.Value?.User;

    public AuthorizationToken Token => Current.Value?.AuthorizationToken ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Current.Value;
        Current.Value = userContext;
        return new Scope(() => Current.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
