/*
 * Single-user form of the batch GetAllowedOperationsAsync: it wraps the user in a one-element
 * array and returns the operation set of the one entry; Single throws unless exactly one entry
 * comes back.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
        {
            var operations = await userService.GetAllowedOperationsAsync([user], currentUserId, cancellationToken).ConfigureAwait(false);
            return operations.Single().Value;
        }
    }
}
