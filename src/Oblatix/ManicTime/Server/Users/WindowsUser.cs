/*
 * A Windows account exposed as a user source, keyed by its security identifier and carrying the
 * username it was created with. An optional display-name lookup, supplied by the caller, fills in
 * details on request; without one, details carry only the username.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

        public string UserType => "Windows";
        public string UserKey { get; }
        public string Username { get; }

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
        }

        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
        {
            // Throws for a null identity, and for one without a User SID such as an anonymous
            // identity; otherwise the SID string becomes the key and the identity's name the
            // username.
            return windowsIdentity == null ? throw new ArgumentNullException(nameof(windowsIdentity)) :
                windowsIdentity.User == null ? throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity)) :
                new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (_getDisplayNameBySidAsync != null)
            {
                // The linked source cancels the lookup when either the caller cancels or the
                // timeout elapses, and it is disposed only after the awaited lookup finishes.
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);

                cancellationTokenSource.CancelAfter(timeout);

                return new UserDetails(Username, await _getDisplayNameBySidAsync(UserKey, cancellationTokenSource.Token));
            }

            return new UserDetails(Username, null);
        }
    }
}
