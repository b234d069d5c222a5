namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Finds Windows accounts: on Windows in the machine's domain, elsewhere in the stand-in accounts
/// file.
/// </summary>
public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken);

    Task<ActiveDirectoryUser?> FindUserInActiveDirectoryAsync(string username, CancellationToken cancellationToken);
}

public record ActiveDirectoryUser(string DisplayName, string Email);
