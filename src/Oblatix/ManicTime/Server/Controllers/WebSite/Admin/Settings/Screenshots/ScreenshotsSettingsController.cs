/*
 * Gives admins a read endpoint and a write endpoint for the global screenshot settings, both gated
 * by the EditScreenshotsSettings permission. A read takes a fresh snapshot from GlobalAppSettings.
 * It returns only the enabled flag when authentication is OpenIdConnect, and otherwise adds
 * retention days and folder. A write opens a global-scope updater, changes the settings and
 * commits them. Under OpenIdConnect the write does nothing, and that check reads the injected
 * snapshot rather than a fresh one.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;
    public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        ScreenshotsSettings screenshotsSettings = appSettingsSnapshot.GetScreenshotsSettings();

        // Under OpenIdConnect, Dir and KeepDays are left unset, so the client receives null for
        // both.
        if (appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir,
            };
        }

        return new ScreenshotsSettingsViewModel
        {
            Enabled = screenshotsSettings.Enabled,
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Enable/Disable action is not permitted when AuthenticationType is OpenIdConnect(screenshot and enable/disable is managed through file and not in UI)
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // Enabling replaces the whole settings object. With isPathDefault true, null is
                // stored whatever path holds. The third argument is always null, and a null
                // daysLimitValue is passed through as is.
                updater.SetScreenshotsSettings(new ScreenshotsSettings(true,
                    isPathDefault ? null : path,
                    null,
                    daysLimitValue,
                    true));

                // Changes persist only on CommitAsync. CancellationToken.None means an aborted
                // request does not interrupt the update midway.
                await updater.CommitAsync(CancellationToken.None);
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // Disabling sets only the enabled flag instead of building a new settings object
                // as the enabling branch does.
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync(CancellationToken.None);
            }
        }
    }
}

/// <summary>
/// Response shape for the GET endpoint. Dir and KeepDays stay null when authentication is
/// OpenIdConnect.
/// </summary>
public class ScreenshotsSettingsViewModel
{
    public bool Enabled
    {
        get;
        set;
    }

    public string Dir
    {
        get;
        set;
    }

    public int? KeepDays
    {
        get;
        set;
    }
}
