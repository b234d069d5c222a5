/*
 * Positional record with one Enabled flag; records compare by value.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.LeaveModels;

public record AnnualLeaveSettingsModel(bool Enabled);
