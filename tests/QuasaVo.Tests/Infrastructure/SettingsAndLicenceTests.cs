/*
 * Checks that settings saved by one AppSettingsService raise SettingsChanged and are read back by
 * a new instance from settings.json in the data directory. It also checks that the licence service
 * stays on the Free tier when no licence file exists and refuses a key that fails validation. The
 * class is in the data-directory collection, so it does not run in parallel with other tests that
 * write there.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using QuasaVo.Core;
using QuasaVo.Core.Licence;
using QuasaVo.Core.Models;
using QuasaVo.Infrastructure.Services;

namespace QuasaVo.Tests.Infrastructure;

[Collection(nameof(QuasaVo.Tests.Dashboard.DataDirectory))]
public class SettingsAndLicenceTests
{
    [Fact]
    public async Task Settings_are_saved_and_reloaded_by_a_new_service()
    {
        var service = new AppSettingsService();
        var changed = false;
        service.SettingsChanged += () => changed = true;

        await service.SaveAsync(new AppSettings { MaxConcurrentRuns = 5, Theme = "dark", SmtpHost = "127.0.0.1" });

        Assert.True(changed);
        // A new instance reads from disk, which proves the save reached the file and not only the
        // first instance's memory.
        var reloaded = new AppSettingsService().Current;
        Assert.Equal((5, "dark", "127.0.0.1"), (reloaded.MaxConcurrentRuns, reloaded.Theme, reloaded.SmtpHost));
        Assert.True(File.Exists(Path.Combine(QuasaVoPaths.DataDirectory, "settings.json")));
    }

    [Fact]
    public async Task Without_a_licence_file_the_tier_is_Free_and_a_wrong_key_is_refused()
    {
        using var licence = new LicenceService(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Licence:HmacSecret"] = "00112233" }).Build(),
            new HostingEnvironment { EnvironmentName = "Production" },
            NullLogger<LicenceService>.Instance);

        Assert.Equal(LicenceTier.Free, licence.CurrentTier);
        Assert.False(licence.IsAtLeast(LicenceTier.Personal));

        // A well-formed key whose signature does not match the configured secret must be refused,
        // without changing the tier or writing a licence file.
        var result = await licence.ActivateLicenceAsync("EVKP-AAAA-AAAA-AAAA-AAAA");

        Assert.Equal(LicenceActivationError.InvalidKey, result.Error);
        Assert.Equal(LicenceTier.Free, licence.CurrentTier);
        Assert.False(File.Exists(QuasaVoPaths.LicenceFilePath));
    }

    [Theory]
    [InlineData("EVKP-AAAA-AAAA")]             // wrong length
    [InlineData("EVKP-AAAA-AAAA-AAAA-AAA1")]   // 1 is not a Base32 character
    [InlineData("EVKP-AAAA-AAAA-AAAA-AAAA")]   // well formed, signature does not match
    [InlineData(null)]
    public void Validator_refuses_malformed_and_unsigned_keys(string? key)
    {
        // The null case goes through the null-forgiving operator, so Validate itself must return
        // InvalidKey for null instead of throwing.
        var result = LicenceKeyValidator.Validate(key!, "00112233");

        Assert.False(result.IsSuccess);
        Assert.Equal(LicenceActivationError.InvalidKey, result.Error);
    }
}
