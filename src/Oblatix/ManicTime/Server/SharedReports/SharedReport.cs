namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report shared under a hash: the tag combinations it covers and its billable filter.
/// </summary>
public class SharedReport
{
    public int Id { get; set; }
    public string? Hash { get; set; }
    public string? Name { get; set; }
    public string[]? TagCombinations { get; set; }
    public int BillableFilterType { get; set; }
}
