/*
 * Covers bulk user lookup or creation, a licence seat check, locking a user with a hashed secret,
 * and clearing references held by users marked as deleted. Reads go through the user database with
 * queries copied from a base query by `with`, and every call is awaited one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Data;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		/// <summary>
		/// Sources are handled one by one in input order, so the array keeps that order; if one
		/// call throws, the method ends without returning any of the users.
		/// </summary>
		public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
			var users = new List<ServerUser>();

			foreach (var user in userSources)
			{
				var userResult = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
				users.Add(userResult.ServerUser);
			}

			return users.ToArray();
		}

		public async Task<bool> HasAnyUserRecordsAsync(CancellationToken cancellationToken)
		{
			var license = _licenseReader.GetLicense();
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with
			{
				IncludeArchived = false,
			}, cancellationToken).ConfigureAwait(false);

			// With no licence, the limit falls back to 1, so this is true only when there are no
			// unarchived users; with 5 seats and 3 users it is true.
			return users.Length < (license?.LicenseReference.Quantity ?? 1);
		}

		public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using var task = Profiler.Task("UserService.LockUserAsync");
			var manicTimeUser = (ManicTimeUser)user;
			if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
				throw new ArgumentException("LockUser arguments are missing.");

			var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
			// Throws when more than one user shares the type and key, and returns null when there
			// is none.
			var serverUser = serverUsers.SingleOrDefault();
			if (serverUser == null)
				return null;

			// Only the secret's hash is stored, and the caller gets the user as saved.
			var updatedServerUser = serverUser.Lock(manicTimeUser.LockSecret.Hash());
			return await _userDatabase.SaveAsync(updatedServerUser, cancellationToken).ConfigureAwait(false);
		}

		public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
		{
			using var task = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
			var allDeletedUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with
			{
				IncludeMarkedAsDeleted = true
			}, cancellationToken).ConfigureAwait(false);

			// The query also returns users not marked as deleted, so this filter keeps only the
			// deleted ones.
			foreach (var user in allDeletedUsers.Where(a => a.Deleted))
				await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}
}
