using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do to a user, by that user's state: nothing to a deleted user; no
/// Delete of oneself; no Update of an archived user while the licence has no free user (the update
/// would bring it back); and under Windows sign-in no Update of a Windows user, whose names come from
/// the directory.
/// </summary>
public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimit;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimit = isUserCountBelowLicenseLimit;
    }

    public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        if (user.Deleted)
        {
            yield break;
        }

        if ((!user.Archived || _isUserCountBelowLicenseLimit) &&
            !(_authenticationType == "Windows" && user.UserType == "Windows"))
        {
            yield return ServerUserOperation.Update;
        }

        if (user.UserId != _currentUserId)
        {
            yield return ServerUserOperation.Delete;
        }
    }
}

/// <summary>
/// The operations allowed on each user of a list, as UserAllowedOperationsBuilder gives them.
/// </summary>
public class UsersAllowedOperationsBuilder
{
    private readonly UserAllowedOperationsBuilder _userAllowedOperationsBuilder;

    public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
    {
        _userAllowedOperationsBuilder = userAllowedOperationsBuilder;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) =>
        _userAllowedOperationsBuilder.GetAllowedOperations(user).ToHashSet();

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => Build(user);
}
