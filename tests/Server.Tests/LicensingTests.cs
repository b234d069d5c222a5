using System.ComponentModel;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

/// <summary>
/// Each test starts its own host with a fresh data folder, so a licence stored in one test is never
/// seen by another.
/// </summary>
public class LicensingTests
{
    private const string MadeUpKey = "ABCD-EFGH";

    [Fact]
    public async Task AdministratorStoresATrialThatOutlivesARestart()
    {
        string settings;
        await using (var host = await TestHost.StartAsync())
        {
            // With nothing stored, the endpoint answers with an empty body rather than a JSON
            // object, so it is compared as text before anything is parsed.
            Assert.Equal("", await GetAsync(host, "/ui-api/license"));
            await PostAsync(host, """{"licenseType":"trial"}""");
            Assert.Equal("trial", JObject.Parse(await GetAsync(host, "/ui-api/license"))["licenseType"]);
            // This read happens inside the block because disposing the host deletes its data
            // folder, and Settings.json with it.
            settings = File.ReadAllText(Path.Combine(host.DataFolder, "Settings.json"));
        }

        // The restarted host gets a new folder. prepare writes the saved settings into it before
        // the host is built, so the trial can only come from that file.
        await using var restarted = await TestHost.StartAsync(folder => File.WriteAllText(Path.Combine(folder, "Settings.json"), settings));
        Assert.Equal("trial", JObject.Parse(await GetAsync(restarted, "/ui-api/license"))["licenseType"]);
    }

    /// <summary>
    /// The last case wraps the key in URL-encoded spaces. Whether or not the key is trimmed, it
    /// must still be reported as Invalid, as must an empty key.
    /// </summary>
    [Theory]
    [InlineData(MadeUpKey)]
    [InlineData("")]
    [InlineData("%20" + MadeUpKey + "%20")]
    public async Task CheckOfAKeyThatDoesNotDecryptIsInvalid(string key)
    {
        await using var host = await TestHost.StartAsync();

        var result = JObject.Parse(await GetAsync(host, "/ui-api/license/check?licenseName=Acme&licenseKey=" + key));

        Assert.Equal("Invalid", result["errorMessage"]);
    }

    [Fact]
    public async Task AStoredKeyThatDoesNotCheckOutIsNotShownAndAnUnknownTypeIsNotStored()
    {
        await using var host = await TestHost.StartAsync();

        await PostAsync(host, """{"licenseType":"other"}""");
        // PostAsync fails on any error status, so the POST itself succeeded. An unknown
        // licenseType still leaves no License setting.
        Assert.Null(host.Resolve<GlobalAppSettings>().GetSnapshot().Get<ApplicationLicense>("License"));

        await PostAsync(host, $$"""{"licenseType":"license","licenseName":"Acme","licenseKey":"{{MadeUpKey}}"}""");
        // A licence is stored as given even though its key does not check out. Only the GET then
        // hides it.
        Assert.Equal(ApplicationLicense.CreateLicense("Acme", MadeUpKey), host.Resolve<GlobalAppSettings>().GetSnapshot().Get<ApplicationLicense>("License"));
        Assert.Equal("", await GetAsync(host, "/ui-api/license"));
    }

    [Fact]
    public async Task UserWithoutEditSettingsGetsNothingAndCannotStore()
    {
        await using var host = await TestHost.StartAsync();
        // The administrator signs in and stores a trial first, so there is a licence that the
        // plain account must not be shown.
        await GetAsync(host, "/ui-api/license");
        await PostAsync(host, """{"licenseType":"trial"}""");

        Assert.Equal("", await GetAsync(host, "/ui-api/license", TestHost.PlainAccount));
        // The same check that gives the administrator Invalid answers this account with a null
        // errorMessage.
        Assert.Equal(JValue.CreateNull(), JObject.Parse(await GetAsync(host, "/ui-api/license/check?licenseName=Acme&licenseKey=" + MadeUpKey, TestHost.PlainAccount))["errorMessage"]);
        var post = await host.SendAsync(HttpMethod.Post, "/ui-api/license", TestHost.PlainAccount, Json("""{"licenseType":"license"}"""));
        Assert.False(post.IsSuccessStatusCode);
    }

    [Fact]
    public async Task AMadeUpKeyGivesNoLicenseAndNoKeyIsSet()
    {
        await using var host = await TestHost.StartAsync();
        var provider = host.Resolve<EncryptedLicenseProvider>();
        // Passed by ref to GetLicense below.
        string data = null;

        Assert.Null(provider.ReadLicenseKey(MadeUpKey));
        Assert.Null(provider.ParseLicense(MadeUpKey));
        Assert.Null(provider.ActivateLicense("product", MadeUpKey));
        Assert.Null(host.Resolve<ILicenseInfoProvider>().GetLicenseInfo("Acme", MadeUpKey));
        Assert.Null(host.Resolve<ILicenseInfoProvider>().GetLicenseInfo(null, null));
        Assert.ThrowsAny<Exception>(() => provider.GetLicense(MadeUpKey, LicenseUsageMode.Runtime, true, ref data));
        // Assert.Throws wants this exact type, so a derived exception would fail the test.
        Assert.Throws<ArgumentNullException>(() => provider.GenerateSerialNumber(new LicenseRequest { Key = "AAAA-AAAA-AAAA", Length = 7 }, "Acme", 8));
    }

