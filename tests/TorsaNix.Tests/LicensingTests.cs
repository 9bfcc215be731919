/*
 * Tests the license client and gate against the license and cache files in the Personal folder,
 * which are cleared before and after each test. A local server at the TORSANIX_LICENSE_URL address
 * refuses validation and deactivation. Validation with no server and no cache is refused as
 * offline, and an expired stored record is read but not accepted.
 */
using System;
using System.IO;
using TorsaNix.Licensing;
using TorsaNix.Stubs;
using Xunit;

namespace TorsaNix.Tests
{
    public class LicensingTests : IDisposable
    {
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        private static readonly string LicenseFile = Path.Combine(Home, "TorsaNix.License.json");
        private static readonly string CacheFile = Path.Combine(Home, "TorsaNix.LicCache.txt");
        private const string TestHome = "/tmp/torsanix-tests-home"; // the HOME that test.runsettings gives the test host

        public LicensingTests()
        {
            // The tests delete both files, so a real license must never lie there (on Windows the Personal folder is Documents).
            Assert.True(Home == TestHome, "The license tests run only where the Personal folder is the test host's own HOME, "
                + TestHome + " (test.runsettings), and it is " + Home + ": nothing was deleted.");
            Directory.CreateDirectory(Home);
            // Clears both files before each test, so no test starts with a record or cache left by
            // another.
            Dispose();
        }

        public void Dispose()
        {
            File.Delete(LicenseFile);
            File.Delete(CacheFile);
        }

        // The key holds a "/", as some keys do: the client sends it escaped, and it is refused all the same.
        private static bool Validate(out string message) =>
            LicenseClient.ValidateOnline("TEST/KEY", "HW", out _, out _, out _, out _, out message);

        [Fact]
        public void The_license_server_refuses_validation_and_deactivation()
        {
            using (new LicenseServerStandIn(Environment.GetEnvironmentVariable("TORSANIX_LICENSE_URL")))
            {
                Assert.False(Validate(out string message));
                Assert.Equal("License key is invalid.", message);

                Assert.False(LicenseClient.DeactivateOnline("TEST-KEY", null, out message));
                Assert.Equal("No activation token stored for this device.", message);
            }
            // A refused validation must not leave a cache file behind.
            Assert.False(File.Exists(CacheFile));
        }

        [Fact]
        public void Without_a_server_or_cache_validation_is_refused_as_offline()
        {
            // No server is started here, so the client cannot reach one and has no cache to fall
            // back on.
            Assert.False(Validate(out string message));
            Assert.Equal("Cannot reach license server and no valid cache is available.", message);
        }

        [Fact]
        public void TryGetInfo_is_false_without_a_record_and_with_an_expired_one()
        {
            Assert.False(LicenseGate.TryGetInfo(out _));

            // The third field is set to a day ago, so the record parses but counts as expired; its
            // key is still given back.
            File.WriteAllText(LicenseFile, "KEY|2020-01-01T00:00:00Z|" + DateTime.UtcNow.AddDays(-1).ToString("o") + "|1|2|TOKEN");
            Assert.False(LicenseGate.TryGetInfo(out LicenseRecord rec));
            Assert.Equal("KEY", rec.Key);
        }
    }
}
