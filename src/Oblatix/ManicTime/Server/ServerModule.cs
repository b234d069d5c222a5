using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Leave;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Registers the server's services beside LicensingModule and MyTimelinesModule.
/// </summary>
public class ServerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Settings and the current user context.
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerLifetimeScope();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<CurrentUserContext>().As<IUserContextScopeFactory>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();

        // Stores.
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();

        // Windows users: the domain on Windows, the stand-in accounts file elsewhere.
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        }
        else
        {
            builder.RegisterType<WindowsAccountDirectory>().SingleInstance();
            builder.RegisterType<StandInWindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        }

        // Users.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().SingleInstance();
        builder.RegisterType<VisibleUsersChecker>().SingleInstance();

        // Licensing.
        builder.RegisterType<LicenseReader>().AsSelf().As<ILicenseReader>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();

        // Timelines and tags.
        builder.RegisterType<ActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ErrorHelper>().SingleInstance();

        // UI requests.
        builder.RegisterType<RequestTypeCache>().SingleInstance();
    }
}
