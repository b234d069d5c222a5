using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The users, kept in Users.json.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private readonly JsonStore<ServerUser> _users;

    public UserDatabase(IConfiguration configuration)
    {
        _users = new JsonStore<ServerUser>(configuration, "Users");
    }

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(_users.Read().Where(query.Matches).ToArray());

    public Task<ServerUser[]> GetAllAsync() => Task.FromResult(_users.Read().ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIdsToCheck) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIdsToCheck), cancellationToken);

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) =>
        Task.FromResult(_users.Update(users =>
        {
            var index = users.FindIndex(u => u.UserId == user.UserId);
            if (user.UserId == 0 || index < 0)
            {
                user = user with { UserId = user.UserId != 0 ? user.UserId : users.Select(u => u.UserId).DefaultIfEmpty().Max() + 1 };
                users.Add(user);
            }
            else
            {
                users[index] = user;
            }

            return user;
        }));

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        _users.Update(users => users.RemoveAll(u => u.UserId == userId));
        return Task.CompletedTask;
    }

    public Task ChangeUserSIDAsync(int id, string sid, CancellationToken cancellationToken) =>
        Change(id, user => user with { UserKey = sid });

    public Task ChangeUserDomainAsync(int id, string domain, CancellationToken cancellationToken) =>
        Change(id, user => user with { Domain = domain });

    private Task Change(int userId, Func<ServerUser, ServerUser> change)
    {
        _users.Update(users =>
        {
            var index = users.FindIndex(u => u.UserId == userId);
            if (index >= 0)
            {
                users[index] = change(users[index]);
            }
        });
        return Task.CompletedTask;
    }
}
