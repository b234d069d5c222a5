/*
 * Refreshes names from Active Directory for the given users one at a time, awaiting each before
 * the next, within a single profiling scope.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

            foreach (var user in users)
            {
                await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
