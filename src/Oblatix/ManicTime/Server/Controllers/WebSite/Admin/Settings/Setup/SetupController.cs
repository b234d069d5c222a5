using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.AppSettings;

// ReSharper disable InconsistentNaming
#pragma warning disable 1591

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    GlobalAppSettings globalAppSettings,
    IUserDatabase userDatabase,
    ILogger<SetupController> logger)
    : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ILogger<SetupController> _logger = logger;

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();

        // Validated with true here, whereas CheckUser passes false before reading the stored
        // password.
        deploymentContent.AssertValid(true);

        return deploymentContent;
    }

    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername,
        string clientPassword,
        bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            // A null or empty username returns Invalid before any lookup.
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

            // If we are checking the password of a ManicTime user, we need to check the user in the ManicTime user database instead of the Windows user database.
            if (globalAppSettingsSnapshot.AuthenticationType() == "ManicTime")
            {
                // Keys are matched lowercased, so "USER1" and "user1" find the same record.
                var manicTimeUsers =
                    await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken)
                        .ConfigureAwait(false);

                if (manicTimeUsers.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // Only a record without a LockSecret counts as enabled. If two matching records
                // both lack one, SingleOrDefault throws, and the catch below turns that into
                // Invalid.
                ServerUser user = manicTimeUsers.SingleOrDefault(a => a.LockSecret == null); // ManicTimeAuthenticationModule (EnableUsers) does not enable user if it has lockSecret

                // Disabled means records exist but every one of them has a LockSecret.
                return user == null
                    ? ClientValidStatus.Disabled
                    : ClientValidStatus.Valid;
            }

            var domainAndUsername = clientUsername.Split('\\');

            if (domainAndUsername.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            // When updateClientPassword is false, the supplied password is ignored and the stored
            // server password is checked instead. A missing Server section gives a null password.
            if (!updateClientPassword)
            {
                var deploymentContent = globalAppSettingsSnapshot.GetDeploymentContent();

                deploymentContent.AssertValid(false);

                clientPassword = deploymentContent?.Server?.Password;
            }

            return (OperatingSystem.IsWindows()
                    ? CheckWindowsUser(domainAndUsername[0], domainAndUsername[1], clientPassword)
                    : HttpContext.RequestServices.GetRequiredService<WindowsAccountDirectory>().ValidateCredentials(domainAndUsername[0], domainAndUsername[1], clientPassword))
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception ex)
        {
            // Any failure, including GetRequiredService not finding WindowsAccountDirectory, is
            // logged and reported as Invalid rather than as an error response.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);

            return ClientValidStatus.Invalid;
        }
    }

    [SupportedOSPlatform("windows")]
    bool CheckWindowsUser(string domain, string username, string password)
    {
        var isLocal = domain.EqualsIgnoringCase(Environment.MachineName);
        // A domain matching the machine name selects the local machine account store instead of
        // the domain.
        var contextType = isLocal ? ContextType.Machine : ContextType.Domain;

        try
        {
            using var ctx = new PrincipalContext(contextType, domain);
            return ctx.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            // Context creation or validation errors count as a failed check, so CheckUser returns
            // Invalid.
            _logger.LogError(ex, "Error checking Windows user {user}", username);

            return false;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        Response.ContentType = MediaTypes.ApplicationJson;
        // Makes the browser save the response as a file rather than display it.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        if (deploymentContent is null)
        {
            // With no stored content, the file is still produced from an empty DTO.
            deploymentContent = new DeploymentFileDto();
        }

        // Attaches a new Server section when it is missing, so the URL default below has a place
        // to go.
        var server = deploymentContent.Server ?? (deploymentContent.Server = new ClientSettingsServerDto());
        if (server.Url is null)
        {
            // The default is the scheme plus host and port of the request that downloads the file,
            // without any path.
            server.Url = $"{Request.Scheme}://{Request.Host}";
        }

        // Set all overrides(forbid to enforce forbid override policy)
        deploymentContent._override = "forbid";

        // Output is indented and camelCase, and null properties are omitted, so unset settings
        // don't appear in the file.
        return Json(deploymentContent, new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore, ContractResolver = new CamelCasePropertyNamesContractResolver() });
    }
}

public class SetupPostViewModel
{
    public string ServerUrl { get; set; }
    public string DataFolderOption { get; set; }
    public string DataFolder { get; set; }

    public string LogOnAs { get; set; }
    public string? ClientUsername { get; set; }
    public string? ClientPassword { get; set; }

    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }

    public bool LogOnAsFollowingMtAuth { get; set; }
    public string? ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
