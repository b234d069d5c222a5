/*
 * Handles user removal and password-reset requests against the user database. Delete loads a user
 * by id, saves a deleted copy and passes that saved copy on so the user's references can be
 * removed. Two helpers each clean up one kind of user data: one strips the user's custom work
 * times from the global app settings, the other deletes timelines the user owns.
 * ForgetPasswordAsync records a protected reset secret and date on an unlocked user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.OpenIdConnect;
using Oblatix.ManicTime.Server.Authentication.PasswordPolicy;
using Oblatix.ManicTime.Server.Datasets;
using Oblatix.ManicTime.Server.Email;
using Oblatix.ManicTime.Server.Experimental;
using Oblatix.ManicTime.Server.Myths;
using Oblatix.ManicTime.Server.SchemaVersion;
using Oblatix.ManicTime.Server.SchemaVersion.V3_0;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Activities;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Client;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Persistence;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Protection;
using Oblatix.ManicTime.Shared.Repositories;
using Oblatix.ManicTime.Shared.Rules;
using Oblatix.ManicTime.Shared.Rules.Impl;
using Oblatix.ManicTime.Shared.RuleSets;
using Oblatix.ManicTime.Shared.Settings.Work;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.UserSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Returns without error when no user has the id or the user is already deleted, so
        /// repeated calls do nothing after the first.
        /// </summary>
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                .ConfigureAwait(false);

            // SingleOrDefault throws if the query ever yields more than one user for the id.
            var user = users.SingleOrDefault();
            if (user == null || user.Deleted)
                return;

            // The copy returned by SaveAsync, not the unsaved result of user.Delete(), is what
            // reference removal receives.
            var deletedUser = await _userDatabase.SaveAsync(user.Delete(), cancellationToken)
                .ConfigureAwait(false);
            await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
        }

        private async Task RemoveUserCustomWorkTimesAsync(int userId, CancellationToken cancellationToken)
        {
            var globalAppSettings = _globalAppSettings.GetSnapshot();
            // Both branches do the same removal. Only the updater differs: GetUpdaterAsync when
            // OpenIdConnect authentication and multitenancy are both on, and the global-scope
            // updater otherwise.
            if (globalAppSettings.AuthenticationType() == "OpenIdConnect" &&
                globalAppSettings.MultitenancyEnabled())
            {
                // The updater is acquired with CancellationToken.None, while the commit below
                // still honours the caller's token.
                using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
                var customWorkTimes = updater.GetWorkTimeCustomWorkTime();
                var customWorkTimesOfUser = customWorkTimes.Where(wt => wt.UserId == userId).ToArray();
                // Nothing is committed when the user has no custom work times, so the settings are
                // left untouched.
                if (customWorkTimesOfUser.Any())
                {
                    customWorkTimes.RemoveRange(customWorkTimesOfUser);
                    updater.SetWorkTimeCustomWorkTime(customWorkTimes);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                var customWorkTimes = updater.GetWorkTimeCustomWorkTime();
                var customWorkTimesOfUser = customWorkTimes.Where(wt => wt.UserId == userId).ToArray();
                if (customWorkTimesOfUser.Any())
                {
                    customWorkTimes.RemoveRange(customWorkTimesOfUser);
                    updater.SetWorkTimeCustomWorkTime(customWorkTimes);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Every timeline is fetched and filtered by OwnerId here. Matches are then deleted one
            // after another, each with the reason "DeleteUser".
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var userTimelines = timelines.Where(tm => tm.OwnerId == userId);
            foreach (var timeline in userTimelines)
                await _timelineService
                    .DeleteTimelineAsync(timeline.TimelineKey, reason: "DeleteUser", null, cancellationToken)
                    .ConfigureAwait(false);
        }

        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();
            // Both the secret and the date are required. A missing one throws before any database
            // access.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
                throw new ArgumentException("ForgetPassword arguments are missing.");

            // The user is looked up by user type and key rather than by id.
            var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);

            var user = users.SingleOrDefault();
            if (user == null)
                return null;

            // A user with a non-empty LockSecret gets null, the same result as an unknown user, so
            // callers cannot tell the two cases apart.
            if (!string.IsNullOrEmpty(user.LockSecret))
                return null;

            // The reset secret is passed through ResetSecretProtector before being stored. Reading
            // .Value is safe because a null date was rejected above.
            var userWithForgetPassword = user.ForgetPassword(
                ResetSecretProtector.Protect(manicTimeUser.PasswordResetSecret),
                manicTimeUser.PasswordResetDate.Value);
            return await _userDatabase.SaveAsync(userWithForgetPassword, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
