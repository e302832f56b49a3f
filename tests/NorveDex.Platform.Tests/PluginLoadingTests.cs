/*
 * Covers plugin loading without a real host. LoadManager scans a plugins folder and persists
 * per-plugin disable flags, and the static CommandBus and PluginCommandPolicy route and filter
 * commands. The host and contract version gates are checked, as is Bootstrapper's step runner. The
 * bus and policy are static and shared across tests, so the test that uses them picks a random
 * plugin id and removes what it registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.PluginManagement;
using NorveDex.Samples;
using Xunit;
using Bus = NorveDex.Platform.CommandBus.CommandBus;

namespace NorveDex.Platform.Tests
{
    public class PluginLoadingTests
    {
        // IHostProxy whose every call returns null; the scans below never reach the host.
        private sealed class NullHost : RealProxy
        {
            /// <summary>
            /// A RealProxy over IHostProxy lets a transparent proxy satisfy the interface without
            /// implementing any member.
            /// </summary>
            public NullHost() : base(typeof(IHostProxy)) { }
            /// <summary>
            /// Each call is answered with a ReturnMessage that has a null return value, no out
            /// arguments and the incoming call message.
            /// </summary>
            public override IMessage Invoke(IMessage msg) => new ReturnMessage(null, null, 0, null, (IMethodCallMessage)msg);
            public static IHostProxy Create() => (IHostProxy)new NullHost().GetTransparentProxy();
        }

        internal static string NewDir(string name)
        {
            // A GUID suffix keeps the folders of different tests and runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "ndx-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ScanRefusesTheUnsignedSamplePluginAndLoadsNothing()
        {
            string plugins = NewDir("plugins");
            // CreateIn writes the sample plugin folder and returns its root. The plugin is
            // unsigned, so the scan must refuse it.
            string root = SamplePluginFolder.CreateIn(plugins);
            var manager = new LoadManager(NullHost.Create(), plugins);
            bool scanned = false;
            // PluginsLoaded is expected to fire even when every plugin is refused, and scanned
            // records that it did.
            manager.PluginsLoaded += () => scanned = true;

            manager.ScanAndLoad();

            Assert.True(scanned);
            // The plugin counts as installed but not loaded, and no assembly is kept for it.
            Assert.Equal(new[] { "sample" }, manager.GetInstalledPluginIds());
            Assert.Empty(manager.GetLoadedPluginIds());
            Assert.Empty(manager.PluginAssemblies);
            // Refused at the signature check: nothing was shadow-copied and no command route exists.
            Assert.False(Directory.Exists(Path.Combine(root, "temp", "shadow")));
            Assert.Null(Bus.ExecuteCommand("sample", "hello"));
        }

        [Fact]
        public void LocalDisableAndEnablePersistAcrossNewLoadManagers()
        {
            string plugins = NewDir("plugins");
            // The flag outlives the manager that set it, because a new LoadManager over the same
            // folder reads it back.
            Assert.True(new LoadManager(NullHost.Create(), plugins).SetPluginDisabled("sample", true));

            var second = new LoadManager(NullHost.Create(), plugins);
            // Ids compare case-insensitively and an empty id is never disabled. SetPluginDisabled
            // returns true both when disabling and when enabling.
            Assert.True(second.IsPluginDisabled("SAMPLE"));
            Assert.Equal(new[] { "sample" }, second.GetDisabledPluginIds());
            Assert.False(second.IsPluginDisabled(""));
            Assert.True(second.SetPluginDisabled("sample", false));

            Assert.False(new LoadManager(NullHost.Create(), plugins).IsPluginDisabled("sample"));
        }

        [Fact]
        public void CommandBusRoutesToTheRegisteredPluginAndPolicyFiltersCommands()
        {
            // A random id, because CommandBus and PluginCommandPolicy are static and shared with
            // the other tests.
            string id = "p" + Guid.NewGuid().ToString("N");
            Bus.Register(id, cmd => "ran " + cmd);
            // Lookup ignores case. An unknown id, or one that has been unregistered, returns null
            // instead of throwing.
            Assert.Equal("ran go", Bus.ExecuteCommand(id.ToUpperInvariant(), "go"));
            Assert.Null(Bus.ExecuteCommand(id + "-missing", "go"));
            Bus.Unregister(id);
            Assert.Null(Bus.ExecuteCommand(id, "go"));

            // With no policy every command is enabled. Apply with an allow set enables only the
            // listed commands, ignoring case, and marks the listed assemblies disabled. Apply with
            // nulls lifts the filter.
            Assert.True(PluginCommandPolicy.IsCommandEnabled(id, "b"));
            PluginCommandPolicy.Apply(id, new HashSet<string> { "a" }, new List<string> { "X.dll" }, null);
            Assert.True(PluginCommandPolicy.IsCommandEnabled(id, "A"));
            Assert.False(PluginCommandPolicy.IsCommandEnabled(id, "b"));
            Assert.True(PluginCommandPolicy.IsAssemblyDisabled(id, "x.dll"));
            Assert.False(PluginCommandPolicy.IsAssemblyDisabled(id, "Y.dll"));
            PluginCommandPolicy.Apply(id, null, null, null);
            Assert.True(PluginCommandPolicy.IsCommandEnabled(id, "b"));
            // Remove drops the whole entry, so the assembly is no longer disabled either.
            PluginCommandPolicy.Remove(id);
            Assert.False(PluginCommandPolicy.IsAssemblyDisabled(id, "X.dll"));
        }

        [Fact]
        public void VersionGatesRejectOlderHostsAndOtherContracts()
        {
            // The first argument is the minimum and the second the host version. Parts compare
            // numerically, so 1.10.0 is above 1.2.0. A null minimum passes, and an unparseable
            // host version throws.
            HostVersionGate.CheckMinHost("1.2.0", "1.10.0");
            HostVersionGate.CheckMinHost(null, "0.0.0");
            Assert.Throws<InvalidOperationException>(() => HostVersionGate.CheckMinHost("1.10.0", "1.9.9"));
            Assert.Throws<InvalidOperationException>(() => HostVersionGate.CheckMinHost("1.0.0", "unknown"));
            // A plugin reporting this contract's own version passes, and a null version throws.
            ContractVersionGate.EnsurePluginCompatible(ContractVersion.Version);
            Assert.Throws<InvalidOperationException>(() => ContractVersionGate.EnsurePluginCompatible(null));
        }

        [Fact]
        public void BootstrapperRunsEveryStepInOrderAndReportsFailures()
        {
            var ran = new List<string>();
            var failed = new List<string>();
            // The expected ran list has a before c even though a carries the Complete stage. b's
            // exception reaches the callback as b:b without stopping c.
            Bootstrapper.Run(new[]
            {
                new BootstrapperStep("a", BootstrapperStage.Complete, () => ran.Add("a")),
                new BootstrapperStep("b", BootstrapperStage.Prepare, () => { throw new InvalidOperationException("b"); }),
                new BootstrapperStep("c", BootstrapperStage.Ready, () => ran.Add("c")),
            }, (step, ex) => failed.Add(step.Name + ":" + ex.Message));

            Assert.Equal(new[] { "a", "c" }, ran);
            Assert.Equal(new[] { "b:b" }, failed);
        }
    }
}
