/*
 * Removes every stored reference to a server user, then deletes the user record itself. The steps
 * run in a fixed order. First, inside a scope that runs as this user, it clears timelines, server
 * role memberships, leaves, notifications and annual leaves. When multitenancy is enabled, this
 * stage also clears tenant-wide leave types, tag combination lists and assignments. After that
 * scope closes, it prunes team membership, custom work time data, screenshots and user-scoped app
 * settings, and, without multitenancy, the user's assignments.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Servers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <inheritdoc />
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllUserReferences)))
            {
                // The scope carries this user's settings scopes with no authorization token. It is
                // disposed before the team cleanup, so every later step runs in the caller's own
                // context.
                using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId))))
                {
                    await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                    await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

                    await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                    // All annual leaves are loaded and filtered in memory. A leave whose UserIds
                    // contains this user is deleted whole, even when other users are listed in it.
                    var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                        .Where(x => x.UserIds.Contains(user.UserId))
                        .ToArray();

                    foreach (var leave in annualLeaves)
                    {
                        // Each delete passes CancellationToken.None, so cancellation is not passed
                        // into these deletes.
                        await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
                    }

                    // This branch and the one below are mutually exclusive. Here all assignments
                    // are deleted, while the other branch deletes only rows whose UserId matches.
                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                        using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                        updater.DeleteAll();
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    // Only teams that actually list the user are saved, so other teams are not
                    // rewritten.
                    if (team.Members.Any(x => x.UserId == user.UserId))
                    {
                        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                    }
                }

                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await RemoveUserCustomWorkTimesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

                // The updater covers only the "User" scope keyed by this user's id. Every root key
                // is deleted, then the changes are committed once.
                using (var updater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken).ConfigureAwait(false))
                {
                    foreach (var key in updater.GetAllRootKeys())
                    {
                        updater.Delete(key);
                    }

                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                if (!_multitenancySettings.Enabled)
                {
                    using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    updater.DeleteRange(x => x.UserId == user.UserId);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // The user row is deleted last. If any earlier step throws, the user record
                // remains.
                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
