namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// What the activities of a report are grouped by.
/// </summary>
public enum ReportGroupType
{
    Tags,
}
