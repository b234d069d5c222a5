/*
 * Resolves Windows accounts through the Windows security APIs and
 * System.DirectoryServices.AccountManagement. Find and FindBySecurityId both end in
 * FindByIdentityReference, which builds a WindowsUser from the SID and the account name and passes
 * GetDisplayNameAsync as that user's display-name lookup. Display names are searched in the local
 * machine context first and then in the domain. The blocking directory queries run on the thread
 * pool through Task.Run. Lookup failures mostly come back as null, and display-name errors are
 * logged.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser? Find(string username)
        {
            // Bare names get the machine's NetBIOS domain prefix so NTAccount can resolve them,
            // while names already containing a backslash or @ are used as given; for example,
            // alice becomes DOMAIN\alice.
            var usernameWithNetBiosDomain = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + @"\" + username;

            var account = new NTAccount(usernameWithNetBiosDomain);

            try
            {
                // Translate throws IdentityNotMappedException, a SystemException, for unknown
                // names; that and any other SystemException yield null.
                return FindByIdentityReference(account.Translate(typeof(SecurityIdentifier)));
            }
            catch (SystemException)
            {
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser? FindBySecurityId(string securityIdentifier)
        {
            // The SecurityIdentifier constructor throws on a malformed SID string, and that is not
            // caught here.
            var identityReference = new SecurityIdentifier(securityIdentifier);

            return FindByIdentityReference(identityReference);
        }

        [SupportedOSPlatform("windows")]
        public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only stops the work from starting; once it is running,
            // cancellation is checked around each context lookup.
            return Task.Run(GetDisplayNameFromContexts, cancellationToken);

            string? GetDisplayNameFromContexts()
            {
                try
                {
                    foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
                    {
                        // Checking before and after each lookup makes cancellation take effect
                        // between contexts, but the resulting OperationCanceledException is caught
                        // and logged below, so the task completes with null rather than as
                        // cancelled.
                        cancellationToken.ThrowIfCancellationRequested();
                        var result = GetDisplayName(securityIdentifier, contextType);
                        cancellationToken.ThrowIfCancellationRequested();

                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }

                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public Task<ActiveDirectoryUser?> FindUserInActiveDirectoryAsync(string username, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                using var context = new PrincipalContext(ContextType.Domain);
                // Returns null when no domain principal matches; exceptions, for example when no
                // domain is reachable, are not caught and fault the returned task.
                using var userPrincipal = UserPrincipal.FindByIdentity(context, username);
                return userPrincipal == null
                    ? null
                    : new ActiveDirectoryUser(userPrincipal.DisplayName, userPrincipal.EmailAddress);
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private string? GetDisplayName(string securityIdentifier, ContextType contextType)
        {
            // Errors in one context are logged and treated as not found, so the loop in
            // GetDisplayNameAsync goes on to the next context.
            try
            {
                using var context = new PrincipalContext(contextType);
                using var userPrincipal = UserPrincipal.FindByIdentity(context, securityIdentifier);

                if (userPrincipal != null)
                {
                    return userPrincipal.DisplayName;
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
        {
            try
            {
                // Translating back to NTAccount checks that the SID maps to an account and
                // supplies the account name; an unmapped SID gives null.
                var usernameReference = identityReference.Translate(typeof(NTAccount));
                var securityId = identityReference.ToString();
                return new WindowsUser(securityId, usernameReference.Value, GetDisplayNameAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
