using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public async Task StoredTrialIsReadBackAndAMadeUpKeyDoesNotCheckOut()
    {
        await using var host = await TestHost.StartAsync();
        var reader = host.Resolve<ILicenseReader>();
        Assert.Null(reader.GetLicense());

        await host.Resolve<LicenseWriter>().StoreLicenseAsync(ApplicationLicense.Trial, default);
        var trial = reader.GetLicense();
        Assert.Equal(ApplicationLicense.Trial, trial!.LicenseKey);
        Assert.Equal(new(false, null, null, null), trial.LicenseReference);

        await host.Resolve<LicenseWriter>().StoreLicenseAsync(ApplicationLicense.CreateLicense("Acme", "ABCD-EFGH"), default);
        Assert.Null(host.Resolve<LicenseReader>().GetLicense());
        Assert.Null(host.Resolve<ILicenseInfoProvider>().GetLicenseInfo("Acme", "ABCD-EFGH"));
    }
}
