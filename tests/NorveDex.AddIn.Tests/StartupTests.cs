/*
 * Runs AutoOpen and AutoClose on an STA thread while capturing the log. While the add-in is
 * running, the API host must answer /health given the token; after close, requests to it must
 * fail. The log must show the completion line, no step failure, each start-up step's last line,
 * and a stop line for the API host and each timer.
 */
using System;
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
            AddInTestEnv.UseDefaultTheme();
            AddInTestEnv.WaitForApiPort();
            var log = new CaptureSink();
            AddInTestEnv.CaptureLog(log);
            var addIn = new AddIn();
            HttpStatusCode health = 0;
            AddInTestEnv.RunSta(() =>
            {
                addIn.AutoOpen();
                health = AddInTestEnv.Api("/health", AddInTestEnv.ApiToken()).StatusCode;
                addIn.AutoClose();
            });

            Assert.Equal(HttpStatusCode.OK, health);
            // After AutoClose nothing answers, so the request fails with an exception instead of
            // returning any status code.
            Assert.ThrowsAny<HttpRequestException>(() => AddInTestEnv.Api("/health", null));

            Assert.Contains("=== AddIn.AutoOpen 完成 ===", log.Text);
            Assert.DoesNotContain("启动步骤失败", log.Text);
            // The last line each start-up step logs when it gets through.
            foreach (var step in new[] { "兼容检测完成", "Token 加载完成", "待生效更新检测完成", "宿主代理初始化完成", "UI 管理器初始化完成",
                "数据库迁移器已注入加载管理器", "授权状态评估", "加载管理器初始化完成", "函数数据同步定时器已启动" })
                Assert.Contains(step, log.Text);
            foreach (var stopped in new[] { "AI API Host 已停止", "更新定时器已停止", "授权心跳定时器已停止", "函数数据同步定时器已停止", "按钮 DLL 自动更新定时器已停止",
                "=== AddIn.AutoClose 完成 ===" })
                Assert.Contains(stopped, log.Text);
        }
    }
}
