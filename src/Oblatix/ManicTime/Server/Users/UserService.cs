using Autofac.Core;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Reports;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Constants;
using Oblatix.ManicTime.Shared.HandleExceptions;
using Oblatix.ManicTime.Shared.Leave;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Notifications;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Mime;
using System.Reactive.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly ILicenseReader _licenseReader;
        private readonly AsyncLockWithKey _getOrCreateUserLock =
            new(true);

        public UserService(IUserDatabase userDatabase,
           ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
           LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
           PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
           TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _licenseReader = serviceProvider.GetRequiredService<ILicenseReader>();
        }

        public bool CanEditUsers => true;

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Deleting user...");

            await _leaveService.ReAssignLeaveRequestsToManagersAsync(userId, cancellationToken);
            await _leaveService.DeleteLeaveRequestsSubmittedByUserAsync(userId, cancellationToken);
            await _leaveService.DeleteAnnualLeaveByUserAsync(userId, cancellationToken);
            await _leaveService.DeleteTeamManagerRemindersAsync(userId, cancellationToken);

            await _timelineService.CheckUsersTimelinesAsync(async cancellationToken =>
            {
                var timeline = await GetCurrentUsersTimelineAsync(cancellationToken);
                if (timeline is not null)
                {
                    await _timelineService.DeleteTimelineAndTimelineItemsAsync(timeline.Id, cancellationToken);
                }
            },
            cancellationToken);

            var user = await GetAsync(userId, cancellationToken);
            await _userDatabase.DeleteAsync(userId, cancellationToken);
            await RemoveAllDeletedUserReferencesAsync(cancellationToken);
            ClearCachedUserTokens(user);

            _logger.LogInformation("Deleted user");
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting sync of user names from Active Directory...");

            foreach (var user in await _userDatabase.GetAllAsync())
            {
                try
                {
                    string username = user.Username;
                    string existingUserWithName;

                    try
                    {
                        PrincipalContext ctx;
                        if (!string.IsNullOrEmpty(user.Credentials) && !string.IsNullOrEmpty(user.Domain))
                        {
                            string[] credentials = user.Credentials.Split('|');
                            ctx = new PrincipalContext(ContextType.Domain, user.Domain, credentials[0], credentials[1]);
                        }
                        else
                        {
                            ctx = new PrincipalContext(ContextType.Domain);
                        }
                        using var _ = ctx;

                        SecurityIdentifier sid = new SecurityIdentifier(user.SID);
                        UserPrincipal existingUser = UserPrincipal.FindByIdentity(ctx, IdentityType.Sid, sid.ToString());

                        if (existingUser == null)
                        {
                            existingUser =
                                UserPrincipal.FindByIdentity(ctx, IdentityType.UserPrincipalName, $"{username}@{user.Domain}") ??
                                UserPrincipal.FindByIdentity(ctx, IdentityType.Name, username) ??
                                UserPrincipal.FindByIdentity(ctx, IdentityType.DistinguishedName, $"CN={username},DC={user.Domain}");
                        }

                        if (existingUser != null)
                        {
                            string currentUsername = existingUser.UserPrincipalName;
                            string existingUserSid = existingUser.Sid.ToString();
                            if (existingUserSid != user.SID)
                            {
                                await _userDatabase.ChangeUserSIDAsync(user.Id, existingUserSid, cancellationToken);
                            }

                            existingUser.Dispose();
                            existingUser = UserPrincipal.FindByIdentity(ctx, IdentityType.Sid, existingUserSid);
                            if (existingUser != null)
                            {
                                currentUsername = existingUser.UserPrincipalName;
                            }

                            existingUserWithName = await GetUserWithNameAsync(currentUsername, cancellationToken);

                            if (existingUser != null &&
                                (string.IsNullOrEmpty(existingUserWithName) ||
                                (existingUserWithName == username && existingUser.UserPrincipalName != username)))
                            {
                                var usernameParts = currentUsername != null ? currentUsername.Split('@') : new string[] { currentUsername, user.Domain };
                                var mainUsername = usernameParts[0];
                                var domainName = usernameParts[1];

                                if (!string.IsNullOrEmpty(mainUsername) &&
                                    mainUsername != username &&
                                    username.Contains(mainUsername + "_"))
                                {
                                    if (!string.IsNullOrEmpty(domainName) && user.Domain != domainName)
                                    {
                                        await _userDatabase.ChangeUserDomainAsync(user.Id, domainName, cancellationToken);
                                    }

                                    if (user.Username != mainUsername)
                                    {
                                        await _timelineService.AssignNewUsernameNameInTimelinesAsync(user, mainUsername, null, cancellationToken);
                                    }
                                }
                            }

                            existingUser?.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Failed checking AD information for user: {user.Username} Message: {ex.Message}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed checking AD information for user");
                }
            }

            _logger.LogInformation("Completed sync of user names from Active Directory");
        }
    }
}
