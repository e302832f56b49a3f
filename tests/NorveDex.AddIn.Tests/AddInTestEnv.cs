using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The add-in keeps process-wide state (AddIn.Current, ribbon registry, HostBridge, port 28765): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorveDex.AddIn.Tests
{
    /// <summary>
    /// Points %APPDATA% and the Desktop at a temp folder before the add-in first reads them, with
    /// HostSettings.json sending every marketplace call to a closed port on 127.0.0.1.
    /// </summary>
    internal static class AddInTestEnv
    {
        private static readonly object _lock = new object();
        private static string _root;

        public static string Root { get { Init(); return _root; } }
        public static string AppData => Path.Combine(Root, "config");
        public static string NorveDexDir => Path.Combine(AppData, "NorveDex");
        public static string PluginsDir => Path.Combine(NorveDexDir, "Plugins");

        public static void Init()
        {
            lock (_lock)
            {
                if (_root != null) return;
                var root = Path.Combine(Path.GetTempPath(), "norvedex-addin-tests-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(root, "Desktop"));
                Directory.CreateDirectory(Path.Combine(root, "config", "NorveDex", "Plugins"));
                File.WriteAllText(Path.Combine(root, "config", "NorveDex", "HostSettings.json"),
                    "{\n  \"MarketplaceUrl\": \"http://127.0.0.1:9\"\n}");
                _root = root;
            }
        }

        /// <summary>
        /// Runs the action on its own STA thread. Every modal dialog that opens meanwhile is read
        /// (all its texts joined) and closed; the texts come back in opening order.
        /// </summary>
        public static List<string> RunSta(Action action)
        {
            EnsureLog();
            var seen = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in new List<Form>(EnumerateForms()))
                    {
                        if (!f.Modal) continue;
                        seen.Add(AllText(f));
                        f.Close();
                    }
                };
                timer.Start();
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    timer.Dispose();
                    foreach (Form f in new List<Form>(EnumerateForms())) f.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "UI action did not finish");
            if (error != null) throw new Exception("UI action failed", error);
            return seen;
        }

        private static IEnumerable<Form> EnumerateForms()
        {
            foreach (Form f in Application.OpenForms) yield return f;
        }

        public static string AllText(Control c)
        {
            var text = c.Text ?? string.Empty;
            foreach (Control child in c.Controls) text += "\n" + AllText(child);
            return text;
        }

        /// <summary>GET/POST against the local AI API with or without its bearer token.</summary>
        public static HttpResponseMessage Api(string path, string token, string postBody = null)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                var req = new HttpRequestMessage(postBody == null ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:28765" + path);
                if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                if (postBody != null) req.Content = new StringContent(postBody, System.Text.Encoding.UTF8, "application/json");
                var resp = client.SendAsync(req).GetAwaiter().GetResult();
                resp.Content.LoadIntoBufferAsync().GetAwaiter().GetResult();
                return resp;
            }
        }

        /// <summary>
        /// Waits (up to a minute) until nothing else listens on the AI API port, e.g. another test
        /// run on the same machine.
        /// </summary>
        public static void WaitForApiPort()
        {
            for (int i = 0; i < 600; i++)
            {
                try
                {
                    var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 28765);
                    probe.Start();
                    probe.Stop();
                    return;
                }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
        }

        public static string ApiToken()
        {
            return File.ReadAllText(Path.Combine(NorveDexDir, "config", "ai_api_token.txt")).Trim();
        }

        /// <summary>Start-up then reads the default theme, whatever other tests left in ui-theme.json.</summary>
        public static void UseDefaultTheme()
        {
            File.Delete(Path.Combine(NorveDexDir, "ui-theme.json"));
        }

        private static readonly CaptureSink _allLogs = new CaptureSink();
        private static CaptureSink _testLog;
        private static Serilog.ILogger _logger;

        /// <summary>Also sends the add-in's log to this sink (until the next call).</summary>
        public static void CaptureLog(CaptureSink sink)
        {
            lock (_lock) _testLog = sink;
            EnsureLog();
        }

        /// <summary>
        /// Every line the add-in logged in this test process: the daily files if AppSettings' own
        /// log ran, then the in-memory log that replaces it from here on.
        /// </summary>
        public static string ReadLogs()
        {
            EnsureLog();
            var text = string.Empty;
            var dir = Path.Combine(Root, "Desktop", "NorveDexLogs");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.log"))
                    using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var r = new StreamReader(s))
                        text += r.ReadToEnd();
            return text + _allLogs.Text;
        }

        /// <summary>
        /// AppSettings sets up its file log once per process and AutoClose closes the log for good, so
        /// the log is (re)pointed at the in-memory sinks before each add-in run.
        /// </summary>
        private static void EnsureLog()
        {
            Init();
            AppSettings.Initialize();
            lock (_lock)
            {
                if (_logger != null && ReferenceEquals(Serilog.Log.Logger, _logger)) return;
                _logger = new Serilog.LoggerConfiguration().MinimumLevel.Information()
                    .WriteTo.Sink(new FanOutSink()).CreateLogger();
                Serilog.Log.Logger = _logger;
            }
        }

        private sealed class FanOutSink : Serilog.Core.ILogEventSink
        {
            public void Emit(Serilog.Events.LogEvent logEvent)
            {
                _allLogs.Emit(logEvent);
                var test = _testLog;
                if (test != null) test.Emit(logEvent);
            }
        }
    }

    /// <summary>Keeps log lines as the add-in's file log writes them (message and exception).</summary>
    internal sealed class CaptureSink : Serilog.Core.ILogEventSink
    {
        private static readonly Serilog.Formatting.Display.MessageTemplateTextFormatter Format =
            new Serilog.Formatting.Display.MessageTemplateTextFormatter("{Message:lj}{NewLine}{Exception}");
        public readonly List<string> Lines = new List<string>();

        public void Emit(Serilog.Events.LogEvent logEvent)
        {
            var w = new StringWriter();
            Format.Format(logEvent, w);
            lock (Lines) Lines.Add(w.ToString());
        }

        public string Text { get { lock (Lines) return string.Join(string.Empty, Lines); } }
    }

    /// <summary>Ribbon control as the host hands it to a callback: id and tag from the XML.</summary>
    internal sealed class RibbonControl : ExcelDna.Integration.CustomUI.IRibbonControl
    {
        public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
        public string Id { get; }
        public string Tag { get; }
    }
}
