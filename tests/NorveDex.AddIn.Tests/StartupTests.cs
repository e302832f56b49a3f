using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    public class StartupTests
    {
        [Fact]
        public void AutoOpen_runs_every_startup_step_and_AutoClose_stops_the_api_and_timers()
        {
            // Start from the user's default theme, whatever other tests left in ui-theme.json.
            File.Delete(Path.Combine(AddInTestEnv.NorveDexDir, "ui-theme.json"));
            AddInTestEnv.WaitForApiPort();
            var addIn = new AddIn();
            HttpStatusCode health = 0;
            AddInTestEnv.RunSta(() =>
            {
                addIn.AutoOpen();
                health = AddInTestEnv.Api("/health", AddInTestEnv.ApiToken()).StatusCode;
                addIn.AutoClose();
            });

            Assert.Equal(HttpStatusCode.OK, health);
            Assert.ThrowsAny<HttpRequestException>(() => AddInTestEnv.Api("/health", null));

            var log = AddInTestEnv.ReadLogs();
            Assert.Contains("=== AddIn.AutoOpen 完成 ===", log);
            Assert.DoesNotContain("启动步骤失败", log);
            foreach (var stopped in new[] { "AI API Host 已停止", "更新定时器已停止", "授权心跳定时器已停止", "函数数据同步定时器已停止", "=== AddIn.AutoClose 完成 ===" })
                Assert.Contains(stopped, log);
        }
    }
}
