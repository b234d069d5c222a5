/*
 * Admin settings API under ui-api/license for reading, checking and storing the server's license,
 * with each action first testing the caller's token for EditSettings. Get maps the license read
 * through LicenseReader to a view model. Check validates a name and key through
 * ILicenseInfoProvider without saving anything. Post builds an ApplicationLicense and passes it to
 * LicenseWriter.
 */
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ILicenseInfoProvider _licenseInfoProvider;
    private readonly LicenseReader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// GetRequiredService throws during construction if any of the three license services is not
    /// registered.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseInfoProvider = serviceProvider.GetRequiredService<ILicenseInfoProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // An unauthorized caller and a server with no stored license both get null, so this
        // response does not tell them apart.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return null;

        var license = _licenseReader.GetLicense();
        if (license == null)
            return null;

        // A trial exposes only its quantity, while name, key, hash and upgrade date go out only
        // for a full license.
        if (license.LicenseKey.LicenseType == LicenseType.Trial)
        {
            return new LicenseViewModel()
            {
                LicenseType = "trial",
                Quantity = license.LicenseReference.Quantity,
            };
        }

        return new LicenseViewModel()
        {
            LicenseType = "license",
            LicenseName = license.LicenseKey.LicenseName,
            LicenseKey = license.LicenseKey.LicenseKey,
            FreeUpgradeExpirationDate = license.LicenseReference.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.LicenseReference.Quantity,
            LicenseKeyHash = license.LicenseReference.LicenseKeyHash,
        };
    }

    [Authorize]
    [HttpGet, Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return LicenseCheckResult.Null;

        try
        {
            // Trimming keeps stray whitespace, for example from a pasted key, from failing the
            // lookup, though either value may still be null.
            var result = _licenseInfoProvider.GetLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());
            // A null lookup maps to Invalid and an expired one to Expired, and anything else
            // succeeds with the upgrade date and quantity.
            return result switch
            {
                null => LicenseCheckResult.InvalidLicenseKey,
                { IsExpired: true } => LicenseCheckResult.Expired,
                _ => new LicenseCheckResult(errorMessage: null, freeUpgradeExpirationDate: result.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue), quantity: result.Quantity)
            };
        }
        catch (Infralution.SHA1EncryptionNotSupportedException)
        {
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        ApplicationLicense license;
        switch (viewModel.LicenseType)
        {
            case "license":
                license = ApplicationLicense.CreateLicense(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                license = ApplicationLicense.Trial;
                break;
            // A missing or unrecognized LicenseType ends the request without storing anything or
            // reporting an error.
            default:
                return;
        }

        await _licenseWriter.StoreLicenseAsync(license, cancellationToken);
    }
}
