namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public interface IActivityReportDatabase
{
    /// <summary>
    /// The groups of the stored activities whose names begin with the tags of startTags.
    /// </summary>
    Task<CommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType groupType, string startTags, CancellationToken cancellationToken);
}

/// <summary>
/// A group of activities, such as one tag combination.
/// </summary>
public class CommonGroupList
{
    public CommonGroupList(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
