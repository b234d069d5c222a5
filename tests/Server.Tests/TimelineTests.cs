using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelineTests
{
    /// <summary>
    /// Tag activity i runs from 9 + i to 10 + i o'clock on 1 January 2024, so three tags give 9-10,
    /// 10-11 and 11-12.
    /// </summary>
    private static Timeline NewTimeline(string key, int ownerId, string schema, params string[] tags) => new()
    {
        TimelineKey = key,
        OwnerId = ownerId,
        Schema = new TimelineSchema { Type = new TimelineType { Name = schema } },
        DeviceName = "Laptop",
        TagActivities = tags.Select((t, i) => new TagActivity(new DateTime(2024, 1, 1, 9 + i, 0, 0), new DateTime(2024, 1, 1, 10 + i, 0, 0), t)).ToList(),
    };

    /// <summary>
    /// A host whose data folder holds a timeline with three tag combinations; the administrator
    /// signs in first and so becomes user 1.
    /// </summary>
    private static async Task<TestHost> StartWithTimelinesAsync()
    {
        var host = await TestHost.StartAsync();
        // The timeline names owner 1 before any user exists. The sign-in below then gives that id
        // to the administrator.
        await host.Resolve<ITimelineService>().SaveTimelineAsync(NewTimeline("laptop", 1, "ComputerUsage", "Work, ProjectA, Design", "Work, ProjectB", "home, Garden"), default);
        await host.SendAsync(HttpMethod.Get, "/ui-api/setup/checkUser");
        return host;
    }

    private static async Task<JToken[]> PickAsync(TestHost host, string query)
    {
        var response = await host.SendAsync(HttpMethod.Get, "/ui-api/analytics/tagPicker/get?" + query);
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync())["tags"]!.ToArray();
    }

    [Fact]
    public async Task TagPickerGivesTheFirstTagsOnceEachWithAColourThatStays()
    {
        await using var host = await StartWithTimelinesAsync();

        var tags = await PickAsync(host, "sortAscending=true");

        // Work starts two combinations but is listed once. home sorts before Work, so the order
        // ignores case; ordinal order would put Work first.
        Assert.Equal(["home", "work"], tags.Select(t => ((string)t["name"]!).ToLowerInvariant()));
        Assert.All(tags, t => Assert.Equal(0, (int)t["level"]!));
        Assert.All(tags, t => Assert.Matches("^#[0-9a-f]{6}$", (string)t["color"]!));
        // A second request must give each tag the same colour as the first.
        Assert.Equal(tags.Select(t => (string)t["color"]), (await PickAsync(host, "sortAscending=true")).Select(t => (string)t["color"]));
    }

    /// <summary>
    /// The level equals the number of start tags. Start tags match whatever their case and with the
    /// space after the comma ignored, while names come back as stored.
    /// </summary>
    [Theory]
    [InlineData("startTags=Work&sortAscending=true", 1, "ProjectA,ProjectB")]
    [InlineData("startTags=work,%20projecta&sortAscending=true", 2, "Design")]
    [InlineData("startTags=Work&filter=projectb&sortAscending=true", 1, "ProjectB")]
    [InlineData("filter=W&sortAscending=true", 0, "Work")]
    [InlineData("sortAscending=false", 0, "Work,home")]
    public async Task TagPickerFollowsStartTagsFilterAndSortOrder(string query, int level, string names)
    {
        await using var host = await StartWithTimelinesAsync();

        var tags = await PickAsync(host, query);

        Assert.Equal(names, string.Join(",", tags.Select(t => (string)t["name"])));
        Assert.All(tags, t => Assert.Equal(level, (int)t["level"]!));
    }

    /// <summary>
    /// A host with the administrator (user 1) and Anna (user 2), who owns a server tag timeline
    /// and a laptop timeline, written to Timelines.json without ids.
    /// </summary>
    private static async Task<(TestHost Host, ServerUser Admin, ServerUser Anna)> StartWithUsersAsync()
    {
        // The file has no ids. The two users saved below get 1 and 2 in save order, so OwnerId 2
        // is Anna.
        var host = await TestHost.StartAsync(folder => File.WriteAllText(Path.Combine(folder, "Timelines.json"), """
            [
              { "TimelineKey": "anna-tags", "OwnerId": 2, "DeviceName": "Laptop", "Schema": { "Type": { "Name": "ServerTags" } },
                "TagActivities": [ { "StartTime": "2024-01-01T09:00:00", "EndTime": "2024-01-01T10:00:00", "Tags": "Work, ProjectA" } ] },
              { "TimelineKey": "anna-laptop", "OwnerId": 2, "DeviceName": "Laptop", "Schema": { "Type": { "Name": "ComputerUsage" } },
                "TagActivities": [ { "StartTime": "2024-01-01T11:00:00", "EndTime": "2024-01-01T12:00:00", "Tags": "Work, ProjectB" } ] }
            ]
            """));
        var users = host.Resolve<IUserDatabase>();
        var admin = await users.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-1-1-1-1001", "EXAMPLE\\admin", "Admin User"), default);
        var anna = await users.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-1-1-1-1003", "EXAMPLE\\anna", "Anna Example"), default);
        return (host, admin, anna);
    }

    [Fact]
    public async Task MergeMovesTheTagsIntoTheOwnersServerTagTimelineAndDeletesTheSource()
    {
        var (host, admin, _) = await StartWithUsersAsync();
        // The host comes out of a tuple, so it is disposed through its own await using.
        await using var _ = host;
        var timelines = host.Resolve<ITimelineService>();

        using (await host.RunAsAsync(admin))
        {
            // The administrator merges Anna's timeline, and the tags go to Anna's server tag
            // timeline, not to one owned by the administrator.
            await host.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("anna-laptop", default);
        }

        var stored = await timelines.GetTimelinesAsync(default);
        Assert.DoesNotContain(stored, t => t.TimelineKey == "anna-laptop");
        var merged = Assert.Single(stored, t => t.TimelineKey == "anna-tags").TagActivities;
        // Existing tags stay first and the merged ones follow.
        Assert.Equal(["Work, ProjectA", "Work, ProjectB"], merged.Select(a => a.Tags));
    }

    /// <summary>
    /// admin-laptop belongs to the administrator, who owns no server tag timeline. anna-tags is a
    /// server tag timeline itself.
    /// </summary>
    [Theory]
    [InlineData("no-such-key", typeof(NotFoundException))]
    [InlineData("anna-tags", typeof(OperationValidationException))]
    [InlineData("admin-laptop", typeof(OperationValidationException))]
    public async Task MergeRefusesMissingTimelinesAndTheServerTagTimelineItself(string key, Type expected)
    {
        var (host, admin, _) = await StartWithUsersAsync();
        await using var _ = host;
        await host.Resolve<ITimelineService>().SaveTimelineAsync(NewTimeline("admin-laptop", admin.UserId, "ComputerUsage", "Work"), default);

        using (await host.RunAsAsync(admin))
        {
            await Assert.ThrowsAsync(expected, () => host.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, default));
        }
    }

    [Fact]
    public async Task MergeNeedsEditTimelines()
    {
        var (host, _, anna) = await StartWithUsersAsync();
        await using var _ = host;

        using (await host.RunAsAsync(anna))
        {
            // Anna, running as herself, lacks EditTimelines even for her own timeline.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("anna-laptop", default));
        }

        // A refused merge deletes nothing.
        Assert.NotNull(await host.Resolve<ITimelineService>().GetTimelineAsync("anna-laptop", default));
    }

    [Theory]
    [InlineData("anna-laptop", "Error on timeline anna-laptop, Anna Example, Laptop, ComputerUsage. ")]
    [InlineData("no-such-key", "Error on timeline no-such-key. ")]
    public async Task ErrorMessageNamesTheTimelineWhenItIsFound(string key, string expected)
    {
        var (host, _, _) = await StartWithUsersAsync();
        await using var _ = host;
        var error = new InvalidOperationException("broken");

        var message = await host.Resolve<ErrorHelper>().CreateTimelineErrorMessageAsync(error, key, default);

        // Adding the exception appends its ToString, such as "System.InvalidOperationException:
        // broken". A found timeline adds the owner's name, the device and the schema type after
        // the key.
        Assert.Equal(expected + error, message);
    }
}
