namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Every stored user, those marked as deleted included.
    /// </summary>
    Task<ServerUser[]> GetAllAsync();

    /// <summary>
    /// Every user not marked as deleted.
    /// </summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIdsToCheck);

    /// <summary>
    /// Stores the user; a user without an id gets the next free one.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task ChangeUserSIDAsync(int id, string sid, CancellationToken cancellationToken);

    Task ChangeUserDomainAsync(int id, string domain, CancellationToken cancellationToken);
}
