using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// Finds a user's server tag timeline: the timeline that holds the tags given on the server.
/// </summary>
public class ServerTagTimelineService
{
    /// <summary>
    /// The schema type name that tells a server tag timeline.
    /// </summary>
    public const string SchemaTypeName = "ServerTags";

    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(t => t.OwnerId == ownerId && t.Schema.Type.Name == SchemaTypeName);
    }
}
