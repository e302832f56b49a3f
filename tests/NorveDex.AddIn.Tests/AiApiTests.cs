/*
 * Checks the local AI API in one pass: it installs a plugin folder whose command is aiExposed but
 * which is never loaded, starts AiApiHost over a LoadManager for that folder, and sends requests
 * through AddInTestEnv.Api. The requests cover the token check, the health and tool listings, the
 * execute gate, the answers to a wrong method and a wrong path, and finally the per-client rate
 * limit.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using NorveDex.Platform.Hosting;
using NorveDex.Platform.PluginManagement;
using Serilog;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    public class AiApiTests
    {
        [Fact]
        public void Local_api_answers_with_token_and_refuses_without_it()
        {
            AddInTestEnv.Init();
            // An installed plugin with an aiExposed command that is not loaded (nothing passes the signature gate here).
            var dir = Path.Combine(AddInTestEnv.PluginsDir, "ai.sample");
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "plugin.manifest.json"), "{\"pluginId\":\"ai.sample\",\"version\":\"1.0.0\"}");
            File.WriteAllText(Path.Combine(dir, "config", "commands.json"),
                "{\"commands\":[{\"id\":\"sum\",\"name\":\"求和\",\"aiExposed\":true}]}");

            var host = new HostImpl(new Dictionary<string, string>(), Log.Logger);
            var api = new AiApiHost(new LoadManager(host, AddInTestEnv.PluginsDir, Log.Logger), Log.Logger);
            AddInTestEnv.WaitForApiPort();
            api.Start();
            try
            {
                var token = AddInTestEnv.ApiToken();
                Assert.Equal(HttpStatusCode.Unauthorized, AddInTestEnv.Api("/health", null).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, AddInTestEnv.Api("/tools", "wrong-token").StatusCode);

                var health = AddInTestEnv.Api("/health", token);
                Assert.Equal(HttpStatusCode.OK, health.StatusCode);
                // Nothing is loaded, so health lists no plugins although ai.sample is installed.
                Assert.Contains("\"plugins\":[]", health.Content.ReadAsStringAsync().Result);

                var tools = AddInTestEnv.Api("/tools", token);
                Assert.Equal("{\"tools\":[]}", tools.Content.ReadAsStringAsync().Result);

                // The command is aiExposed, but its plugin is not loaded, so the gate refuses it.
                var exec = AddInTestEnv.Api("/execute", token, "{\"pluginId\":\"ai.sample\",\"commandId\":\"sum\"}");
                Assert.Equal(HttpStatusCode.Forbidden, exec.StatusCode);
                // An empty body names no plugin or command and is a bad request, not a refusal.
                Assert.Equal(HttpStatusCode.BadRequest, AddInTestEnv.Api("/execute", token, "{}").StatusCode);

                var context = AddInTestEnv.Api("/context", token);
                Assert.Equal(HttpStatusCode.OK, context.StatusCode);
                Assert.Contains("Host application not available", context.Content.ReadAsStringAsync().Result);

                Assert.Equal(HttpStatusCode.MethodNotAllowed, AddInTestEnv.Api("/tools", token, "{}").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, AddInTestEnv.Api("/nothing", token).StatusCode);
                // At most 60 requests per client in 10 s, counted before the token check.
                int sent = 10;
                while (AddInTestEnv.Api("/health", token).StatusCode != (HttpStatusCode)429) Assert.True(++sent <= 61, "no rate limit");
            }
            finally
            {
                // Runs even when an assertion fails, so the API host is not left listening and
                // ai.sample is not left installed for later tests.
                api.Stop();
                Directory.Delete(dir, true);
            }
        }
    }
}
