/*
 * Seeds a saved token and a pending-delete list that names an old DLL, then starts the add-in. It
 * checks that start-up restores the session and that the ribbon's login label and logout
 * visibility follow the session state. It also checks that logout clears both the logged-in flag
 * and the stored token. After start-up, the pending-delete list and the file it names must both be
 * gone.
 */
using System.IO;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    public class SessionTests
    {
        [Fact]
        public void Start_up_restores_the_saved_session_and_clears_old_update_files_and_logout_forgets_it()
        {
            AddInTestEnv.UseDefaultTheme();
            AddInTestEnv.CaptureLog(new CaptureSink());
            var runtime = Path.Combine(AddInTestEnv.NorveDexDir, "runtime");
            Directory.CreateDirectory(runtime);
            var oldDll = Path.Combine(AddInTestEnv.Root, "old-plugin.dll");
            File.WriteAllText(oldDll, "old");
            // The list holds one path per line; start-up is expected to delete each listed file
            // and then the list itself.
            File.WriteAllText(Path.Combine(runtime, "pending-delete.txt"), oldDll + "\n");
            TokenManager.SaveToken("session-token", "李雷");

            bool restored = false, afterLogout = true, logoutVisible = false, logoutVisibleAfter = true;
            string user = null, loginLabel = null, loginLabelAfter = null;
            var ribbon = new RibbonUI();
            AddInTestEnv.WaitForApiPort();
            var addIn = new AddIn();
            AddInTestEnv.RunSta(() =>
            {
                addIn.AutoOpen();
                try
                {
                    restored = addIn.IsLoggedIn && addIn.CurrentToken == "session-token";
                    user = addIn.CurrentUsername;
                    ribbon.GetLoginLabel(null, ref loginLabel);
                    ribbon.GetLogoutVisible(null, ref logoutVisible);
                    // Logs out with notifyWebPage false, then reads the ribbon getters again to
                    // see the label and logout visibility flip to their logged-out values.
                    addIn.Logout(notifyWebPage: false);
                    afterLogout = addIn.IsLoggedIn;
                    ribbon.GetLoginLabel(null, ref loginLabelAfter);
                    ribbon.GetLogoutVisible(null, ref logoutVisibleAfter);
                }
                finally { addIn.AutoClose(); }
            });

            Assert.True(restored);
            Assert.Equal("李雷", user);
            Assert.Equal("已登录", loginLabel);
            Assert.True(logoutVisible);
            Assert.False(afterLogout);
            Assert.Equal("登录", loginLabelAfter);
            Assert.False(logoutVisibleAfter);
            Assert.Null(TokenManager.LoadToken());
            Assert.False(File.Exists(oldDll));
            Assert.False(File.Exists(Path.Combine(runtime, "pending-delete.txt")));
        }
    }
}
