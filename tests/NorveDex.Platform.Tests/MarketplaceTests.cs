/*
 * Runs the marketplace client, heartbeat, function-data sync and per-DLL updater against a live
 * MarketServer on a loopback port. Each test instance creates its own temp folder and server in
 * the constructor and disposes them afterwards. The server serves fixed data from the data folder
 * beside the test binaries and plugin files from the temp server-plugins folder. Login posts
 * credentials and pulls the token out of the reply, so MarketplaceManager can be built as a
 * signed-in user.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NorveDex.Platform.Licensing;
using NorveDex.Platform.Marketplace;
using NorveDex.Platform.Update;
using NorveDex.Stubs.MarketServer;
using Xunit;

namespace NorveDex.Platform.Tests
{
    /// <summary>004 的市场客户端对着 stubs/MarketServer（数据在其 data 文件夹）跑</summary>
    public class MarketplaceTests : IDisposable
    {
        /// <summary>
        /// A unique folder per instance, because xUnit creates a new instance of the class for
        /// every test.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "nd-market-" + Guid.NewGuid().ToString("N"));
        private readonly MarketServer _server;

        public MarketplaceTests()
        {
            Directory.CreateDirectory(Path.Combine(_temp, "server-plugins"));
            _server = StartServer(Path.Combine(_temp, "server-plugins"));
        }

        public void Dispose()
        {
            _server.Dispose();
            // An IOException during cleanup is ignored, so a file still held open cannot fail the
            // test.
            try { Directory.Delete(_temp, true); } catch (IOException) { }
        }

        internal static MarketServer StartServer(string pluginsDir)
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped right
            // away, so MarketServer can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var s = new MarketServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), pluginsDir);
            s.Start();
            return s;
        }

        internal static string Login(string url, string user, string password)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The body is assembled by concatenation with no escaping, so user and password
                // must not contain quotes or backslashes.
                string json = wc.UploadString(url + "/api/v1/user/login", "{\"username\":\"" + user + "\",\"password\":\"" + password + "\"}");
                // A reply without a token field gives an empty token rather than an exception.
                return Regex.Match(json, "\"token\":\"([^\"]*)\"").Groups[1].Value;
            }
        }

        [Fact]
        public async Task Permissions_AreTheUsersEntries_AndAnUnknownTokenRaisesUnauthorized()
        {
            var mm = new MarketplaceManager(_server.Url, Login(_server.Url, "demo", "demo123"));
            // Single fails unless the demo user has exactly one NorveDex.Report entry. EndDate
            // comes back parsed as a DateTime, and CapabilityFlags come back as a collection.
            var report = (await mm.GetMyPermissionsAsync()).Single(p => p.PluginId == "NorveDex.Report");
            Assert.Equal("standard", report.Level);
            Assert.Equal(new DateTime(2027, 1, 1), report.EndDate);
            Assert.Contains("export", report.CapabilityFlags);

            // A token the server does not know. The call is expected to return an empty list and
            // raise Unauthorized, not to throw.
            var stale = new MarketplaceManager(_server.Url, "stale-token");
            bool unauthorized = false;
            stale.Unauthorized += () => unauthorized = true;
            Assert.Empty(await stale.GetMyPermissionsAsync());
            Assert.True(unauthorized);
        }

        [Fact]
        public async Task Heartbeat_IsRefused_AndTheStateBecomesDegraded()
        {
            var mm = new MarketplaceManager(_server.Url, Login(_server.Url, "demo", "demo123"));
            // The server refuses this heartbeat, so the result reports failure and carries no
            // licenses.
            var result = await mm.HeartbeatAsync("0123456789abcdef", "1.0.0", new[] { "NorveDex.Report" });
            Assert.False(result.Success);
            Assert.Empty(result.Licenses);

            // AddIn.RefreshLicensesFromServer 失败分支：无已验签许可证 → Degraded，付费插件不放行
            var state = LicenseHeartbeat.Evaluate(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, 7, false);
            // A success only an hour old is still Degraded, because the fourth argument says no
            // verified license is held.
            Assert.Equal(LicenseState.Degraded, state);
            Assert.False(LicenseHeartbeat.AllowsPaidPlugins(state));
        }

        [Fact]
        public async Task Catalogue_TellsFreeFromPaid()
        {
            // Built without a token. One page of 50 is expected to contain both the free and the
            // paid plugin.
            var resp = await new MarketplaceManager(_server.Url).GetAvailablePluginsAsync(1, 50);
            Assert.True(resp.Plugins.Single(p => p.PluginId == "sample").IsFree);
            var paid = resp.Plugins.Single(p => p.PluginId == "NorveDex.Report");
            Assert.False(paid.IsFree);
            Assert.Equal("2.1.0", paid.Version);
        }

        [Fact]
        public async Task FunctionDataSync_WritesHolidayTsv()
        {
            // %AppData% comes from XDG_CONFIG_HOME under Mono: a temp folder unless a test already set one
            if (!(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "").StartsWith(Path.GetTempPath()))
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ndx-appdata-" + Guid.NewGuid().ToString("N")));
            // DataDir is read only after the variable is set. Any existing holiday.tsv is deleted
            // so the first sync has to write it.
            string dest = Path.Combine(FunctionDataSync.DataDir, "holiday.tsv");
            if (File.Exists(dest)) File.Delete(dest);

            // SyncAsync returns the number of files it wrote: 1 on this first call, and 0 on the
            // repeat below.
            Assert.Equal(1, await FunctionDataSync.SyncAsync(_server.Url));
            Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "function-data", "holiday.tsv")),
                File.ReadAllText(dest));
            // 内容未变 → 不重写
            Assert.Equal(0, await FunctionDataSync.SyncAsync(_server.Url));
        }

        [Fact]
        public void ButtonDllUpdate_DownloadsTheChangedDll_AndRefusesItAtTheSignatureCheck()
        {
            // The server publishes a changed Tool.dll for plugin sample, with a per-DLL auth file
            // whose signature cannot verify.
            string served = Path.Combine(_temp, "server-plugins", "sample");
            Directory.CreateDirectory(Path.Combine(served, "bin"));
            File.WriteAllText(Path.Combine(served, "bin", "Tool.dll"), "new build");
            File.WriteAllText(Path.Combine(served, "plugin.auth.Tool.dll"), "{\"v\":2,\"fileName\":\"Tool.dll\",\"alg\":\"ES256\",\"sig\":\"AAAA\"}");
            // The local build differs from the served one, so the updater sees a change and
            // downloads it.
            string local = Path.Combine(_temp, "Plugins", "sample", "bin", "Tool.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, "old build");

            // CheckAll returns 0 because the download is refused at the signature check. The old
            // build stays in place, and the refusal is logged to the plugin's dll-updates.json
            // audit file.
            Assert.Equal(0, ButtonDllUpdater.CheckAll(_server.Url, Path.Combine(_temp, "Plugins"), null));
            Assert.Equal("old build", File.ReadAllText(local));
            string audit = File.ReadAllText(Path.Combine(_temp, "Plugins", "sample", "config", "audit", "dll-updates.json"));
            Assert.Contains("验签失败", audit);
        }
    }
}
