using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// Reports over the tag activities of the stored timelines.
/// </summary>
public class ActivityReportDatabase : IActivityReportDatabase
{
    private readonly ITimelineService _timelineService;

    public ActivityReportDatabase(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Grouped by tags: each tag combination once, of those whose first tags are the tags of
    /// startTags (names compared without labels, ignoring case).
    /// </summary>
    public async Task<CommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType groupType, string startTags, CancellationToken cancellationToken)
    {
        var start = Tags(startTags);
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        return timelines
            .SelectMany(t => t.TagActivities)
            .Select(a => a.Tags)
            .Distinct()
            .Where(combination =>
            {
                var tags = Tags(combination);
                return tags.Length >= start.Length &&
                       tags.Take(start.Length).SequenceEqual(start, StringComparer.OrdinalIgnoreCase);
            })
            .Select(combination => new CommonGroupList(combination))
            .ToArray();
    }

    private static string[] Tags(string combination) =>
        TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(combination));
}
