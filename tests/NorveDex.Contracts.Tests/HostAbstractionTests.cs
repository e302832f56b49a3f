/*
 * Drives the host abstraction without a real spreadsheet. A command catalog is loaded from JSON,
 * merged with user overrides and run through a command runner, which checks ordering, warnings,
 * inherited categories, case-insensitive dispatch, CanExecute refusal and exception reporting. The
 * host channel report reads a plain .NET application object through a remoting proxy typed as
 * IHostProxy, and its write probe must write back the value it read without turning number-like
 * text into a number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using NorveDex.HostAbstraction;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Commands;
using Xunit;

namespace NorveDex.Contracts.Tests
{
    public class HostAbstractionTests
    {
        /// <summary>
        /// Holds a child without an id and a second sum entry, each of which should become a
        /// warning and not a command; clean is disabled and carries its own ribbon override.
        /// </summary>
        private const string CommandsJson = @"{
  ""pluginId"": ""demo"",
  ""commands"": [
    { ""id"": ""sum"", ""name"": ""求和"", ""category"": ""计算"", ""icon"": ""calc"", ""aiExposed"": true,
      ""children"": [ { ""id"": ""sumRows"", ""name"": ""按行"" }, { ""name"": ""无 id"" } ] },
    { ""id"": ""sum"", ""name"": ""重复"" },
    { ""id"": ""clean"", ""category"": ""清理"", ""enabled"": false, ""ribbonOverride"": { ""label"": ""清理"", ""order"": 2 } },
    { ""id"": ""boom"" }, { ""id"": ""locked"" }
  ]
}";

        /// <summary>
        /// CanExecute and Execute delegate to settable functions, so each test command decides
        /// whether it may run and what it returns or throws.
        /// </summary>
        private sealed class Handler : ICommandHandler
        {
            public string CommandId { get; set; }
            public Func<ICommandContext, bool> Can = _ => true;
            public Func<ICommandContext, string> Run;
            public bool CanExecute(ICommandContext context) => Can(context);
            public string Execute(ICommandContext context) => Run(context);
        }

        [Fact]
        public void CommandCatalogFromFileWithOverridesRunsThroughCommandRunner()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ndx-cmd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "commands.json"), CommandsJson);
            // Override keys match without case, so SUMROWS reaches sumRows, and an explicit null
            // for order clears the value set in commands.json.
            File.WriteAllText(Path.Combine(dir, "user.override.json"), "{\"SUMROWS\": {\"label\": \"行求和\", \"visible\": false}, \"clean\": {\"order\": null}}");

            var catalog = CommandCatalog.Load(Path.Combine(dir, "commands.json"));
            CommandCatalog.ApplyUserOverrides(catalog, CommandCatalog.LoadUserOverrides(Path.Combine(dir, "user.override.json")));

            Assert.Equal("demo", catalog.PluginId);
            // For a duplicate id only the first entry is kept, and children do not appear at the
            // top level.
            Assert.Equal(new[] { "sum", "clean", "boom", "locked" }, catalog.Commands.Select(c => c.Id).ToArray());
            Assert.Equal(2, catalog.Warnings.Count); // child without id, duplicate id
            var child = catalog.Commands[0].Children.Single();
            Assert.Equal("计算", child.Category); // inherited from the parent
            Assert.Equal("行求和", child.RibbonOverride.Label);
            Assert.False(child.RibbonOverride.Visible);
            Assert.False(catalog.Commands[1].Enabled);
            Assert.Equal("清理", catalog.Commands[1].RibbonOverride.Label);
            Assert.Null(catalog.Commands[1].RibbonOverride.Order);

            // The runner hands this context to every handler, which is why the sum handler sees
            // the plugin id demo.
            var context = new DefaultToolCommandHost(new PluginContext("demo", dir), null, Path.Combine(dir, "state.db"), null);
            var handlers = new Dictionary<string, ICommandHandler>(StringComparer.OrdinalIgnoreCase)
            {
                ["sum"] = new Handler { CommandId = "sum", Run = c => "ok:" + c.PluginId },
                ["boom"] = new Handler { CommandId = "boom", Run = c => throw new InvalidOperationException("坏了") },
                ["locked"] = new Handler { CommandId = "locked", Can = c => false, Run = c => "never" },
            };
            var runner = new CommandRunner(handlers, context);

            Assert.Equal("ok:demo", runner.Run("SUM"));
            Assert.True(runner.CanRun("sum"));
            Assert.False(runner.CanRun("locked"));
            // A command whose CanExecute is false is not run; the runner returns a message naming
            // CanExecute instead.
            Assert.Contains("CanExecute", runner.Run("locked"));
            // A throwing handler becomes a returned message that starts with 执行异常： and the
            // exception type; the exception itself is not thrown.
            Assert.StartsWith("执行异常：InvalidOperationException", runner.Run("boom"));
            Assert.False(runner.CanRun("nope"));
            // An unknown id returns a message and does not throw.
            Assert.NotEqual("never", runner.Run("nope"));
        }

        /// <summary>
        /// The cell starts at 42.0, so a probe that reads the value and writes it back reports 42 →
        /// 42.
        /// </summary>
        public sealed class FakeCell
        {
            public object Held = 42.0;
            /// <summary>Like a General-format cell: text written in that reads as a number is kept as the number.</summary>
            public object Value2
            {
                get => Held;
                set => Held = value is string && double.TryParse((string)value, out double d) ? d : value;
            }
            public bool HasFormula => false;
            public string Address => "$B$2";
        }

        /// <summary>
        /// A single-cell range: Rows returns itself, Count is 1, and the indexer is named Cells so
        /// that a late-bound Cells[row, col] call finds it.
        /// </summary>
        public sealed class FakeRange
        {
            public readonly FakeCell Cell = new FakeCell();
            public string Address => "$B$2";
            public FakeRange Rows => this;
            public int Count => 1;
            [IndexerName("Cells")]
            public FakeCell this[int row, int col] => Cell;
        }

        /// <summary>Plain .NET object standing for the spreadsheet application, read by late binding.</summary>
        public sealed class FakeApplication
        {
            public string Name => "Microsoft Excel";
            public string Version => "16.0";
            public int Hwnd => 4242;
            /// <summary>
            /// These anonymous objects expose only the Count and Name properties that late binding
            /// reads.
            /// </summary>
            public object Workbooks => new { Count = 1 };
            public object ActiveSheet => new { Name = "Sheet1" };
            public FakeRange Selection { get; } = new FakeRange();
        }

        /// <summary>Answers GetHostApplication for IHostProxy; every other member is unused by the report.</summary>
        private sealed class HostProxyStub : RealProxy
        {
            private readonly object _app;
            public HostProxyStub(object app) : base(typeof(IHostProxy)) { _app = app; }
            /// <summary>
            /// Returns the wrapped object for GetHostApplication and null for every other call, so
            /// the report reaches the host only through the application object.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result = call.MethodName == "GetHostApplication" ? _app : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void HostChannelReportReadsTheApplicationAndProbesTheWriteChannel()
        {
            var app = new FakeApplication();
            // GetTransparentProxy gives an object typed as IHostProxy whose calls all go through
            // Invoke above.
            var host = (IHostProxy)new HostProxyStub(app).GetTransparentProxy();

            string report = HostChannel.Report(host, true);

            Assert.Contains("Microsoft Excel", report);
            Assert.Contains("Sheet1", report);
            Assert.Contains("$B$2", report);
            Assert.Contains("打开的工作簿： 1 个", report);
            Assert.Contains("✓ 写入成功 $B$2：42 → 42", report);
            // With a null application and the second argument false, the report still carries a
            // failure mark.
            Assert.Contains("✗", HostChannel.Report((IHostProxy)new HostProxyStub(null).GetTransparentProxy(), false));
        }

        [Fact]
        public void HostChannelFullReportLeavesNumberLikeTextAsText()
        {
            var app = new FakeApplication();
            // Set directly, bypassing the Value2 setter, so the cell starts as the text 001;
            // writing it back as text through Value2 would turn it into the number 1.
            app.Selection.Cell.Held = "001";

            HostChannel.Report((IHostProxy)new HostProxyStub(app).GetTransparentProxy(), true);

            Assert.Equal("001", app.Selection.Cell.Held);
        }
    }
}
