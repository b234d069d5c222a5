using System.Net.Http.Headers;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Persistence;
using Oblatix.ManicTime.Shared.Settings.Work;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;

namespace Server.Tests;

/// <summary>
/// Each test saves users into a fresh host. Ids are given in save or sign-in order, starting at 1.
/// </summary>
public class UserTests
{
    private static async Task<ServerUser> SaveAsync(TestHost host, ServerUser user) =>
        await host.Resolve<IUserDatabase>().SaveAsync(user, default);

    /// <summary>
    /// Sorted by enum value, so a given set always gives the same string. The expected strings show
    /// Update sorting before Delete.
    /// </summary>
    private static string Ops(IEnumerable<ServerUserOperation> operations) => string.Join(",", operations.Order());

    private static Task<ServerUser?> FindAsync(TestHost host, int userId) =>
        host.Resolve<IUserDatabase>().GetUserByUserIdAsync(userId, default);

    [Fact]
    public async Task SignInCreatesTheFirstUserActiveAndLaterOnesArchivedWithoutLicence()
    {
        await using var host = await TestHost.StartAsync();

        // The middleware signs in on any path; no [Authorize] controller is reached from the test host.
        await host.SendAsync(HttpMethod.Get, "/any");
        // A wrong password must not create a user, so only the administrator exists afterwards.
        var wrong = host.Request(HttpMethod.Get, "/any");
        wrong.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("EXAMPLE\\plain:nope"u8.ToArray()));
        await host.Http.SendAsync(wrong);
        Assert.Single(await host.Resolve<IUserDatabase>().GetAllAsync());
        await host.SendAsync(HttpMethod.Get, "/any", TestHost.PlainAccount);

