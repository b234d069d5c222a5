using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Shared.Leave;

/// <summary>
/// A kind of leave, such as "Holiday" or "Sick leave".
/// </summary>
public record LeaveType(int Id, string Name);

/// <summary>
/// The leave types, kept in LeaveTypes.json.
/// </summary>
public class LeaveTypeDatabase
{
    private readonly JsonStore<LeaveType> _leaveTypes;

    public LeaveTypeDatabase(IConfiguration configuration)
    {
        _leaveTypes = new JsonStore<LeaveType>(configuration, "LeaveTypes");
    }

    /// <summary>
    /// Deletes every leave type of the tenant, whose data the data folder holds.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _leaveTypes.Update(leaveTypes => leaveTypes.Clear());
        return Task.CompletedTask;
    }
}
