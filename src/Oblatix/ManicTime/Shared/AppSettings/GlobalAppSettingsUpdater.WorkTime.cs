using Oblatix.ManicTime.Shared.Settings.Work;

namespace Oblatix.ManicTime.Shared.AppSettings;

public partial class GlobalAppSettingsUpdater
{
    private const string WorkTimeCustomWorkTimeKey = "WorkTimeCustomWorkTime";

    /// <summary>
    /// The users' own work times of the scope; an empty list when there are none.
    /// </summary>
    public List<CustomWorkTime> GetWorkTimeCustomWorkTime() => Get<List<CustomWorkTime>>(WorkTimeCustomWorkTimeKey) ?? [];

    public void SetWorkTimeCustomWorkTime(List<CustomWorkTime> customWorkTimes) => Set(WorkTimeCustomWorkTimeKey, customWorkTimes);
}