        var users = await host.Resolve<IUserDatabase>().GetAllAsync();
        // Without a stored licence only the first user is active. The plain account, signing in
        // second, is stored archived.
        Assert.Equal(new[] { (1, "Admin User", false), (2, "Plain User", true) }, users.Select(u => (u.UserId, u.DisplayName, u.Archived)));
        var service = host.Resolve<UserService>();
        // With one active user, the count is already at the limit.
        Assert.False(await service.IsUserCountBelowLicenseLimitAsync());
        Assert.False(await service.HasAnyUserRecordsAsync(default));
        Assert.Equal(users[0], await service.GetAsync(host.Resolve<IWindowsUserFinder>().Find(TestHost.AdminAccount)!, default));
        // Existing users are returned as they are, and none is created.
        Assert.Equal(users, await service.GetOrCreateUsersAsync([.. users.Select(u => host.Resolve<IWindowsUserFinder>().Find(u.Username!)!)], default));
    }

    [Fact]
    public async Task LocalUserIsCreatedArchivedPastTheLimitAndLockedAndUnlockedWithTheStoredSecret()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Resolve<UserService>();

        Assert.True(await service.IsUserCountBelowLicenseLimitAsync());
        var first = await service.CreateUserAsync(service.CreateUserSource("ann@example.com", "Ann", lockSecret: "lock-1"));
        var second = await service.CreateUserAsync(service.CreateUserSource("ben@example.com", "Ben", lockSecret: "lock-2"));
        // The same limit applies as for sign-in: the first local user is active and the second
        // archived.
        Assert.Equal((false, true), (first.Archived, second.Archived));
        // The lock secret is stored hashed.
        Assert.Equal("lock-1".Hash(), first.LockSecret);
        // The user name of a local user must be an e-mail address.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(service.CreateUserSource("not-an-address", lockSecret: "x")));
        // A local user unknown to the database is not created here.
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.GetOrCreateUserAsync(service.CreateUserSource("new@example.com"), default));

        await service.SetMailErrorAsync(first.UserId, "mailbox full", default);
        Assert.Equal("mailbox full", (await FindAsync(host, first.UserId))!.MailError);

        // The secret given is compared as it is with the stored hash, so the raw secret fails and
        // its hash succeeds.
        Assert.Null(await service.UnlockUserAsync(service.CreateUserSource("ann@example.com", null, "pw", "dG9r", "Y29v", lockSecret: "lock-1"), default));
        var unlocked = await service.UnlockUserAsync(service.CreateUserSource("ann@example.com", null, "pw", "dG9r", "Y29v", lockSecret: "lock-1".Hash()), default);
        // Unlocking clears the lock secret and sets a password.
        Assert.Null(unlocked!.LockSecret);
        Assert.NotNull(unlocked.Password);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(first.UserId, "again", default));

        var locked = await service.LockUserAsync(service.CreateUserSource("ann@example.com", lockSecret: "lock-3"), default);
        Assert.Equal("lock-3".Hash(), locked.LockSecret);
        // A locked user gets no password reset.
        Assert.Null(await service.ForgetPasswordAsync(new ManicTimeUser("ann@example.com", null, null, null, null, null, "reset"), default));
    }

    [Fact]
    public async Task PasswordIsResetOnlyWithTheHashOfTheStoredResetSecretAndResetsExpireAfterADay()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Resolve<UserService>();
        var user = await SaveAsync(host, ServerUser.CreateNew("ManicTime", "cid@example.com", "cid@example.com", "Cid"));

        var forgotten = await service.ForgetPasswordAsync(new ManicTimeUser("cid@example.com", null, null, null, null, null, "reset"), default);
        // The stored reset secret is not the one passed in.
        Assert.NotEqual("reset", forgotten.PasswordResetSecret);
        var withRawSecret = new ManicTimeUser("cid@example.com", null, "pw", "tok", "cookie", null, "reset");
        // The raw secret is refused. A reset must present the URL-safe SHA-256 hash of the stored
        // secret.
        Assert.Null(await service.ResetPasswordAsync(withRawSecret, default));
        var withHash = new ManicTimeUser("cid@example.com", null, "pw", "tok", "cookie", null, forgotten.PasswordResetSecret!.GetUrlSafeSha256Hash());
        var reset = await service.ResetPasswordAsync(withHash, default);
        // The token is kept as its SHA-256 hash, and a finished reset clears the reset secret.
        Assert.Equal(("tok".GetSha256Hash(), null), (reset.TokenHash, reset.PasswordResetSecret));

        // A hard reset needs no reset secret and still replaces the password.
        var hard = await service.ResetPasswordHardAsync(new ManicTimeUser("cid@example.com", null, "pw2", "tok2", "cookie2", null, null), default);
        Assert.Equal("tok2".GetSha256Hash(), hard.TokenHash);
        Assert.NotEqual(reset.Password, hard.Password);

        // A reset started 23 hours ago is kept and one started 25 hours ago is removed, so the
        // cut-off lies between the two.
        var other = await SaveAsync(host, ServerUser.CreateNew("ManicTime", "dan@example.com", "dan@example.com", "Dan").ForgetPassword("p", DateTime.Now.AddHours(-23)));
        // hard is the same user as user, so this is the reset expected to go.
        await SaveAsync(host, hard.ForgetPassword("p", DateTime.Now.AddHours(-25)));
        await service.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Null((await FindAsync(host, user.UserId))!.PasswordResetSecret);
        Assert.Equal("p", (await FindAsync(host, other.UserId))!.PasswordResetSecret);

        await service.ChangeUserEmailAsync(user.UserId, "cid@example.org");
        var changed = await FindAsync(host, user.UserId);
        Assert.Equal(("cid@example.org", "Cid"), (changed!.Username, changed.DisplayName));
        // Changing the e-mail also changes the stored token hash.
        Assert.NotEqual(hard.TokenHash, changed.TokenHash);
    }

    [Fact]
    public async Task UserStateChangesAndNamesFromTheDirectory()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Resolve<UserService>();
        var plain = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-1-5-21-1-1-1-1002", "plain", "Old name"));
        // Two user names that differ only in case.
        var twin = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-1-5-21-9", "PLAIN", "Twin"));

        // The team id is set as given, though no team 7 exists.
        Assert.Equal(7, (await service.SetPrimaryTeamAsync(plain.UserId, 7, default))!.PrimaryTeamId);
        Assert.True((await service.DeactivateAsync(plain, default)).Deactivated);
        Assert.True((await FindAsync(host, plain.UserId))!.Deactivated);
        var stored = File.ReadAllText(Path.Combine(host.DataFolder, "Users.json"));
        // Deactivating a user not in the database, or a known user under an unknown id, must leave
        // Users.json exactly as it was.
        await service.DeactivateAsync(ServerUser.CreateNew("Windows", "S-8", "unknown", "Unknown"), default);
        await service.DeactivateAsync(plain with { UserId = 99 }, default);
        Assert.Equal(stored, File.ReadAllText(Path.Combine(host.DataFolder, "Users.json")));
        Assert.True((await service.ArchiveDomainUserAsync(twin))!.Deactivated);

        await service.RenameDuplicateUsernames(default);
        // The later-saved duplicate is renamed with "_old", and the first keeps its name.
        Assert.Equal(["plain", "PLAIN_old"], (await host.Resolve<IUserDatabase>().GetAllAsync()).Select(u => u.Username));
        await service.RenameDuplicateUsernamesAsync(default);

        // The SID matches the plain account in the accounts file, so the user name and display
        // name come from there.
        await service.UpdateNameFromActiveDirectory((await FindAsync(host, plain.UserId))!, default);
        Assert.Equal(("EXAMPLE\\plain", "Plain User"), ((await FindAsync(host, plain.UserId))!.Username, (await FindAsync(host, plain.UserId))!.DisplayName));
        await service.UpdateNamesFromActiveDirectoryAsync([(await FindAsync(host, plain.UserId))!], default);
        // The list form also fills in the e-mail.
        Assert.Equal("plain@example.com", (await FindAsync(host, plain.UserId))!.Email);
    }

    [Fact]
    public async Task AdministratorsMayChangeEveryActiveUserAndOthersOnlyThemselves()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Resolve<UserService>();
        var admin = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-1", "admin", "Admin"));
        var plain = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-2", "plain", "Plain"));
        // Saved already deactivated, so nobody gets any operation on it.
        var gone = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-3", "gone", "Gone").Deactivate());
        ServerUser[] all = [admin, plain, gone];

        var byAdmin = await service.GetAllowedOperationsAsync(all, admin.UserId);
        // The first saved user may update and delete every active user, itself included. The
        // second may only update itself.
        Assert.Equal(["Update,Delete", "Update,Delete", ""], all.Select(u => Ops(byAdmin[u.UserId])));
        var byPlain = await service.GetAllowedOperationsAsync(all, plain.UserId);
        Assert.Equal(["", "Update", ""], all.Select(u => Ops(byPlain[u.UserId])));
        // An unknown current user gets an empty map.
        Assert.Empty(await service.GetAllowedOperationsAsync(all, 99));
        // Without a grant, plain may not update admin.
        Assert.False(await service.CheckAllowedOperationsAsync(admin, plain.UserId, ServerUserOperation.Update));

        // Edit access from plain over admin allows Update but still not Delete.
        await host.Resolve<IUserDatabase>().SetUserEditAccessPermissionsAsync(plain.UserId, [admin.UserId], default);
        Assert.True(await service.CheckAllowedOperationsAsync(admin, plain.UserId, ServerUserOperation.Update));
        Assert.False(await service.CheckAllowedOperationsAsync(admin, plain.UserId, ServerUserOperation.Delete));
    }

    /// <summary>
    /// Row by row: a user may update but not delete itself, an archived or Windows user may only be
    /// deleted, and a deleted user allows nothing.
    /// </summary>
    [Theory]
    [InlineData("ManicTime", false, false, 2, "Update,Delete")]
    [InlineData("ManicTime", false, false, 1, "Update")]
    [InlineData("ManicTime", true, false, 2, "Delete")]
    [InlineData("Windows", false, false, 2, "Delete")]
    [InlineData("ManicTime", false, true, 2, "")]
    public async Task OperationsOnAUserFollowItsStateAndTheSignIn(string userType, bool archived, bool deleted, int currentUserId, string expected)
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Resolve<UserService>();
        await SaveAsync(host, ServerUser.CreateNew("Windows", "S-1", "admin", "Admin"));
        // Built in memory with id 1 and never saved. Only the administrator is in the database.
        var user = ServerUser.CreateNew(userType, "key", "name", "Name") with { UserId = 1, Archived = archived, Deleted = deleted };

        var operations = (await service.GetUsersAllowedOperationsAsync(currentUserId, [user], default))[1];

        Assert.Equal(expected, Ops(operations));
        // The single check must agree with the list for Delete.
        Assert.Equal(expected.Contains("Delete"), await service.CanPerformOperationAsync(user, ServerUserOperation.Delete, currentUserId));
    }

    [Fact]
    public async Task DeletingAUserRemovesEverythingThatRefersToIt()
    {
        await using var host = await TestHost.StartAsync();
        var service = host.Resolve<UserService>();
        var configuration = host.Resolve<IConfiguration>();
        var admin = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-1", "admin", "Admin"));
        var user = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-2", "plain", "Plain"));
        var manager = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-3", "boss", "Boss"));
        await host.Resolve<TeamDatabase>().SaveAsync(new Team(0, "Team", [new(user.UserId, []), new(manager.UserId, [Operation.ViewUsers]), new(admin.UserId, [Operation.ViewUsers])]), default);
        await host.Resolve<ITimelineService>().SaveTimelineAsync(new Timeline { TimelineKey = "t", OwnerId = user.UserId }, default);
        await host.Resolve<IUserDatabase>().SetUserViewAccessPermissionsAsync(user.UserId, [1], default);
        await host.Resolve<IUserDatabase>().SetCustomWorkTimeSettingsAsync(user.UserId, new { Hours = 6 }, default);
        using (var updater = await host.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            // The user is listed twice, so removal must drop every entry and not just the first.
            updater.SetWorkTimeCustomWorkTime([new() { UserId = user.UserId }, new() { UserId = admin.UserId }, new() { UserId = user.UserId }]);
            await updater.CommitAsync(default);
        }
        // Request 1 is the user's and request 2 the administrator's, both with the manager as the
        // third value.
        new JsonStore<LeaveRequest>(configuration, "LeaveRequests").Update(r => r.AddRange([new(1, user.UserId, manager.UserId), new(2, admin.UserId, manager.UserId)]));
        using (var updater = await host.Resolve<GlobalAppSettings>().GetUpdaterAsync(SettingsScopesFactory.Create(user.UserId), null, default))
        {
            updater.Set("Color", "red");
            await updater.CommitAsync(default);
        }

        // Delete keeps the record, marked deleted, but removes the user's timelines and custom
        // work time at once.
        await service.Delete(user.UserId, default);
        Assert.True((await host.Resolve<IUserDatabase>().GetAllAsync())[1].Deleted);
        Assert.Empty(await host.Resolve<ITimelineService>().GetTimelinesAsync(default));
        Assert.Null(await host.Resolve<IUserDatabase>().GetCustomWorkTimeSettingsAsync(user.UserId, default));
        // A reference added after deletion is removed by RemoveAllDeletedUserReferencesAsync.
        await host.Resolve<IUserDatabase>().SetUserEditAccessPermissionsAsync(user.UserId, [1], default);
        await service.RemoveAllDeletedUserReferencesAsync(default);
        Assert.False(await host.Resolve<IUserDatabase>().IsAllowedToEditForOtherUsersAsync(user.UserId, default));

        await service.RemoveAllUserReferences((await host.Resolve<IUserDatabase>().GetAllAsync())[1], default);
        // By now the user's record, team membership, per-user settings and both of its custom work
        // time entries are gone.
        Assert.Equal([admin.UserId, manager.UserId], (await host.Resolve<IUserDatabase>().GetAllAsync()).Select(u => u.UserId));
        Assert.Equal(2, (await host.Resolve<TeamDatabase>().GetAllAsync(default))[0].Members.Length);
        Assert.Null(host.Resolve<GlobalAppSettings>().GetSnapshot(SettingsScopesFactory.Create(user.UserId)).Get<string>("Color"));
        Assert.Equal([admin.UserId], host.Resolve<GlobalAppSettings>().GetSnapshot().Get<List<CustomWorkTime>>("WorkTimeCustomWorkTime")!.Select(w => w.UserId));
        // UserValues.json stores user ids as quoted strings.
        Assert.DoesNotContain($"\"{user.UserId}\"", File.ReadAllText(Path.Combine(host.DataFolder, "UserValues.json")));

        await service.DeleteAsync(manager.UserId, default);
        // DeleteAsync removes the record at once.
        Assert.Null(await FindAsync(host, manager.UserId));
        // Only the administrator's request is left, with its manager cleared rather than the
        // request removed.
        Assert.Equal([new LeaveRequest(2, admin.UserId, null)], new JsonStore<LeaveRequest>(configuration, "LeaveRequests").Read());
    }

    [Fact]
    public async Task ARemovedUsersIdIsNotGivenAgain()
    {
        // The roles file names ids 1 and 2 before any user exists.
        await using var host = await TestHost.StartAsync(folder => File.WriteAllText(Path.Combine(folder, "ServerRoles.json"),
            """[{ "Name": "Administrator", "Operations": ["ViewUsers"], "MemberUserIds": [1, 2] }]"""));
        await host.SendAsync(HttpMethod.Get, "/any");
        var boss = await SaveAsync(host, ServerUser.CreateNew("Windows", "S-9", "boss", "Boss"));
        await host.Resolve<TeamDatabase>().SaveAsync(new Team(0, "Team", [new(1, []), new(boss.UserId, [Operation.ViewUsers])]), default);

        // Boss held id 2, which both the roles file and the team refer to.
        await host.Resolve<UserService>().DeleteAsync(boss.UserId, default);
        await host.SendAsync(HttpMethod.Get, "/any", TestHost.PlainAccount);

        var plain = (await host.Resolve<IUserDatabase>().GetAllAsync()).Single(u => u.DisplayName == "Plain User");
        // Plain signs in after the deletion and gets 3, not the freed 2, so it inherits neither
        // the role nor the team place.
        Assert.Equal(3, plain.UserId);
        Assert.Empty(await host.Resolve<ServerRoleDatabase>().GetRolesOfUserAsync(plain.UserId, default));
        Assert.DoesNotContain((await host.Resolve<TeamDatabase>().GetAllAsync(default))[0].Members, m => m.UserId == plain.UserId);
    }

    /// <summary>
    /// With multitenancy on, user 1 sees only itself. Boss sees itself and the team member, and
    /// plain sees only itself.
    /// </summary>
    [Theory]
    [InlineData(1, false, "1,2,3")]
    [InlineData(3, false, "2,3")]
    [InlineData(2, false, "2")]
    [InlineData(1, true, "1")]
    public async Task UsersSeeEveryoneWithViewUsersTheirManagedTeamMembersOrThemselves(int currentUserId, bool multitenancy, string expected)
    {
        await using var host = await TestHost.StartAsync();
        var users = new List<ServerUser>();
        foreach (var name in new[] { "admin", "plain", "boss" })
        {
            users.Add(await SaveAsync(host, ServerUser.CreateNew("Windows", "S-" + name, name, name)));
        }

        // Users are 1 admin, 2 plain and 3 boss, and boss is the team member with ViewUsers.
        await host.Resolve<TeamDatabase>().SaveAsync(new Team(0, "Team", [new(2, []), new(3, [Operation.ViewUsers])]), default);
        using (var updater = await host.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("MultitenancyEnabled", multitenancy);
            await updater.CommitAsync(default);
        }

        // Not TestHost.RunAsAsync: the user context that an async method sets is gone when it returns.
        var token = await host.Resolve<ServerRoleDatabase>().GetAuthorizationTokenAsync(users[currentUserId - 1], default);
        using (host.Resolve<IUserContextScopeFactory>().Create(new UserContext(users[currentUserId - 1], token, [])))
        {
            var checker = host.Resolve<VisibleUsersChecker>();
            Assert.Equal(expected, string.Join(",", (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(u => u.UserId)));
            // An empty list gives an empty answer.
            Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([]));
        }
    }
}
