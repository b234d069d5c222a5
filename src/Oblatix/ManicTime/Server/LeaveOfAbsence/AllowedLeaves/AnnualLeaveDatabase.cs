using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The annual leave allowed to a list of users.
/// </summary>
public record AnnualLeave(int Id, int[] UserIds);

/// <summary>
/// The annual leaves, kept in AnnualLeaves.json.
/// </summary>
public class AnnualLeaveDatabase
{
    private readonly JsonStore<AnnualLeave> _annualLeaves;

    public AnnualLeaveDatabase(IConfiguration configuration)
    {
        _annualLeaves = new JsonStore<AnnualLeave>(configuration, "AnnualLeaves");
    }

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_annualLeaves.Read().ToArray());

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        _annualLeaves.Update(annualLeaves => annualLeaves.RemoveAll(a => a.Id == id));
        return Task.CompletedTask;
    }
}
