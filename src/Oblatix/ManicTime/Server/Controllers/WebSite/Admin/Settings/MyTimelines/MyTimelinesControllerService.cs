/*
 * Merges a user's timeline into that user's server tag timeline and then deletes the source. The
 * caller must hold EditTimelines rights. The source is looked up, its owner's server tag timeline
 * is found, and the two are checked to differ before any change is made. Tags are imported under
 * an update lock on the target, and the source is then deleted under its own lock.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(
        ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService,
        TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        // The lookup is given CancellationToken.None, so only the later steps react to the
        // caller's cancellation.
        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
        if (sourceTimeline == null)
        {
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
        }

        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline == null)
        {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }
        // Without this check the delete step would remove the very timeline that was just merged
        // into.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException("Cannot merge same timeline!");
        }

        // Merge into server tag timeline
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            // The target's lock waits up to ten seconds and is released before the source's lock
            // is requested, so the two are never held together.
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Merge, cancellationToken).ConfigureAwait(false);
        }

        // Delete source timeline
        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            // Deletion runs only after the import finished, so if the import throws the source
            // timeline is kept.
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, reason: "Merged into server tag timeline", lastModifiedFrom: null, cancellationToken).ConfigureAwait(false);
        }
    }
}
