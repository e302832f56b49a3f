/*
 * Checks the SQLite-backed state store of a tool command host. Set and SetParam overwrite earlier
 * values for the same key, and Get and GetParam return null for missing keys. Recent lists log
 * entries newest first.
 */
using System;
using System.IO;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;
using Xunit;

namespace NorveDex.Contracts.Tests
{
    public class ToolStateTests
    {
        [Fact]
        public void DefaultToolCommandHostStateKeepsValuesLogsAndParamsInSqlite()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ndx-state-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only the database path is given; the state store works here without a plugin
            // context.
            var host = new DefaultToolCommandHost(null, null, Path.Combine(dir, "tool.db"), null);

            host.State.Set("theme", "dark");
            host.State.Set("theme", "light");
            host.State.Log("cmdA", "OK", "first");
            host.State.Log("cmdB", "FAIL", "second");
            host.State.SetParam("cmdA", "rows", "10");
            host.State.SetParam("cmdA", "rows", "20");

            Assert.Equal("light", host.State.Get("theme"));
            Assert.Null(host.State.Get("missing"));
            var recent = host.State.Recent(5);
            Assert.Equal(2, recent.Count);
            Assert.Equal("cmdB", recent[0].CommandId);
            Assert.Equal("20", host.State.GetParam("cmdA", "rows"));
            Assert.Null(host.State.GetParam("cmdB", "rows"));
        }
    }
}
