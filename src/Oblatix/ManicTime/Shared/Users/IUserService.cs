namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService
{
    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    /// <summary>
    /// The result maps each user's id to the operations allowed on that user.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);

    Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken);
}
