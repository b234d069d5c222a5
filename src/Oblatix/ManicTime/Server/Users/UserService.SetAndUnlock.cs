/*
 * Changes stored users: most methods load one user from the user database, check it, apply a
 * change through the user's own Set, Unlock or Update method and save the result. Every method
 * runs inside a Profiler scope. Unlocking compares a supplied lock secret with the stored one
 * before it hashes the new password and decodes the base64 token and cookie secret. Active
 * Directory name sync acts only under Windows authentication.
 */
#nullable enable

using System;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared.Computers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Rules;
using Oblatix.ManicTime.Shared.Support;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.SetMailErrorAsync");
		// SingleOrDefault throws if the query matches more than one user, so at most one user is
		// ever changed.
		var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		if (user == null)
		{
			throw new ArgumentException($"User with id {userId} could not be found.");
		}
		if (user.UserType != "ManicTime")
		{
			throw new InvalidOperationException("Invalid user type");
		}
		// Users without a lock secret are rejected here, before any change is made.
		if (string.IsNullOrEmpty(user.LockSecret))
		{
			throw new InvalidOperationException("Invalid user active status.");
		}

		// The value returned by SetMailError is what gets saved, so the result must be reassigned.
		user = user.SetMailError(mailError);
		await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync");
		var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		if (user == null)
		{
			// A missing user gives null here, where SetMailErrorAsync throws instead.
			return null;
		}
		user = user.SetPrimaryTeamId(primaryTeamId);
		await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		return user;
	}

	public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.UnlockUserAsync");
		// The cast throws InvalidCastException for any source that is not a ManicTimeUser.
		var manicTimeUser = (ManicTimeUser)user;
		if (String.IsNullOrEmpty(manicTimeUser.LockSecret)
			|| String.IsNullOrEmpty(manicTimeUser.Password)
			|| String.IsNullOrEmpty(manicTimeUser.Token)
			|| String.IsNullOrEmpty(manicTimeUser.CookieSecret))
		{
			throw new ArgumentException("UnlockUser arguments are missing.");
		}

		// This lookup uses CancellationToken.None, so the caller's token cannot cancel it; only
		// the save below can be cancelled.
		var current = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
		// Null means no matching user, no stored lock secret, or a different secret; stored "a"
		// and supplied "b" gives null.
		if (current is not { LockSecret: not null }||current.LockSecret != manicTimeUser.LockSecret)
		{
			return null;
		}

		// Only the hash of the password is passed to Unlock, not the plain text.
		var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
		var token = manicTimeUser.Token.FromBase64();
		var cookieSecret = manicTimeUser.CookieSecret.FromBase64();
		var unlocked = current.Unlock(passwordHash, token, cookieSecret);
		await _userDatabase.SaveAsync(unlocked, cancellationToken).ConfigureAwait(false);
		return unlocked;
	}

	public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
		
		var auth = _globalAppSettings.GetSnapshot().AuthenticationType();
		
		// Any authentication type other than "Windows" gives null, and the method returns with no
		// change.
		WindowsUser? windowsUser = auth == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
		if (windowsUser == null)
		{
			return;
		}
		
		// Waits up to 30 seconds for details; a null result leaves name null.
		var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
		var name = userDetails?.Name;
		// A save happens only if the username changed or the found name differs; same username
		// with name "Ann B" and display name "Ann" is saved.
		if ((name == null || user.DisplayName == name) && user.Username == windowsUser.Username)
		{
			return;
		}

		// Falling back to the current display name keeps it when only the username changed.
		await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
	}
}
