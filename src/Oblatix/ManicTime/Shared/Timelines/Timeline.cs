namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline that a device of a user sends to the server, with its tag activities.
/// </summary>
public class Timeline
{
    public int Id { get; set; }
    public string TimelineKey { get; set; } = "";
    public int OwnerId { get; set; }
    public string? OwnerUsername { get; set; }
    public TimelineSchema Schema { get; set; } = new();
    public string? DeviceName { get; set; }
    public List<TagActivity> TagActivities { get; set; } = [];

    public string GetDeviceDisplayName(string? fallback) => DeviceName ?? fallback ?? "";
}

public class TimelineSchema
{
    public TimelineType Type { get; set; } = new();
}

public class TimelineType
{
    public string Name { get; set; } = "";
}

/// <summary>
/// A stretch of time with a tag combination, such as "Work, ProjectA".
/// </summary>
public record TagActivity(DateTime StartTime, DateTime EndTime, string Tags);
