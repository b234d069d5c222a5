using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRole
{
    public string Name { get; set; } = "";
    public Operation[] Operations { get; set; } = [];
    public int[] MemberUserIds { get; set; } = [];
}

/// <summary>
/// The server roles, kept in ServerRoles.json, and the authorization tokens that they give each
/// user, cached per user id.
/// </summary>
public class ServerRoleDatabase
{
    public const string AdministratorRoleName = "Administrator";

    private readonly JsonStore<ServerRole> _roles;
    private readonly ConcurrentDictionary<int, AuthorizationToken> _tokens = new();

    public ServerRoleDatabase(IConfiguration configuration)
    {
        _roles = new JsonStore<ServerRole>(configuration, "ServerRoles");
    }

    public Task<ServerRole[]> GetRolesOfUserAsync(int userId, CancellationToken cancellationToken) =>
        Task.FromResult(_roles.Read().Where(r => r.MemberUserIds.Contains(userId)).ToArray());

    public async Task<AuthorizationToken> GetAuthorizationTokenAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (_tokens.TryGetValue(user.UserId, out var token))
        {
            return token;
        }

        var roles = await GetRolesOfUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        return _tokens[user.UserId] = new AuthorizationToken(roles.SelectMany(r => r.Operations));
    }

    public void ClearCachedToken(int userId) => _tokens.TryRemove(userId, out _);

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        _roles.Update(roles =>
        {
            foreach (var role in roles)
            {
                role.MemberUserIds = role.MemberUserIds.Where(id => id != userId).ToArray();
            }
        });
        ClearCachedToken(userId);
        return Task.CompletedTask;
    }
}
