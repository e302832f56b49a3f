/*
 * Checks the licensing pieces against fixed inputs. LicenseStore keeps raw license strings in one
 * folder, and LicenseVerifier refuses anything that lacks a valid signature. LicenseHeartbeat maps
 * the time of the last successful check to a state, and LicenseDocument supplies a date window and
 * a level ranking. Tests that touch disk get their own folder from PluginLoadingTests.NewDir, so
 * stores never share files.
 */
using System;
using System.IO;
using NorveDex.Platform.Licensing;
using Xunit;

namespace NorveDex.Platform.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// A license with no sig field and an empty endDate. Other tests derive variants from it
        /// with string Replace calls, so its exact text must keep matching those calls.
        /// </summary>
        private const string Unsigned =
            "{\"v\":2,\"licenseId\":\"L1\",\"pluginId\":\"sample\",\"level\":\"standard\",\"startDate\":\"2026-01-01\",\"endDate\":\"\"}";

        [Fact]
        public void LicenseStoreRoundTripsLicensesDat()
        {
            string dir = PluginLoadingTests.NewDir("lic");
            var store = new LicenseStore(dir);
            store.SaveRaw(new[] { "old" });
            // The second save is expected to drop the whitespace-only entry and to keep the entry
            // with a newline, quotes and a backslash unchanged, as a fresh store then confirms.
            store.SaveRaw(new[] { Unsigned, " ", "two\n\"lines\"\\" });

            Assert.Equal(new[] { Unsigned, "two\n\"lines\"\\" }, new LicenseStore(dir).LoadRaw());
            // The file written by the first save is expected to remain as a .bak copy.
            Assert.True(File.Exists(store.StorePath + ".bak"));
            // Clear is expected to empty the store and keep the former file as .old.
            store.Clear();
            Assert.Empty(store.LoadRaw());
            Assert.True(File.Exists(store.StorePath + ".old"));
        }

        [Fact]
        public void UnsignedOrForgedLicencesAreRejected()
        {
            // Adds a sig field by replacing the text's only closing brace, giving a signature that
            // does not match the content.
            string forged = Unsigned.Replace("}", ",\"sig\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
            Assert.Null(LicenseVerifier.ParseVerified(Unsigned));
            Assert.Null(LicenseVerifier.ParseVerified(forged));
            Assert.Null(LicenseVerifier.ParseVerified("not json"));
            // FromJson parses without checking the signature, so IsUsable has to refuse the
            // document by itself.
            Assert.False(LicenseVerifier.IsUsable(LicenseDocument.FromJson(forged), DateTime.Today));

            string dir = PluginLoadingTests.NewDir("lic");
            var store = new LicenseStore(dir);
            store.SaveRaw(new[] { Unsigned, forged });
            // Both entries are dropped, and each one is counted in rejected.
            Assert.Empty(store.LoadVerified(null, out int rejected));
            Assert.Equal(2, rejected);
        }

        [Fact]
        public void HeartbeatEvaluateGivesValidGraceAndDegraded()
        {
            var now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
            // No recorded success gives Grace. A success exactly 7 days old, or one in the future,
            // is still Valid, and one tick beyond 7 days is Degraded.
            Assert.Equal(LicenseState.Grace, LicenseHeartbeat.Evaluate(null, now));
            Assert.Equal(LicenseState.Valid, LicenseHeartbeat.Evaluate(now.AddDays(-7), now));
            Assert.Equal(LicenseState.Valid, LicenseHeartbeat.Evaluate(now.AddHours(3), now));
            Assert.Equal(LicenseState.Degraded, LicenseHeartbeat.Evaluate(now.AddDays(-7).AddTicks(-1), now));
            // With the fourth argument false, even a success at the current instant yields
            // Degraded.
            Assert.Equal(LicenseState.Degraded, LicenseHeartbeat.Evaluate(now, now, 7, false));
            Assert.False(LicenseHeartbeat.AllowsPaidPlugins(LicenseState.Degraded));
        }

        [Fact]
        public void LicenceDatesAndLevelsFollowTheLoadRules()
        {
            // The window is inclusive at both ends. The day before startDate fails, any hour of
            // the endDate day passes, and the following day fails.
            var lic = LicenseDocument.FromJson(Unsigned.Replace("\"endDate\":\"\"", "\"endDate\":\"2026-12-31\""));
            Assert.False(lic.IsDateValid(new DateTime(2025, 12, 31)));
            Assert.True(lic.IsDateValid(new DateTime(2026, 1, 1)));
            Assert.True(lic.IsDateValid(new DateTime(2026, 12, 31, 23, 0, 0)));
            Assert.False(lic.IsDateValid(new DateTime(2027, 1, 1)));
            // An empty endDate means no end, while an unparseable endDate makes every date
            // invalid.
            Assert.True(LicenseDocument.FromJson(Unsigned).IsDateValid(new DateTime(2099, 1, 1)));
            lic.EndDate = "someday";
            Assert.False(lic.IsDateValid(new DateTime(2026, 6, 1)));

            // LevelRank ignores case, orders standard below premium below lifetime, and gives an
            // unknown level a negative rank.
            Assert.Equal(0, LicenseDocument.LevelRank("Trial"));
            Assert.True(LicenseDocument.LevelRank("standard") < LicenseDocument.LevelRank("premium"));
            Assert.True(LicenseDocument.LevelRank("premium") < LicenseDocument.LevelRank("lifetime"));
            Assert.True(LicenseDocument.LevelRank("gold") < 0);
        }
    }
}
