// Stand-in: finds Windows users in the stand-in accounts file instead of the Windows account
// directory, which this machine lacks.
namespace Oblatix.ManicTime.Server.Users;

public class StandInWindowsUserFinder : IWindowsUserFinder
{
    private readonly WindowsAccountDirectory _directory;

    public StandInWindowsUserFinder(WindowsAccountDirectory directory)
    {
        _directory = directory;
    }

    public WindowsUser? Find(string username) => Create(_directory.FindByName(username));

    public WindowsUser? FindBySecurityId(string securityIdentifier) => Create(_directory.FindBySid(securityIdentifier));

    public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken) =>
        Task.FromResult(_directory.FindBySid(securityIdentifier)?.DisplayName);

    public Task<ActiveDirectoryUser?> FindUserInActiveDirectoryAsync(string username, CancellationToken cancellationToken) =>
        Task.FromResult(_directory.FindByName(username) is { } account
            ? new ActiveDirectoryUser(account.DisplayName, account.Email)
            : null);

    private WindowsUser? Create(WindowsAccount? account) =>
        account == null ? null : new WindowsUser(account.Sid, account.AccountName, GetDisplayNameAsync);
}
