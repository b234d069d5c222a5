/*
 * Cleans up and resets user records in the user database. RenameDuplicateUsernames finds usernames
 * shared by more than one user, ignoring case, and renames all but one holder of each. The two
 * reset methods look a user up by type and key, hash the new password with the password hasher,
 * take SHA-256 hashes of the token and cookie secret, and save the updated user. Both return null
 * when no user matches. Each method runs inside a profiling task.
 */
using Oblatix.ManicTime.Server.Utilities;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings.AppSettings;
using Oblatix.ManicTime.Shared.Core;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Shared.Profiling.Profiler;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using var _ = Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}");
			var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			// Users with a null username are skipped, and groups with a single member are dropped,
			// so only real clashes reach the loop; "Ann" and "ann" fall into one group.
			var usersByDuplicateUsername = allUsers
				.Where(x => x.Username is not null)
				.GroupBy(x => x.Username!, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(x => x.Key, x => x.ToArray())
				.Where(x => x.Value.Length > 1);

			foreach (var (serverUsername, usersWithServerUsername) in usersByDuplicateUsername)
			{
				// Under Windows authentication, the record whose key matches the Windows user
				// found for that name keeps the username. Otherwise, or when no record matches,
				// the first record in the group keeps it.
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
					? _windowsUserFinder.Find(serverUsername)
					: null;
				var activeUser = windowsUser is not null
					? usersWithServerUsername.SingleOrDefault(x => x.UserKey == windowsUser.UserKey)
					   ?? usersWithServerUsername[0]
					: usersWithServerUsername[0];
				var i = 0;
				foreach (var user in usersWithServerUsername.Where(x => x != activeUser))
				{
					// Suffixes follow loop order: the first extra "ann" becomes "ann_old", the
					// next "ann_old1", then "ann_old2".
					var newUsername = $"{user.Username}_old{(i == 0 ? "" : i.ToString())}";
					await _userDatabase.SaveAsync(user.Update(username: newUsername, displayName: user.DisplayName, userKey: user.UserKey), cancellationToken).ConfigureAwait(false);
					ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
					i++;
				}
			}
		}

		public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var _ = Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}");
			// All four values must be non-empty, or an ArgumentException is thrown before the
			// database is read.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
				string.IsNullOrEmpty(manicTimeUser.Password) ||
				string.IsNullOrEmpty(manicTimeUser.Token) ||
				string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				throw new ArgumentException("ResetPassword arguments are missing.");

			var users = await _userDatabase
				.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, userKey: manicTimeUser.UserKey), cancellationToken)
				.ConfigureAwait(false);
			// SingleOrDefault throws when the query returns more than one user.
			var currentUser = users.SingleOrDefault();
			// Returns null when there is no user, no pending reset secret, or the caller's secret
			// differs from the GetUrlSafeSha256Hash of the stored one.
			if (currentUser?.PasswordResetSecret is null || currentUser.PasswordResetSecret.GetUrlSafeSha256Hash() != manicTimeUser.PasswordResetSecret)
				return null;
			var passwordInfo = _passwordHasher.HashPassword(manicTimeUser.Password);
			var token = manicTimeUser.Token.GetSha256Hash();
			var cookie = manicTimeUser.CookieSecret.GetSha256Hash();
			var result = currentUser.ResetPassword(passwordInfo, token, cookie);
			return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Works like ResetPasswordAsync but needs no reset secret, so any matching user gets new
		/// credentials.
		/// </summary>
		public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var _ = Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");
			if (string.IsNullOrEmpty(manicTimeUser.Password) ||
				string.IsNullOrEmpty(manicTimeUser.Token) ||
				string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				throw new ArgumentException("ResetPasswordHard arguments are missing.");

			var users = await _userDatabase
				.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, userKey: manicTimeUser.UserKey), cancellationToken)
				.ConfigureAwait(false);
			var currentUser = users.SingleOrDefault();
			if (currentUser is null)
				return null;
			var passwordInfo = _passwordHasher.HashPassword(manicTimeUser.Password);
			var token = manicTimeUser.Token.GetSha256Hash();
			var cookie = manicTimeUser.CookieSecret.GetSha256Hash();
			var result = currentUser.ResetPasswordHard(passwordInfo, token, cookie);
			return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
		}
	}
}
