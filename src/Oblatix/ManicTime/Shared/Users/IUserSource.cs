namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: a Windows account or a local user, told apart by type and key.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string Username, string? Name);

public class GetOrCreateUserResult
{
    public GetOrCreateUserResult(ServerUser serverUser, bool wasUserCreated)
    {
        ServerUser = serverUser;
        WasUserCreated = wasUserCreated;
    }

    public ServerUser ServerUser { get; }

    public bool WasUserCreated { get; }
}

public enum ServerUserOperation
{
    Update,
    Delete,
}

public class UserNotFoundException : Exception
{
    public UserNotFoundException()
        : base("User not found.")
    {
    }
}
