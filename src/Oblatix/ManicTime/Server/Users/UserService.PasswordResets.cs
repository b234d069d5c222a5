/*
 * Clears password-reset data older than one day by loading every stored user, filtering them in
 * memory, and saving each matching user one at a time.
 */
#nullable enable

using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            // Both the secret and the date must be set, and the age must exceed one day on local
            // time: a reset 25 hours old qualifies, but one exactly 24 hours old does not.
            var usersToRemoveReset = users.Where(u => u.PasswordResetSecret != null && u.PasswordResetDate != null 
                 && (DateTime.Now.Subtract(u.PasswordResetDate.Value).TotalDays > 1));
            foreach (var user in usersToRemoveReset)
            {
                // Saves run sequentially, each awaited before the next user is handled.
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
