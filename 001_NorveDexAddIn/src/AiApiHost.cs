/*
 * Runs a local HTTP service on the loopback interface that lets an outside client list plugin
 * commands, run the ones flagged for AI use and read the host workbook's current state. Start
 * creates an HttpListener and a background thread whose loop hands each incoming request to the
 * thread pool. There HandleRequest adds CORS headers, checks body size, a per-IP sliding-window
 * rate limit and a Bearer token, then routes by lowercased path to one of four handlers. The tools
 * and execute handlers both locate a plugin's commands.json by scanning manifests in the first
 * plugin directory that exists. Every response is JSON built by hand and sent through WriteJson,
 * while the rate-limit map (under one lock) and the volatile running flag are the state shared
 * across threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ExcelDna.Integration;
using NorveDex.Platform.CommandBus;
using NorveDex.Platform.PluginManagement;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// AI 只读 API 宿主 — 内置 HTTP 服务，供外部 AI 访问 NorveDex 能力
    /// </summary>
    /// <remarks>
    /// 端点列表（v1.1）：
    /// - GET  /health                   — 返回状态和已加载插件列表
    /// - GET  /tools                    — 返回全部 MCP 工具定义（aiExposed=true 的命令）
    /// - POST /execute                  — 执行指定命令（需 pluginId + commandId）
    /// - GET  /context                  — 只读获取当前 Excel 工作簿信息
    ///
    /// 安全策略（最小强制机制）：
    /// 1. 启动时生成随机 Bearer token，存储在 %APPDATA%\NorveDex\config\ai_api_token.txt
    /// 2. 所有端点需 Authorization: Bearer {token}
    /// 3. 请求体大小上限 1MB (Content-Length 检查)
    /// 4. 速率限制：单 IP 统一 10 秒 60 次（滑动窗口）
    /// 5. CORS 允许本地来源（不限制，因只绑定 127.0.0.1）
    /// 6. /execute 仅允许执行 commands.json 中 aiExposed=true 的命令
    ///
    /// 默认监听 http://127.0.0.1:28765/
    /// </remarks>
    internal sealed class AiApiHost : IDisposable
    {
        /// <summary>
        /// Source of the loaded plugin ids used by the health and tools endpoints and by the
        /// commands.json lookup.
        /// </summary>
        private readonly LoadManager _loadManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Created anew by each successful Start, read by the listener thread, and dropped by
        /// Dispose after stopping.
        /// </summary>
        private HttpListener? _listener;
        private Thread? _listenerThread;
        /// <summary>
        /// Volatile because Start and Stop write it on the caller's thread while ListenLoop reads
        /// it on its own thread.
        /// </summary>
        private volatile bool _running;
        private readonly string _baseUrl;
        /// <summary>
        /// Set once in the constructor, from the caller or from LoadOrGenerateToken; neither path
        /// leaves it null, so CheckAuth runs on every request that reaches it.
        /// </summary>
        private readonly string? _authToken;

        // 审计日志 & 请求大小限制
        private readonly string? _auditLogPath;
        /// <summary>
        /// Compared only with the declared Content-Length, not with the bytes actually read.
        /// </summary>
        private const int MaxRequestBodyBytes = 1024 * 1024; // 1 MB

        // 速率限制
        private readonly Dictionary<string, List<long>> _rateLimitMap = new Dictionary<string, List<long>>();
        private readonly object _rateLimitLock = new object();
        /// <summary>
        /// Together with the next constant this allows at most 60 accepted requests per IP in any
        /// 10-second span.
        /// </summary>
        private const int RateLimitWindowSeconds = 10;
        private const int RateLimitMaxRequests = 60;

        private const int DefaultPort = 28765;

        /// <summary>
        /// A null logger falls back to the global Serilog logger, and a null or empty token makes
        /// the host load or create a persisted one.
        /// </summary>
        public AiApiHost(LoadManager loadManager, ILogger logger, int port = DefaultPort, string? authToken = null)
        {
            _loadManager = loadManager ?? throw new ArgumentNullException(nameof(loadManager));
            _logger = logger ?? Log.Logger;
            // Binds to the loopback address only; with the default port this yields a prefix
            // ending in a slash, which HttpListener requires for registration.
            _baseUrl = $"http://127.0.0.1:{port}/";
            if (string.IsNullOrEmpty(authToken))
            {
                _authToken = LoadOrGenerateToken();
            }
            else
            {
                _authToken = authToken;
            }

            // 审计日志路径
            try
            {
                // Folder creation failures are swallowed in the catch below, so auditing silently
                // switches off instead of failing construction.
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveDex", "logs");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                _auditLogPath = Path.Combine(logDir, "ai_api_audit.log");
            }
            catch { _auditLogPath = null; }
        }

        /// <summary>
        /// 启动 API 宿主
        /// </summary>
        public void Start()
        {
            // Calling Start again while running does nothing; after a failed start the flag is
            // false, so Start can be retried.
            if (_running) return;
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add(_baseUrl);
                _listener.Start();
                // The flag is set before the thread starts so the loop condition is already true
                // when ListenLoop first checks it.
                _running = true;
                // A background thread does not keep the process alive once the host application
                // exits.
                _listenerThread = new Thread(ListenLoop) { IsBackground = true, Name = "AiApiHost-Listener" };
                _listenerThread.Start();
                _logger.Information("[AiApiHost] 已启动，监听 {Url}", _baseUrl);
            }
            catch (Exception ex)
            {
                // A bind failure is logged rather than thrown, leaving the host stopped while the
                // add-in keeps working.
                _logger.Warning(ex, "[AiApiHost] 启动失败（端口可能被占用或权限不足）");
                _running = false;
            }
        }

        /// <summary>
        /// 停止 API 宿主
        /// </summary>
        public void Stop()
        {
            if (!_running) return;
            // Clearing the flag first means that when Stop makes the blocked GetContext throw,
            // ListenLoop exits instead of looping again.
            _running = false;
            try
            {
                // Stopping the listener aborts the pending GetContext call, which ListenLoop
                // catches as its shutdown signal.
                _listener?.Stop();
            }
            catch { }
            _logger.Information("[AiApiHost] 已停止");
        }

        public void Dispose()
        {
            // After Dispose a later Start would build a fresh listener, since Start does not check
            // whether the host was disposed.
            Stop();
            _listener = null;
        }

        /// <summary>
        /// Blocks on GetContext and hands each request to the thread pool, so several handlers can
        /// run at once and any state they share must be locked.
        /// </summary>
        private void ListenLoop()
        {
            while (_running)
            {
                HttpListenerContext? ctx = null;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    // Listener was aborted (shutdown), exit gracefully
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                // ctx is declared inside the loop body, so each queued callback captures its own
                // request context.
                ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
            }
        }

        /// <summary>
        /// 处理健康检查请求
        /// </summary>
        private void HandleHealth(HttpListenerContext ctx)
        {
            // Accepts any HTTP method; the reply looks like
            // {"status":"ok",...,"plugins":["a","b"]} with one entry per loaded plugin id.
            var sb = new StringBuilder(256);
            sb.Append('{');
            sb.Append("\"status\":\"ok\"");
            sb.Append(",\"service\":\"NorveDex-AiApiHost\"");
            sb.Append(",\"version\":\"1.0\"");
            var loaded = _loadManager.GetLoadedPluginIds();
            sb.Append(",\"plugins\":[");
            for (int i = 0; i < loaded.Count; i++)
            {
                // A comma is written before every element but the first, so an empty plugin list
                // gives "plugins":[].
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(EscapeJson(loaded[i])).Append('"');
            }
            sb.Append(']');
            sb.Append('}');
            WriteJson(ctx, 200, sb.ToString());
        }

        /// <summary>
        /// 处理 API 请求（路由分发）
        /// </summary>
        private void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                // CORS 响应头
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization";

                string method = ctx.Request.HttpMethod;
                // AbsolutePath has no query string; for example "/Tools" becomes "tools", while
                // "/tools/" becomes "tools/" and falls through to the 404 case.
                string path = ctx.Request.Url.AbsolutePath.TrimStart('/').ToLowerInvariant();

                // CORS 预检
                if (method == "OPTIONS")
                {
                    // Preflight requests are answered before the size, rate and token checks,
                    // because browsers send preflights without the Authorization header.
                    ctx.Response.StatusCode = 204;
                    ctx.Response.Close();
                    return;
                }

                // A request sent without a Content-Length header reports -1 here and is not
                // rejected by this check.
                if (ctx.Request.ContentLength64 > MaxRequestBodyBytes)
                {
                    WriteJson(ctx, 413, MkError("payload_too_large", "Request body exceeds maximum size of " + MaxRequestBodyBytes + " bytes"));
                    return;
                }

                // Requests whose remote endpoint cannot be read all share one rate-limit bucket
                // under the key "unknown".
                string clientIp = ctx.Request.RemoteEndPoint?.Address?.ToString() ?? "unknown";
                // The rate check comes before the token check, so requests that later fail
                // authentication still use up the IP's quota.
                if (!CheckRateLimit(clientIp))
                {
                    WriteJson(ctx, 429, MkError("rate_limited", "Too many requests from " + clientIp + ". Limit: " + RateLimitMaxRequests + " per " + RateLimitWindowSeconds + "s"));
                    return;
                }

                if (_authToken != null && !CheckAuth(ctx.Request))
                {
                    AuditLog("DENY", clientIp, path, "unauthorized", null, null);
                    WriteJson(ctx, 401, MkError("unauthorized", "Invalid or missing Bearer token"));
                    return;
                }

                // Routing is by exact, lowercased path; health skips the method check that the
                // other three endpoints apply.
                switch (path)
                {
                    case "health":
                        HandleHealth(ctx);
                        break;
                    case "tools":
                        if (method == "GET") HandleListTools(ctx);
                        else WriteJson(ctx, 405, MkError("method_not_allowed", "GET only"));
                        break;
                    case "execute":
                        if (method == "POST") HandleExecute(ctx);
                        else WriteJson(ctx, 405, MkError("method_not_allowed", "POST only"));
                        break;
                    case "context":
                        if (method == "GET") HandleContext(ctx);
                        else WriteJson(ctx, 405, MkError("method_not_allowed", "GET only"));
                        break;
                    default:
                        WriteJson(ctx, 404, MkError("not_found", "Unknown endpoint: /" + path));
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception message goes back to the client in the 500 body; if the response
                // was already closed, the second write fails and is swallowed.
                _logger.Warning(ex, "[AiApiHost] HandleRequest 异常");
                try { WriteJson(ctx, 500, MkError("internal_error", ex.Message)); } catch { }
            }
        }


        /// <summary>
        /// 获取插件基础目录路径
        /// </summary>
        private string? GetPluginBaseDir()
        {
            // Returns the first candidate that exists, or null if none does or path building
            // throws; with a base directory X\bin\ the candidates resolve to X\bin\plugins,
            // X\plugins, X\Plugins and the per-user application data folder.
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var candidates = new[]
                {
                    Path.Combine(baseDir, "plugins"),
                    Path.Combine(Path.GetDirectoryName(baseDir.TrimEnd('\\')), "plugins"),
                    Path.Combine(baseDir, "..", "Plugins"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                        "NorveDex", "Plugins"),
                };
                foreach (var c in candidates)
                {
                    // GetFullPath collapses the ".." segment of the third candidate before the
                    // existence check.
                    var full = Path.GetFullPath(c);
                    if (Directory.Exists(full)) return full;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 处理工具列表请求
        /// </summary>
        private void HandleListTools(HttpListenerContext ctx)
        {
            // Builds one tool per aiExposed command of each loaded plugin, named
            // "pluginId.commandId", with aiDescription as the description and notes as the
            // fallback.
            var loaded = _loadManager.GetLoadedPluginIds();
            var sb = new StringBuilder(4096);
            sb.Append('{');
            sb.Append("\"tools\":[");

            bool first = true;
            foreach (var pluginId in loaded)
            {
                string? commandsJson = TryReadCommandsJson(pluginId);
                // Plugins whose commands.json cannot be found or read are left out without an
                // error in the response.
                if (string.IsNullOrEmpty(commandsJson)) continue;

                var commandObjects = JsonUtil.ExtractObjectArrayRaw(commandsJson, "commands");
                if (commandObjects == null || commandObjects.Count == 0) continue;
                foreach (var cmd in commandObjects)
                {
                    var aiExposed = JsonUtil.ExtractBool(cmd, "aiExposed");
                    // A missing or false flag both exclude the command; only an explicit true
                    // lists it.
                    if (aiExposed != true) continue;

                    var id = JsonUtil.ExtractString(cmd, "id");
                    var name = JsonUtil.ExtractString(cmd, "name");
                    var category = JsonUtil.ExtractString(cmd, "category");
                    var aiDesc = JsonUtil.ExtractString(cmd, "aiDescription");
                    // This text is appended verbatim as inputSchema below, so the response stays
                    // valid JSON only when it holds a JSON value.
                    var aiParams = JsonUtil.ExtractString(cmd, "aiParams"); // raw JSON string
                    var notes = JsonUtil.ExtractString(cmd, "notes");

                    // Entries without an id are skipped before the comma logic runs, so they leave
                    // no stray separators.
                    if (string.IsNullOrEmpty(id)) continue;

                    // first is shared across all plugins, so commas separate tools from different
                    // plugins as well.
                    if (!first) sb.Append(',');
                    first = false;

                    sb.Append('{');
                    sb.Append("\"name\":\"").Append(EscapeJson(pluginId)).Append('.').Append(EscapeJson(id)).Append('"');
                    sb.Append(",\"description\":");
                    sb.Append('"').Append(EscapeJson(string.IsNullOrEmpty(aiDesc) ? notes : aiDesc)).Append('"');
                    sb.Append(",\"pluginId\":\"").Append(EscapeJson(pluginId)).Append('"');
                    sb.Append(",\"commandId\":\"").Append(EscapeJson(id)).Append('"');
                    sb.Append(",\"commandName\":\"").Append(EscapeJson(name ?? id)).Append('"');
                    if (!string.IsNullOrEmpty(category))
                        sb.Append(",\"category\":\"").Append(EscapeJson(category)).Append('"');
                    sb.Append(",\"inputSchema\":");
                    if (!string.IsNullOrEmpty(aiParams))
                        sb.Append(aiParams); // raw JSON object
                    else
                        sb.Append("{\"type\":\"object\",\"properties\":{},\"additionalProperties\":true}");
                    sb.Append('}');
                }
            }

            sb.Append("]}");
            WriteJson(ctx, 200, sb.ToString());
        }

        /// <summary>
        /// 处理命令执行请求
        /// </summary>
        /// <remarks>
        /// AI 执行权限门控：仅允许执行 commands.json 中 aiExposed=true 的命令
        /// </remarks>
        private void HandleExecute(HttpListenerContext ctx)
        {
            // Flow is: empty body gives 400, missing ids give 400, a command not flagged for AI
            // gives an audited 403, a thrown exception gives an audited 500, and everything else
            // gives 200 with a success flag.
            string body;
            // Uses the request's declared encoding when present, otherwise UTF-8.
            using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            // A whitespace-only body is treated the same as an empty one.
            if (string.IsNullOrWhiteSpace(body))
            {
                WriteJson(ctx, 400, MkError("bad_request", "Request body is empty"));
                return;
            }

            // Only these two fields are read from the body; nothing else in it is passed to the
            // command.
            var pluginId = JsonUtil.ExtractString(body, "pluginId");
            var commandId = JsonUtil.ExtractString(body, "commandId");

            if (string.IsNullOrEmpty(pluginId) || string.IsNullOrEmpty(commandId))
            {
                WriteJson(ctx, 400, MkError("bad_request", "Missing pluginId or commandId"));
                return;
            }

            // 安全门控：仅允许 aiExposed=true 的命令被 AI 执行
            if (!IsCommandAiExposed(pluginId, commandId))
            {
                // The IP is read again at each audit point because the method has no earlier copy
                // of it.
                string deniedClientIp = ctx.Request.RemoteEndPoint?.Address?.ToString() ?? "unknown";
                AuditLog("DENY", deniedClientIp, "execute", "forbidden", pluginId + "/" + commandId, null);
                WriteJson(ctx, 403, MkError("forbidden", "Command is not exposed to AI: " + pluginId + "/" + commandId));
                return;
            }

            _logger.Information("[AiApiHost] Execute: plugin={Plugin}, cmd={Cmd}", pluginId, commandId);

            string? result;
            try
            {
                // Runs on the thread-pool thread that took the request, not on the listener
                // thread.
                result = CommandBus.ExecuteCommand(pluginId, commandId);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[AiApiHost] ExecuteCommand 异常: {Plugin}/{Cmd}", pluginId, commandId);
                string failedClientIp = ctx.Request.RemoteEndPoint?.Address?.ToString() ?? "unknown";
                AuditLog("ERROR", failedClientIp, "execute", "execution_error", pluginId + "/" + commandId, ex.Message);
                WriteJson(ctx, 500, MkError("execution_error", ex.Message));
                return;
            }

            string clientIp = ctx.Request.RemoteEndPoint?.Address?.ToString() ?? "unknown";
            // Logged as "ok" even when the command returned null; the last field then records
            // "null" instead of "success".
            AuditLog("EXEC", clientIp, "execute", "ok", pluginId + "/" + commandId, result != null ? "success" : "null");

            var sb = new StringBuilder(256);
            sb.Append('{');
            sb.Append("\"success\":");
            sb.Append(result != null ? "true" : "false");
            if (result != null)
            {
                sb.Append(",\"result\":");
                // A result whose first non-space character is { or [ is embedded as raw JSON;
                // anything else is quoted, for example "done" becomes "done" in quotes while "
                // [1,2]" stays an array.
                var trimmed = result.TrimStart();
                if (trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '['))
                    sb.Append(result);
                else
                    sb.Append('"').Append(EscapeJson(result)).Append('"');
            }
            else
            {
                // A null result still answers HTTP 200, with success false and this fixed message.
                sb.Append(",\"error\":\"Plugin not loaded or command not found\"");
            }
            sb.Append('}');

            WriteJson(ctx, 200, sb.ToString());
        }

        /// <summary>
        /// 处理上下文请求 — 只读获取 Excel 当前状态
        /// </summary>
        /// <remarks>
        /// 通过 COM 接口的 InvokeMember 读取当前工作簿、工作表、选区信息。
        /// 纯只读操作，无任何写入行为。
        /// </remarks>
        private void HandleContext(HttpListenerContext ctx)
        {
            // Always answers 200; missing pieces are left out and failures show up as an error
            // field next to whatever was already written.
            var sb = new StringBuilder(512);
            sb.Append('{');

            try
            {
                var app = ExcelDnaUtil.Application;
                if (app == null)
                {
                    sb.Append("\"error\":\"Host application not available\"");
                }
                else
                {
                    // Reports the .NET type name of the application object, not an application
                    // title.
                    sb.Append("\"application\":\"").Append(EscapeJson(app.GetType().Name)).Append('"');

                    // 当前工作簿
                    var wbName = TryGetComProperty(app, "ActiveWorkbook.Name") as string;
                    // With no workbook open the dotted lookup returns null and the field is left
                    // out.
                    if (wbName != null)
                        sb.Append(",\"activeWorkbook\":\"").Append(EscapeJson(wbName)).Append('"');

                    // 当前工作表
                    var sheetName = TryGetComProperty(app, "ActiveSheet.Name") as string;
                    if (sheetName != null)
                        sb.Append(",\"activeSheet\":\"").Append(EscapeJson(sheetName)).Append('"');

                    // 当前选区
                    var sel = TryGetComProperty(app, "Selection");
                    // The selection need not be a range; if it has no Address or Value, those
                    // lookups return null and the fields are left out.
                    if (sel != null)
                    {
                        var selAddr = TryGetComProperty(sel, "Address") as string;
                        if (selAddr != null)
                            sb.Append(",\"selectionAddress\":\"").Append(EscapeJson(selAddr)).Append('"');

                        // 读取选区值
                        try
                        {
                            // A single cell usually gives a scalar, while a multi-cell range gives
                            // a two-dimensional array that ValueToJson turns into nested arrays.
                            var selVal = TryGetComProperty(sel, "Value");
                            if (selVal != null)
                            {
                                sb.Append(",\"selectionValue\":");
                                sb.Append(ValueToJson(selVal));
                            }
                        }
                        catch { /* 选区值可能不可读 */ }
                    }
                }
            }
            catch (Exception ex)
            {
                // The comma goes in only after a field already written before the failure.
                if (sb.Length > 1) sb.Append(',');
                sb.Append("\"error\":\"").Append(EscapeJson(ex.Message)).Append('"');
            }

            // Closes the object even after the error branch, so the body is always a complete JSON
            // object.
            sb.Append('}');
            WriteJson(ctx, 200, sb.ToString());
        }

        // ==================== Helper methods ====================

        /// <summary>
        /// 查找并读取指定插件的 commands.json 原始文本
        /// </summary>
        private string? TryReadCommandsJson(string pluginId)
        {
            // Returns null for plugins that are not loaded; otherwise reads manifests from disk on
            // every call, so each tools or execute request touches the file system.
            try
            {
                var loaded = _loadManager.GetLoadedPluginIds();
                if (!loaded.Contains(pluginId)) return null;

                // 首先尝试在插件目录中查找
                var pluginBaseDir = GetPluginBaseDir();
                if (string.IsNullOrEmpty(pluginBaseDir)) return null;

                var dirs = Directory.GetDirectories(pluginBaseDir);
                foreach (var dir in dirs)
                {
                    var manifestPath = Path.Combine(dir, "plugin.manifest.json");
                    if (!File.Exists(manifestPath)) continue;

                    var manifestContent = File.ReadAllText(manifestPath);
                    var pid = JsonUtil.ExtractString(manifestContent, "pluginId");
                    // Plugin ids are matched without regard to case against the manifest's
                    // pluginId.
                    if (!string.Equals(pid, pluginId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Found plugin — look for commands.json
                    var commandsPath = Path.Combine(dir, "config", "commands.json");
                    if (File.Exists(commandsPath))
                        return File.ReadAllText(commandsPath);
                    // The first matching manifest decides the result; later folders are not
                    // searched even if this one has no commands.json.
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Read or parse failures are logged and turn into null, which callers treat as a
                // plugin with no commands.
                _logger.Warning(ex, "[AiApiHost] 读取 commands.json 失败: {PluginId}", pluginId);
            }
            return null;
        }

        /// <summary>
        /// 检查某个命令是否允许 AI 执行（commands.json 中 aiExposed=true）
        /// </summary>
        private bool IsCommandAiExposed(string pluginId, string commandId)
        {
            // The first command whose id matches without regard to case decides the answer; no
            // file, no commands array or no match all give false.
            var json = TryReadCommandsJson(pluginId);
            if (string.IsNullOrEmpty(json)) return false;

            var commandObjects = JsonUtil.ExtractObjectArrayRaw(json, "commands");
            if (commandObjects == null) return false;

            foreach (var cmd in commandObjects)
            {
                var id = JsonUtil.ExtractString(cmd, "id");
                if (!string.Equals(id, commandId, StringComparison.OrdinalIgnoreCase))
                    continue;
                var aiExposed = JsonUtil.ExtractBool(cmd, "aiExposed");
                return aiExposed == true;
            }
            return false;
        }

        /// <summary>
        /// 校验 Bearer token
        /// </summary>
        private bool CheckAuth(HttpListenerRequest request)
        {
            // The scheme word is matched without regard to case and the token with exact ordinal
            // comparison; for example "bearer abc " yields "abc" after Substring(7) and Trim.
            string? authHeader = request.Headers["Authorization"];
            if (string.IsNullOrEmpty(authHeader)) return false;
            if (!authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            var token = authHeader.Substring(7).Trim();
            return string.Equals(token, _authToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// 在 %APPDATA%\NorveDex\config\ai_api_token.txt 加载或生成随机 token
        /// </summary>
        private string LoadOrGenerateToken()
        {
            // Reuses a saved token of at least 16 characters; otherwise writes a new one to the
            // file, and if any file step throws, returns a token kept only in memory, so it
            // changes on the next start.
            try
            {
                string configDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NorveDex", "config");
                if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
                string tokenPath = Path.Combine(configDir, "ai_api_token.txt");
                if (File.Exists(tokenPath))
                {
                    string savedToken = File.ReadAllText(tokenPath).Trim();
                    if (!string.IsNullOrEmpty(savedToken) && savedToken.Length >= 16)
                    {
                        _logger.Information("[AiApiHost] 使用已有 token: {Prefix}...", savedToken.Substring(0, 8));
                        return savedToken;
                    }
                }
                string newToken = GenerateSecureToken();
                File.WriteAllText(tokenPath, newToken);
                _logger.Information("[AiApiHost] 已生成新 token: {Prefix}...", newToken.Substring(0, 8));
                return newToken;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[AiApiHost] Token 生成/持久化失败，本次会话使用临时 token");
                return GenerateSecureToken();
            }
        }

        /// <summary>
        /// Turns 32 random bytes into 64 lowercase hex characters, well above the 16-character
        /// length needed for reuse.
        /// </summary>
        private static string GenerateSecureToken()
        {
            byte[] buf = new byte[32];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(buf);
            }
            var sb = new StringBuilder(64);
            foreach (byte b in buf) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// 按 IP 的速率限制。返回 true = 允许
        /// </summary>
        private bool CheckRateLimit(string clientIp)
        {
            // Sliding window in ticks of 100 ns, so the window is 100,000,000 ticks; with 60
            // stamps inside the last 10 s the 61st request is refused and not recorded, and it is
            // allowed again once the oldest stamp ages out.
            lock (_rateLimitLock)
            {
                long nowTicks = DateTime.UtcNow.Ticks;
                long windowTicks = RateLimitWindowSeconds * TimeSpan.TicksPerSecond;

                if (!_rateLimitMap.TryGetValue(clientIp, out var timestamps))
                {
                    timestamps = new List<long>();
                    _rateLimitMap[clientIp] = timestamps;
                }

                // A stamp exactly one window old is kept; only strictly older ones are dropped.
                timestamps.RemoveAll(t => nowTicks - t > windowTicks);

                if (timestamps.Count >= RateLimitMaxRequests)
                {
                    _logger.Warning("[AiApiHost] 速率限制触发: {Ip} 在 {Seconds}s 内超过 {Max} 次请求",
                        clientIp, RateLimitWindowSeconds, RateLimitMaxRequests);
                    return false;
                }

                timestamps.Add(nowTicks);

                // 清理过期 IP（防止内存泄漏）
                if (_rateLimitMap.Count > 1000)
                {
                    var expired = new List<string>();
                    foreach (var kvp in _rateLimitMap)
                    {
                        if (kvp.Value.Count == 0 || nowTicks - kvp.Value[kvp.Value.Count - 1] > windowTicks * 6)
                            expired.Add(kvp.Key);
                    }
                    foreach (var ip in expired) _rateLimitMap.Remove(ip);
                }

                return true;
            }
        }

        /// <summary>
        /// 异步审计日志（写文件）
        /// </summary>
        private void AuditLog(string action, string clientIp, string endpoint, string status, string? target, string? result)
        {
            // Writes one line with the UTC timestamp in brackets, action, IP, "/" plus endpoint,
            // status, target and result, with "-" for null; the append is queued so the request
            // does not wait, and write errors are dropped.
            try
            {
                if (string.IsNullOrEmpty(_auditLogPath)) return;
                string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                string line = string.Format("[{0}] {1} {2} /{3} {4} {5} {6}\r\n", ts, action, clientIp, endpoint, status, target ?? "-", result ?? "-");
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { File.AppendAllText(_auditLogPath, line, Encoding.UTF8); } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// 通过 COM 接口获取属性值（支持以 . 分隔的属性路径）
        /// </summary>
        private object? TryGetComProperty(object obj, string propertyPath)
        {
            // Walks a dotted path one property at a time with reflection, which reaches COM
            // objects through late binding; for "ActiveWorkbook.Name" it reads ActiveWorkbook and
            // then Name, and any null step or exception returns null.
            if (obj == null || string.IsNullOrEmpty(propertyPath)) return null;

            var current = obj;
            var parts = propertyPath.Split('.');
            foreach (var part in parts)
            {
                if (current == null) return null;
                try
                {
                    current = current.GetType().InvokeMember(
                        part,
                        System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty,
                        null,
                        current,
                        null);
                }
                catch
                {
                    return null;
                }
            }
            return current;
        }

        /// <summary>
        /// 将 Excel 值转为 JSON 字符串
        /// </summary>
        private string ValueToJson(object? value)
        {
            // Treats any array as two-dimensional and recurses into each element, producing an
            // array of row arrays.
            if (value == null) return "null";
            if (value is Array arr)
            {
                var sb = new StringBuilder(256);
                sb.Append('[');
                int rows = arr.GetLength(0);
                int cols = arr.GetLength(1);
                // Honours the array's own lower bounds, so a 1-based 2-by-3 range value becomes
                // [[a,b,c],[d,e,f]].
                int rowBase = arr.GetLowerBound(0);
                int colBase = arr.GetLowerBound(1);
                for (int r = 0; r < rows; r++)
                {
                    if (r > 0) sb.Append(',');
                    sb.Append('[');
                    for (int c = 0; c < cols; c++)
                    {
                        if (c > 0) sb.Append(',');
                        sb.Append(ValueToJson(arr.GetValue(rowBase + r, colBase + c)));
                    }
                    sb.Append(']');
                }
                sb.Append(']');
                return sb.ToString();
            }
            if (value is bool b) return b ? "true" : "false";
            // Invariant culture keeps the decimal separator a dot whatever the machine's locale.
            if (value is int || value is long || value is double || value is float || value is decimal)
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            // Dates become quoted strings in a fixed format with no time zone.
            if (value is DateTime dt) return "\"" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "\"";
            if (value is string s) return "\"" + EscapeJson(s) + "\"";
            // Any other type is quoted using its ToString text.
            return "\"" + EscapeJson(value.ToString()) + "\"";
        }

        // ==================== JSON 序列化基础方法 ====================

        private static string EscapeJson(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '\"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces {"error":{"code":"...","message":"..."}}, the body shared by all error replies.
        /// </summary>
        private static string MkError(string code, string message)
        {
            // Manual JSON construction — does NOT depend on reflection-based serialization
            return "{\"error\":{\"code\":\"" + EscapeJsonStatic(code) + "\",\"message\":\"" + EscapeJsonStatic(message) + "\"}}";
        }

        private static string EscapeJsonStatic(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '\"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets the status, content type and exact length before writing the UTF-8 bytes, swallows
        /// write errors and always closes the response, so a handler gets only one effective call
        /// per request.
        /// </summary>
        private static void WriteJson(HttpListenerContext ctx, int statusCode, string json)
        {
            try
            {
                ctx.Response.StatusCode = statusCode;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Flush();
            }
            catch { }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }
    }
}
