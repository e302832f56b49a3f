/*
 * Drives the add-in's own windows without the host program. Sta runs each test's body on a new STA
 * thread that has its own synchronization context and a timer that answers every modal dialog
 * through the answer function. The body reaches private fields and handlers by reflection (Get,
 * Call, Click, Find), and Pump spins messages until an async step shows its result. Tests write
 * their files under AddInTestEnv's folders and undo registrations and theme changes in finally
 * blocks. The market test also starts a local MarketServer and logs in to it over HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Theme;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    /// <summary>
    /// The add-in's own windows, driven through their handlers on an STA thread under Xvfb;
    /// modal dialogs that open meanwhile are answered by <c>answer</c> (OK when it returns true).
    /// </summary>
    public class FormsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Init runs before every one of them.
        /// </summary>
        public FormsTests() { AddInTestEnv.Init(); }

        [Fact]
        public void ThemeSettingsSaveDarkPresetThenResetToDefault()
        {
            string path = Path.Combine(AddInTestEnv.NorveDexDir, "ui-theme.json");
            Sta(() =>
            {
                using (var form = new UiThemeSettingsForm())
                {
                    form.Show();
                    var combo = Get<ComboBox>(form, "_cboTheme");
                    combo.SelectedIndex = 1; // 深色
                    // Call passes the form itself as sender with EventArgs.Empty, as a Click event
                    // would.
                    Call(form, "OnSaveClick");
                    Assert.Equal("dark", ThemeSettingsManager.Current.Name);
                    Assert.Contains("dark", File.ReadAllText(path));

                    Call(form, "OnResetClick");
                    // Reset also moves the combo back to the first entry.
                    Assert.True(ThemeSettingsManager.Current.IsDefault());
                    Assert.Equal(0, combo.SelectedIndex);
                }
            }, null);
        }

        [Fact]
        public void ThemeSettingsCustomEntryEditsAndSavesTheStoredCustomColors()
        {
            var stored = ThemeSettings.CreatePreset("dark");
            ThemeSettingsManager.SaveCustom(stored);
            ThemeSettingsManager.ResetToDefault(); // a preset is current, the custom slot keeps the dark colours
            try
            {
                Sta(() =>
                {
                    using (var form = new UiThemeSettingsForm())
                    {
                        form.Show();
                        Get<ComboBox>(form, "_cboTheme").SelectedIndex = 7; // 自定义…
                        // The list is read through the nongeneric IList and its items' Button
                        // field through reflection, so the test needs no access to the item type;
                        // the first item is the form background colour.
                        var first = ((System.Collections.IList)Get<object>(form, "_colorItems"))[0];
                        Click((Control)first.GetType().GetField("Button").GetValue(first)); // 窗体背景: the colour dialog answers OK
                        Call(form, "OnSaveClick");
                    }
                }, dlg => true);
                // The colour dialog answered OK with its starting colour and TextPrimary was never
                // edited, so the saved custom theme keeps the stored dark value: the custom entry
                // started from the stored colours, not from the current preset.
                Assert.Equal(stored.TextPrimary, ThemeSettingsManager.LoadCustom().TextPrimary);
            }
            finally { ThemeSettingsManager.ResetToDefault(); }
        }

        [Fact]
        public void ThemeSettingsNoteSitsBelowTheLastColorGroup()
        {
            // The form is never shown, so the layout checked is the one the constructor builds.
            Sta(() =>
            {
                using (var form = new UiThemeSettingsForm())
                {
                    var host = Get<Panel>(form, "_groupHost");
                    var note = host.Controls.OfType<Label>().Single();
                    Assert.True(note.Top >= host.Controls.OfType<GroupBox>().Max(g => g.Bottom), "note overlaps the last group");
                }
            }, null);
        }

        [Fact]
        public void PluginManagerShowsTheRibbonPreviewAsAStripAboveThePropertyGrid()
        {
            Sta(() =>
            {
                using (var form = new PluginManagerForm())
                {
                    form.Show();
                    // DoEvents lets the shown form finish its layout before the positions are
                    // compared.
                    Application.DoEvents();
                    Control preview = Get<RibbonPreviewPanel>(form, "_ribbonPreview"), grid = Get<PropertyGrid>(form, "_propGrid");
                    // Screen coordinates are compared because the preview and the grid need not
                    // share a parent.
                    Assert.True(preview.RectangleToScreen(preview.ClientRectangle).Bottom <= grid.RectangleToScreen(grid.ClientRectangle).Top,
                        "preview beside the property grid");
                }
            }, null);
        }

        [Fact]
        public void CommandManagerListsCommandsJsonAndSavesAnEditKeepingUnknownFields()
        {
            string json = Path.Combine(AddInTestEnv.PluginsDir, "formsdemo", "config", "commands.json");
            Directory.CreateDirectory(Path.GetDirectoryName(json));
            // The record carries a field the editor does not edit (assembly), and the file has a
            // top-level version key; both must survive the save.
            File.WriteAllText(json, "{\"version\":2,\"commands\":[{\"id\":\"Hello\",\"name\":\"问候\",\"category\":\"示例\"," +
                "\"status\":\"active\",\"assembly\":\"Demo.dll\"}]}");
            // Registers the ribbon group as a loaded plugin would, so the manager shows formsdemo
            // with its command.
            PluginRibbonRegistry.Register("formsdemo", "表单示例", new[] { new RibbonButton { Id = "Hello", Label = "问候", Tag = "Hello" } });
            try
            {
                var shown = new List<string>();
                Sta(() =>
                {
                    using (var form = new PluginManagerForm())
                    {
                        form.Show();
                        Application.DoEvents();
                        var tree = Get<TreeView>(form, "_treePlugins");
                        // Plugin node, then group node, then the command node Hello.
                        TreeNode node = tree.Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == "formsdemo").Nodes[0].Nodes[0];
                        Assert.Equal("问候", node.Text);
                        tree.SelectedNode = node;

                        Call(form, "OnEditClick"); // CommandEditorDialog: answer() renames and presses OK
                        Call(form, "OnSaveClick");
                        Get<Label>(form, "_lblStatus"); // form still alive after the info dialog
                    }
                }, dlg =>
                {
                    shown.Add(dlg.GetType().Name);
                    if (dlg is CommandEditorDialog)
                    {
                        Get<TextBox>(dlg, "_txtName").Text = "你好";
                        Call(dlg, "OnOKClick");
                        return null;
                    }
                    return true;
                });

                // The editor opened once, and exactly one UiDialog followed it, from the save.
                Assert.Equal(new[] { "CommandEditorDialog", "UiDialog" }, shown);
                var saved = CommandCatalog.Load(json).Commands.Single();
                Assert.Equal("你好", saved.Name);
                string text = File.ReadAllText(json);
                Assert.Contains("Demo.dll", text);   // unknown field of the record kept
                Assert.Contains("\"version\"", text); // other top-level keys kept
            }
            finally { PluginRibbonRegistry.Unregister("formsdemo"); }
        }

        [Fact]
        public void RibbonPreviewClickTogglesTheCommandsRibbonFlag()
        {
            var cmd = new CommandItem { Id = "A", Name = "甲", Category = "组" };
            int toggled = 0;
            Sta(() =>
            {
                using (var panel = new RibbonPreviewPanel())
                {
                    panel.RibbonToggled += (s, e) => toggled++;
                    panel.UpdatePreview("p", new List<CommandItem> { cmd });
                    // The old button is kept to show that the click rebuilt the layout; Find runs
                    // again to get the new button, painted in the brand colour.
                    var before = Find<Button>(panel, "甲");
                    Click(before);
                    Assert.Equal(UiTheme.BrandFrom.ToArgb(), Find<Button>(panel, "甲").BackColor.ToArgb());
                    Assert.True(before.IsDisposed); // the rebuilt layout released the old buttons
                }
            }, null);
            Assert.True(cmd.Ribbon);
            Assert.Equal(1, toggled);
        }

        [Fact]
        public void PermissionQueryShowsEachPluginsState()
        {
            var data = new PermissionQueryData { Username = "demo", LoggedIn = true, LicenseStateText = "有效" };
            data.Items.Add(new PermissionQueryItem { PluginId = "a", Name = "停用的", Level = "standard", Loaded = true, Disabled = true });
            data.Items.Add(new PermissionQueryItem { PluginId = "b", Name = "加载的", Level = "lifetime", Loaded = true });
            // No start date is set and the end date is long past, so c reads as expired, with its
            // dates shown as — ~ 2000-01-01.
            data.Items.Add(new PermissionQueryItem { PluginId = "c", Name = "过期的", Level = "standard", EndDate = "2000-01-01" });
            string text = null;
            Sta(() =>
            {
                using (var form = new PermissionQueryForm(data))
                    text = AddInTestEnv.AllText(form);
            }, null);
            foreach (var expected in new[] { "已本地停用", "已加载", "已过期", "2 / 3", " · — ~ 2000-01-01" })
                Assert.Contains(expected, text);
        }

        [Fact]
        public void DataCenterExportsThenImportsAfterConfirmingTheManifest()
        {
            string theme = Path.Combine(AddInTestEnv.NorveDexDir, "ui-theme.json");
            Directory.CreateDirectory(Path.Combine(AddInTestEnv.NorveDexDir, "Data"));
            // The theme file reads packed at export and changed after it, so finding packed again
            // afterwards proves the import wrote the pack's copy back.
            File.WriteAllText(theme, "{\"name\":\"packed\"}");
            // A Guid in the folder name keeps each run's packs apart.
            string outDir = Path.Combine(AddInTestEnv.Root, "packs-" + Guid.NewGuid().ToString("N"));
            string confirmText = null;
            Sta(() =>
            {
                using (var form = new DataCenterForm())
                {
                    form.Show();
                    Assert.Contains("files/ui-theme.json", Get<TextBox>(form, "_txtPreview").Text);

                    string zip = form.ExportTo(outDir);
                    Assert.True(File.Exists(zip));
                    File.WriteAllText(theme, "{\"name\":\"changed\"}");

                    Assert.True(form.ImportFrom(zip));
                }
            }, dlg => { confirmText = AddInTestEnv.AllText(dlg); return true; });

            Assert.Contains("files/ui-theme.json", confirmText);
            Assert.Contains("整体 SHA-256", confirmText);
            Assert.Equal("{\"name\":\"packed\"}", File.ReadAllText(theme));
        }

        [Fact]
        public void DataPackPreviewRefusesAZipWithoutManifest()
        {
            string zip = Path.Combine(AddInTestEnv.Root, "nomanifest.zip");
            // The zip holds one data entry and no manifest.json, so Read gives no manifest and an
            // error naming that file.
            using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
                z.CreateEntry("files/other.db");
            var r = DataPackPreview.Read(zip);
            Assert.Null(r.Manifest);
            Assert.Contains("manifest.json", r.Error);
        }

        [Fact]
        public void LoginRefusesAnEmptyFieldBeforeAnyRequest()
        {
            Sta(() =>
            {
                // The address is never reached in this test, because a blank account is refused
                // before any request.
                using (var form = new LoginForm("http://127.0.0.1:9"))
                {
                    // An account made only of spaces counts as empty.
                    Get<TextBox>(form, "_txtUsername").Text = "  ";
                    Get<TextBox>(form, "_txtPassword").Text = "secret";
                    Call(form, "BtnLogin_Click");
                    Assert.Equal("请输入账号和密码", Get<Label>(form, "_lblStatus").Text);
                    Assert.True(Get<AccentButton>(form, "_btnLogin").Enabled);
                    Assert.Null(form.Token);
                }
            }, null);
        }

        [Fact]
        public void LoginEnterWhileALoginRunsSendsNoSecondRequest()
        {
            var log = new CaptureSink();
            AddInTestEnv.CaptureLog(log);
            Sta(() =>
            {
                using (var form = new LoginForm("http://127.0.0.1:9"))
                {
                    Get<TextBox>(form, "_txtUsername").Text = "demo";
                    Get<TextBox>(form, "_txtPassword").Text = "demo123";
                    // Both Enter presses go straight to the form's OnKeyDown with no message
                    // pumping between them, so the second comes while the first login is still
                    // pending.
                    var enter = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                    enter.Invoke(form, new object[] { new KeyEventArgs(Keys.Enter) });
                    enter.Invoke(form, new object[] { new KeyEventArgs(Keys.Enter) }); // the first request is still running
                    // The request to this address fails, so the wait ends once the failure message
                    // shows and the login button is enabled again.
                    Pump(() => Get<Label>(form, "_lblStatus").Text.StartsWith("登录失败") && Get<AccentButton>(form, "_btnLogin").Enabled);
                }
            }, null);
            // The captured log has exactly one login POST, so the second Enter started nothing.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log.Text, "POST http://127.0.0.1:9/api/v1/user/login"));
        }

        [Fact]
        public void LoginHeaderPressAwayFromTheCloseLeavesTheFormOpen()
        {
            Sta(() =>
            {
                using (var form = new LoginForm("http://127.0.0.1:9"))
                {
                    form.Show();
                    var press = typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
                    // A left press at (30, 30) in the header, away from its close button, must not
                    // close the form.
                    press.Invoke(Get<GradientHeader>(form, "_header"), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 30, 30, 0) });
                    Assert.True(form.Visible);
                }
            }, null);
        }

        [Fact]
        public void UiDialogConfirmIsReleasedOnceAnswered()
        {
            Form shown = null;
            bool confirmed = false;
            Sta(() => confirmed = UiDialog.Confirm(null, "确认", "继续吗？"), dlg => { shown = dlg; return true; });
            Assert.True(confirmed);
            // The dialog was answered through its OK button, and once Confirm returned true the
            // dialog was disposed.
            Assert.True(shown.IsDisposed);
        }

        [Fact]
        public void PluginManageListsMarketPluginsAndInstallsOneOnlyWithASession()
        {
            // A fresh folder for each run holds the server's data and the plugin files it serves.
            string root = Path.Combine(AddInTestEnv.Root, "market-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(root, "data"), served = Path.Combine(root, "served");
            string installed = Path.Combine(AddInTestEnv.PluginsDir, "sample");
            // Any earlier install is removed so the market lists sample as 未安装.
            if (Directory.Exists(installed)) Directory.Delete(installed, true);
            Directory.CreateDirectory(data);
            NorveDex.Samples.SamplePluginFolder.CreateIn(served);
            // One market entry for sample at version 1.0.0; the list below shows its name, id,
            // installed version (— until installed), market version and state.
            File.WriteAllText(Path.Combine(data, "plugins.tsv"), "sample\t示例插件\t1.0.0\tNorveDex\ttrial\n");
            // The market account used by the HTTP login below.
            File.WriteAllText(Path.Combine(data, "users.tsv"), "demo\tdemo123\n");

            // Same free-port approach as elsewhere: bind port 0, read the port, release it.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var server = new NorveDex.Stubs.MarketServer.MarketServer(port, data, served))
            {
                server.Start();
                string token;
                using (var http = new System.Net.Http.HttpClient())
                {
                    string body = http.PostAsync(server.Url + "/api/v1/user/login", new System.Net.Http.StringContent(
                        "{\"username\":\"demo\",\"password\":\"demo123\"}")).Result.Content.ReadAsStringAsync().Result;
                    // The token is cut from the JSON reply by a regex; with no match it is an
                    // empty string.
                    token = System.Text.RegularExpressions.Regex.Match(body, "\"token\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
                }
                string session = null, refused = null;
                int unauthorized = 0;
                string[] row = null;
                // Created here but opened and closed on the STA thread, where its forms live.
                var addIn = new AddIn();
                Sta(() =>
                {
                    addIn.AutoOpen();
                    try
                    {
                        // The rescan after an install runs with the add-in's session.
                        int synced = SyncsDone();
                        // SyncsDone counts the sync lines in the log, so waiting for the count to
                        // grow ensures this login's sync has finished before the window opens.
                        addIn.SetTokenFromMarketplace(token, "demo");
                        Pump(() => SyncsDone() > synced);
                        // The session delegate reads the local variable on each call, so setting
                        // session below changes what later installs send; the last argument counts
                        // 401 answers.
                        using (var form = new PluginManageForm(server.Url, () => session, AddInTestEnv.PluginsDir, () => unauthorized++))
                        {
                            form.Show();
                            var list = Get<ListView>(form, "_list");
                            var status = Get<Label>(form, "_lblStatus");
                            Pump(() => list.Items.Count == 1);
                            Assert.Equal(new[] { "示例插件", "sample", "—", "1.0.0", "未安装" },
                                list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text));
                            list.Items[0].Selected = true;

                            Call(form, "OnInstallClick"); // no session: the download answers 401
                            Pump(() => status.Text.StartsWith("安装失败"));
                            // The 401 reached the callback exactly once.
                            Assert.Equal(1, unauthorized);

                            // Installed, then refused at the signature check on the rescan (Mono has no ECDsa).
                            session = token;
                            // Cleared so the wait below sees the new failure message rather than
                            // the one already shown.
                            status.Text = string.Empty;
                            Call(form, "OnInstallClick");
                            Pump(() => status.Text.StartsWith("安装失败"));
                            refused = status.Text;
                            row = list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray();

                            // A licence change reported from another thread reloads the open window.
                            list.Items.Clear();
                            System.Threading.Tasks.Task.Run(() => PluginManageForm.NotifyPermissionUpdated("sample")).Wait();
                            // The list was cleared first, so one item again proves the
                            // notification reloaded it.
                            Pump(() => list.Items.Count == 1);
                        }
                    }
                    finally { addIn.Logout(false); addIn.AutoClose(); }
                }, null);
                // The files stay installed even though the rescan refused the plugin.
                Assert.True(File.Exists(Path.Combine(installed, "bin", "SamplePlugin.dll")));
                Assert.StartsWith("安装失败：签名校验未通过", refused);
                // The installed 1.0.0 now matches the market's 1.0.0, and the state is 未加载 because
                // the signature check refused the plugin.
                Assert.Equal(new[] { "示例插件", "sample", "1.0.0", "1.0.0", "未加载" }, row);
            }
        }

        [Theory]
        [InlineData("http://127.0.0.1:8080/api/v1/user/wechat-scan/3f2a9c")]
        [InlineData("https://open.example/connect/qrconnect?appid=wx0123456789abcdef&redirect_uri=https%3A%2F%2Fmarket.example%2Fcb&state=9f8e7d6c5b4a39281706f5e4d3c2b1a0")]
        public void QrCodeRendersContentAScannerReadsBack(string content)
        {
            // Renders the content and decodes the bitmap with ZXing; the round trip must return
            // the exact text, long query strings included.
            using (var bmp = new QrCodeGenerator(content, 200).Render())
            {
                var reader = new ZXing.BarcodeReader { Options = { PossibleFormats = new[] { ZXing.BarcodeFormat.QR_CODE }, TryHarder = true } };
                Assert.Equal(content, reader.Decode(bmp)?.Text);
            }
        }

        // ---- helpers ----

        private static int SyncsDone()
        {
            // Counts every sync line in the whole log, so callers compare counts taken before and
            // after.
            return System.Text.RegularExpressions.Regex.Matches(AddInTestEnv.ReadLogs(), "登录后同步完成").Count;
        }

        /// <summary>
        /// Reads a non-public instance field by name; GetType().GetField does not return private
        /// fields declared on a base class, so the field must belong to the object's own class.
        /// </summary>
        private static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// Depth-first search returning the first control of type T whose Text matches exactly, or
        /// null.
        /// </summary>
        private static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && c.Text == text) return t;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Invokes a non-public handler of the (sender, EventArgs) shape, passing the target itself
        /// as sender.
        /// </summary>
        private static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(target, new object[] { target, EventArgs.Empty });
        }

        /// <summary>
        /// Runs action on an STA thread. Each modal form that opens is passed to answer: true
        /// closes it as OK (a UiDialog through its OK button), false as Cancel, null leaves it to
        /// answer itself.
        /// </summary>
        private static void Sta(Action action, Func<Form, bool?> answer)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                // Mono posts every WinForms await continuation to the first UI thread of the
                // process (which may be gone); this thread gets its own so the forms' awaits resume here.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                // A created control gives this thread a window handle, so ControlContext can
                // BeginInvoke through it.
                var pump = new Control();
                pump.CreateControl();
                SynchronizationContext.SetSynchronizationContext(new ControlContext(pump));
                // Each modal form is answered once, even if it stays open across ticks, as one
                // answered with null may.
                var seen = new HashSet<Form>();
                // The timer ticks only while this thread pumps messages, that is inside a modal
                // dialog's loop or during Pump's DoEvents.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!f.Modal || !f.Visible || !seen.Add(f)) continue;
                        // With no answer function, every modal dialog is cancelled.
                        bool? ok = answer != null ? answer(f) : false;
                        // A UiDialog is accepted through its OK button so its own handler runs;
                        // any other form is closed with its DialogResult set.
                        if (ok == true && f is UiDialog) Click(Get<AccentButton>(f, "_btnOk"));
                        else if (ok != null) { f.DialogResult = ok.Value ? DialogResult.OK : DialogResult.Cancel; f.Close(); }
                    }
                };
                timer.Start();
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally { timer.Dispose(); pump.Dispose(); WindowsFormsSynchronizationContext.AutoInstall = true; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Fails the test if the action takes more than 60 s; an exception from the action is
            // rethrown wrapped.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "UI action did not finish");
            if (error != null) throw new Exception("UI action failed", error);
        }

        private static void Pump(Func<bool> done)
        {
            // Pumps messages every 20 ms until done holds, failing after 20 s.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for the form");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private sealed class ControlContext : SynchronizationContext
        {
            private readonly Control _control;
            public ControlContext(Control control) { _control = control; }
            /// <summary>
            /// Post queues the callback on the pump control's thread; Send is not overridden, so it
            /// runs callbacks directly on the calling thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { _control.BeginInvoke(d, state); }
            public override SynchronizationContext CreateCopy() { return this; }
        }

        /// <summary>
        /// Same as the Click in ExcelHostTests: raises Click through the protected OnClick.
        /// </summary>
        private static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }
    }
}
