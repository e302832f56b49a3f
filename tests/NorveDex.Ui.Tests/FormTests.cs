/*
 * These tests drive two dialogs through named child controls found with TestUi.Find. The command
 * centre test writes a temporary commands.json and loads it into a CommandCatalog. It wires a
 * CommandRunner with a handler for "merge" only, through a DefaultToolCommandHost that logs into a
 * list, then checks the tree grouping, the details label and the run output. The input box test
 * presses a button from a timer while the modal Ask call is blocking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts.Commands;
using NorveDex.ToolKit.Ui;
using NorveDex.Ui.Framework;
using Xunit;

namespace NorveDex.Ui.Tests
{
    public class FormTests
    {
        /// <summary>
        /// The handler can always run, and its result contains its id so the form's output and the
        /// log can be matched exactly.
        /// </summary>
        private sealed class EchoHandler : ICommandHandler
        {
            public EchoHandler(string id) { CommandId = id; }
            public string CommandId { get; private set; }
            public bool CanExecute(ICommandContext context) { return true; }
            public string Execute(ICommandContext context) { return "完成 " + CommandId; }
        }

        [Fact]
        public void CommandCentreGroupsShowsDetailsAndRunsTheSelectedCommand()
        {
            // A unique temporary directory per run keeps the catalog and tool.db apart; it is
            // deleted recursively after the form closes.
            string dir = Path.Combine(Path.GetTempPath(), "ndx-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string json = Path.Combine(dir, "commands.json");
            // Only "merge" has both a DONE status and a handler; "split" has no status, and
            // "count" is DONE but sits in another category.
            File.WriteAllText(json, "{\"commands\":["
                + "{\"id\":\"merge\",\"name\":\"合并\",\"category\":\"表格\",\"status\":\"DONE\",\"vbaSource\":\"m.bas\"},"
                + "{\"id\":\"split\",\"name\":\"拆分\",\"category\":\"表格\"},"
                + "{\"id\":\"count\",\"name\":\"统计\",\"category\":\"数据\",\"status\":\"DONE\"}]}");
            var catalog = CommandCatalog.Load(json);
            var log = new List<string>();
            // log.Add is the host's log sink, so every line the host logs ends up in the list that
            // is checked later.
            var host = new DefaultToolCommandHost(null, null, Path.Combine(dir, "tool.db"), log.Add);
            var handlers = new Dictionary<string, ICommandHandler> { { "merge", new EchoHandler("merge") } };
            var runner = new CommandRunner(handlers, host);

            using (var f = new CommandCenterForm(host, catalog, runner))
            {
                f.Show();
                TestUi.Pump();
                var tree = TestUi.Find<TreeView>(f, "_tree");
                // Categories become top-level nodes; the texts are sorted before comparing because
                // the test does not assert the form's order.
                Assert.Equal(new[] { "数据", "表格" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
                var table = tree.Nodes.Cast<TreeNode>().First(n => n.Text == "表格");
                // Commands keep their file order inside a category, and an entry without DONE
                // status gets " [待移植]" appended to its name.
                Assert.Equal(new[] { "合并", "拆分 [待移植]" }, table.Nodes.Cast<TreeNode>().Select(n => n.Text));

                tree.SelectedNode = table;
                // Selecting a category node rather than a command leaves the Run button disabled.
                Assert.False(TestUi.Find<Button>(f, "_btnRun").Enabled);

                tree.SelectedNode = table.Nodes[0];
                // Selecting a command shows its vbaSource in the details label.
                Assert.Equal("m.bas", TestUi.Find<Label>(f, "_lblSource").Text);
                TestUi.Find<Button>(f, "_btnRun").PerformClick();

                // A run writes "▶ [id] result" into the run info box and exactly one "[命令中心] id →
                // result" line to the host log.
                Assert.Contains("▶ [merge] 完成 merge", TestUi.Find<TextBox>(f, "_txtRunInfo").Text);
                Assert.Equal(new[] { "[命令中心] merge → 完成 merge" }, log);
                f.Close();
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InputBoxReturnsTheTypedTextOnOkAndNullOnCancel()
        {
            Assert.Equal("新名称", AskAndPress("_ok", "新名称"));
            Assert.Null(AskAndPress("_cancel", "ignored"));
        }

        private static string AskAndPress(string buttonName, string typed)
        {
            // Ask blocks in a modal loop, so the test's input must come from a WinForms Timer,
            // whose Tick runs inside that loop on the same thread.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.OfType<InputBoxForm>().FirstOrDefault();
                // Ticks that fire before the dialog is visible are skipped; the timer is stopped
                // before the click so the dialog is answered only once.
                if (box == null || !box.Visible) return;
                timer.Stop();
                TestUi.Find<TextBox>(box, "_text").Text = typed;
                TestUi.Find<Button>(box, buttonName).PerformClick();
            };
            timer.Start();
            try
            {
                // The test expects Ask to return the typed text after "_ok" and null after
                // "_cancel".
                return InputBoxForm.Ask(null, "重命名", "请输入名称：", "旧名称");
            }
            finally
            {
                timer.Dispose();
            }
        }
    }
}
