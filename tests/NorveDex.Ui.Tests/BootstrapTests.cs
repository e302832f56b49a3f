/*
 * These tests cover the ways ThemeBootstrap puts a theme onto open forms: Install themes each
 * newly shown form, SyncFromProvider reads theme JSON from a delegate, and Subscribe takes pushes
 * from an IThemeService. They also check that UiWindowChannel opens a registered form. GlobalTheme
 * and the bootstrap hooks are process-wide state, so each test sets GlobalTheme itself and undoes
 * Install, sync or Subscribe in a finally block.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Ui;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Theme;
using NorveDex.Ui.Framework.Ui.Theme;
using Xunit;

namespace NorveDex.Ui.Tests
{
    public class BootstrapTests
    {
        /// <summary>Plain theme service standing for the host's: Set pushes to the subscriber.</summary>
        private sealed class PlainThemeService : IThemeService, IThemeSubscription
        {
            /// <summary>
            /// Holds the single current subscriber: Subscribe overwrites it, and Dispose clears it,
            /// which the unsubscribe test detects as null.
            /// </summary>
            public IThemeSink Sink;
            public ThemeSettings Current = ThemeSettings.GetDefault();

            public ThemeSettings GetCurrent() { return Current; }
            public bool Set(ThemeSettings settings)
            {
                Current = settings;
                // The value is stored before the sink is notified, so a sink that calls GetCurrent
                // during the callback already sees the new settings; with no sink the value is
                // only stored.
                if (Sink != null) Sink.OnThemeChanged(settings);
                return true;
            }
            public bool ResetToDefault() { return Set(ThemeSettings.GetDefault()); }
            public ThemeSettings CreatePreset(string name) { return ThemeSettings.CreatePreset(name); }
            /// <summary>
            /// The service returns itself as the subscription, so disposing the subscription clears
            /// Sink.
            /// </summary>
            public IThemeSubscription Subscribe(IThemeSink sink) { Sink = sink; return this; }
            public void Dispose() { Sink = null; }
        }

        [Fact]
        public void InstallThemesANewlyOpenedFormOnce()
        {
            var dark = ThemeSettings.CreatePreset("dark");
            GlobalTheme.SetCurrent(dark);
            ThemeBootstrap.Install();
            try
            {
                using (var f = new Form())
                {
                    f.Show();
                    // The theme is applied after Show rather than inside it, so the test pumps
                    // messages until the back colour equals dark.WindowBack and asserts that this
                    // happened.
                    Assert.True(TestUi.PumpUntil(() => f.BackColor.ToArgb() == dark.WindowBack));
                    // The test sets Red after theming and pumps again, which checks that the hook
                    // themes a form only once: a later message pass must not put the dark colour
                    // back.
                    f.BackColor = Color.Red;
                    TestUi.Pump();
                    Assert.Equal(Color.Red.ToArgb(), f.BackColor.ToArgb());
                    f.Close();
                }
            }
            finally
            {
                // Uninstall runs in finally so the hook cannot stay active for other tests in the
                // same process.
                ThemeBootstrap.Uninstall();
            }
        }

        [Fact]
        public void SyncFromProviderPicksUpAChangedThemeJson()
        {
            // Clearing the current theme means the "blue-tech" name checked below can only have
            // come from the provider.
            GlobalTheme.SetCurrent(null);
            string json = ThemeSettings.CreatePreset("blue-tech").ToJson();
            var form = new Form();
            form.Show();
            try
            {
                // The first read takes effect before this call returns, since the next assertion
                // runs without pumping.
                ThemeBootstrap.SyncFromProvider(() => json, 50);
                Assert.Equal("blue-tech", GlobalTheme.Current.Name);

                var dark = ThemeSettings.CreatePreset("dark");
                // The lambda captures json, so reassigning it changes what the provider returns on
                // its next call; pumping lets the sync pick up "dark" and reapply it to the open
                // form.
                json = dark.ToJson();
                Assert.True(TestUi.PumpUntil(() => GlobalTheme.Current.Name == "dark"));
                Assert.Equal(dark.WindowBack, form.BackColor.ToArgb());
            }
            finally
            {
                // Stopping the sync in finally keeps the provider from being read again after the
                // test ends.
                ThemeBootstrap.StopSyncFromProvider();
                form.Close();
            }
        }

        [Fact]
        public void SubscribeReappliesAPushedThemeUntilUnsubscribed()
        {
            GlobalTheme.SetCurrent(null);
            var service = new PlainThemeService();
            var form = new Form();
            form.Show();
            TestUi.Pump();
            try
            {
                // The service's Set calls the sink synchronously, so the theme and form colour
                // assertions that follow need no pumping.
                ThemeBootstrap.Subscribe(service);
                var pink = ThemeSettings.CreatePreset("pink-soft");
                service.Set(pink);
                Assert.Equal("pink-soft", GlobalTheme.Current.Name);
                Assert.Equal(pink.WindowBack, form.BackColor.ToArgb());

                // Unsubscribe must dispose the subscription that Subscribe returned, and for this
                // service that nulls Sink.
                ThemeBootstrap.Unsubscribe();
                Assert.Null(service.Sink);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ContractFormsGetTheThemeThroughTheBridgeOnceInstalled()
        {
            var dark = ThemeSettings.CreatePreset("dark");
            GlobalTheme.SetCurrent(dark);
            ThemeBootstrap.Install();
            try
            {
                // A contract form gets the theme through the installed bridge: the form takes
                // WindowBack and its child TreeView takes ControlBack.
                using (var f = new HostedFormContractBase())
                {
                    f.Controls.Add(new TreeView());
                    f.Show();
                    TestUi.Pump();
                    Assert.Equal(dark.WindowBack, f.BackColor.ToArgb());
                    Assert.Equal(dark.ControlBack, f.Controls[0].BackColor.ToArgb());
                    f.Close();
                }
            }
            finally
            {
                ThemeBootstrap.Uninstall();
            }
        }

        [Fact]
        public void WindowChannelOpensARegisteredFormOnce()
        {
            ThemeBootstrap.Install();
            var owner = new Form();
            owner.Show();
            try
            {
                UiWindowChannel.Register("ndx-test-window", () => new Form { Text = "ndx-test-window" });
                // The same id is shown twice, yet only one form must open, owned by the form whose
                // handle was passed.
                UiWindowChannel.Show("ndx-test-window", owner.Handle);
                UiWindowChannel.Show("ndx-test-window", owner.Handle);
                TestUi.Pump();

                // The open form is found by Text because the registered factory sets Text to the
                // window id.
                var open = Application.OpenForms.Cast<Form>().Where(f => f.Text == "ndx-test-window").ToList();
                Assert.Single(open);
                Assert.Same(owner, open[0].Owner);
                open[0].Close();
            }
            finally
            {
                owner.Close();
                ThemeBootstrap.Uninstall();
            }
        }
    }
}