    [Fact]
    public async Task LicenseFileIsSavedReadBackAndDeleted()
    {
        await using var host = await TestHost.StartAsync();
        var provider = host.Resolve<EncryptedLicenseProvider>();
        // A second provider that only reads, so the key it sees must come from the file and not
        // from the first provider's memory.
        var reading = new ReadRecordingProvider(host.Resolve<ILoggerFactory>());
        // Where a licence set for a type is kept. With a base directory of "/app/", the file is
        // "/app/_Server.Tests.LicensingTests".
        var file = AppContext.BaseDirectory + "_" + typeof(LicensingTests).FullName;

        provider.SetLicense(typeof(LicensingTests), new LicenseInfo(MadeUpKey, ""));
        // The key does not decrypt, so no licence comes back, but the text read from the file must
        // still be the key as written.
        Assert.Null(reading.GetLicense(LicenseManager.CurrentContext, typeof(LicensingTests), null, false));
        Assert.Equal(MadeUpKey, reading.Read);

        provider.DeleteLicense(typeof(LicensingTests));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ALicenseFileThatCannotBeWrittenThrowsUnlessLoggedAsAWarning()
    {
        await using var host = await TestHost.StartAsync();
        var provider = host.Resolve<EncryptedLicenseProvider>();
        // This path runs through Settings.json as if it were a folder, so writing the key file
        // there fails. Any IOException subtype is accepted.
        var blocked = Path.Combine(host.DataFolder, "Settings.json", "license.key");

        Assert.ThrowsAny<IOException>(() => provider.SetLicense(blocked, new LicenseInfo(MadeUpKey, "")));
        // The flag is static. finally resets it so that later tests in the same process see the
        // default.
        LicenseHelper.LogAsWarningInsteadOfError = true;
        try
        {
            provider.SetLicense(blocked, new LicenseInfo(MadeUpKey, ""));
        }
        finally
        {
            LicenseHelper.LogAsWarningInsteadOfError = false;
        }
    }

    [Fact]
    public async Task ReaderGivesNothingATrialOrALicenceWithTheStatusOfItsCheck()
    {
        await using var host = await TestHost.StartAsync();
        var status = new LicenseStatus(false, new DateOnly(2030, 1, 1), 5, "hash");
        var checker = new FixedChecker(status);
        var reader = new LicenseReader(host.Resolve<GlobalAppSettings>(), checker);
        var writer = host.Resolve<LicenseWriter>();
        // With nothing stored, the reader gives null rather than an empty licence.
        Assert.Null(reader.GetLicense());

        await writer.StoreLicenseAsync(ApplicationLicense.Trial, default);
        // A trial gets an all-unset status, not the checker's fixed one.
        Assert.Equal(new StoredLicense(ApplicationLicense.Trial, new LicenseStatus(false, null, null, null)), reader.GetLicense());
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now), host.Resolve<GlobalAppSettings>().GetSnapshot().Get<DateOnly>("LICENSE_ADDED"));

        await writer.StoreLicenseAsync(ApplicationLicense.CreateLicense("Acme", MadeUpKey), default);
        Assert.Equal(status, reader.GetLicense()!.LicenseReference);
        // The licence name reaches the checker as its first argument, hwid.
        Assert.Equal(("Acme", MadeUpKey), checker.Asked);
    }

    [Fact]
    public void KeyDecoderReadsTheSerialAlphabet()
    {
        // The 32 characters map in order to 0 through 31: "2" is 0, "A" is 8 and "Z" is 31.
        Assert.Equal(Enumerable.Range(0, 32).Select(i => (byte)i), KeyDecoder.Decode("23456789ABCDEFGHJKLMNPQRSTUVWXYZ"));
        foreach (var character in new[] { "0", "1", "I", "O", "a" })
        {
            Assert.Throws<FormatException>(() => KeyDecoder.Decode(character));
        }

        byte[] data = [1, 2, 3, 250, 251, 252, 7];
        // FormatKey followed by FromSerialString must give back the same bytes, including values
        // above 127.
        Assert.Equal(data, LicenseHelper.FromSerialString(LicenseHelper.FormatKey(default, data), default));
    }

    private static async Task<string> GetAsync(TestHost host, string path, string account = TestHost.AdminAccount)
    {
        var response = await host.SendAsync(HttpMethod.Get, path, account);
        // A refused request fails the test here instead of passing as an empty body.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    private static async Task PostAsync(TestHost host, string json) =>
        (await host.SendAsync(HttpMethod.Post, "/ui-api/license", TestHost.AdminAccount, Json(json))).EnsureSuccessStatusCode();

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Answers every check with the same status and keeps the last arguments it was given.
    /// </summary>
    private class FixedChecker(LicenseStatus status) : ILicenseInfoProvider
    {
        public (string, string) Asked { get; private set; }

        public LicenseStatus? GetLicenseInfo(string hwid, string licenseKey)
        {
            Asked = (hwid, licenseKey);
            return status;
        }
    }

    private class ReadRecordingProvider(ILoggerFactory loggerFactory) : EncryptedLicenseProvider(loggerFactory)
    {
        public string Read { get; private set; }

        /// <summary>
        /// Keeps the text read from the licence file and still hands it back to the base provider.
        /// </summary>
        protected override string ReadLicenseText(string filePath) => Read = base.ReadLicenseText(filePath);
    }
}
