/*
 * Transfer form of a shared report, used when user data is moved to a target. Create copies the
 * id, hash, name, tag combinations and billable filter type from a SharedReport.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class SharedReportResource
    {
        public int Id { get; set; }
        public string? Hash { get; set; }
        public string? Name { get; set; }
        public string[]? TagCombinations { get; set; }
        public int BillableFilterType { get; set; }

        public static SharedReportResource Create(SharedReport sharedReport)
        {
            return new SharedReportResource
            {
                Id = sharedReport.Id,
                Hash = sharedReport.Hash,
                Name = sharedReport.Name,
                TagCombinations = sharedReport.TagCombinations,
                BillableFilterType = sharedReport.BillableFilterType
            };
        }
    }
}
