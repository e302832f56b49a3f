// Stand-in for the maker's marketplace server (sign-in, catalogue, permissions, licences, function data,
// button-DLL updates, market page), which can't be had here. It serves 127.0.0.1 only and answers from the
// data files in its data folder (MarketData.cs) and from the plugin folders; it issues no licence and holds no key.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace NorveDex.Stubs.MarketServer
{
    public sealed class MarketServer : IDisposable
    {
        private const int WechatSessionMinutes = 5;

        private readonly HttpListener _listener = new HttpListener();
        private readonly MarketData _data;
        private readonly object _lock = new object();
        /// <summary>会话：token → 用户名（仅内存，重启即失效）</summary>
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>扫码会话：sessionId → 状态</summary>
        private readonly Dictionary<string, WechatSession> _wechat = new Dictionary<string, WechatSession>(StringComparer.Ordinal);

        private sealed class WechatSession
        {
            public DateTime CreatedUtc;
            public string Token;
            public string Username;
        }

        public MarketServer(int port, string dataDir, string pluginsDir = null)
        {
            _data = new MarketData(dataDir, pluginsDir);
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
        }

        /// <summary>服务地址（即宿主 HostSettings 的 MarketplaceUrl）</summary>
        public string Url { get; private set; }

        public void Start()
        {
            _listener.Start();
            var t = new Thread(Loop) { IsBackground = true, Name = "MarketServer" };
            t.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            try
            {
                string path = req.Url.AbsolutePath.TrimEnd('/');
                string[] seg = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(Uri.UnescapeDataString).ToArray();
                Console.WriteLine("{0:HH:mm:ss} {1} {2}", DateTime.Now, req.HttpMethod, req.Url.PathAndQuery);
                Route(req, resp, req.HttpMethod.ToUpperInvariant(), path, seg);
            }
            catch (Exception ex)
            {
                Console.WriteLine("处理失败: " + ex);
                try { Json(resp, 500, Message("服务器内部错误")); } catch { }
            }
            finally
            {
                try { resp.Close(); } catch { }
            }
        }

        private void Route(HttpListenerRequest req, HttpListenerResponse resp, string method, string path, string[] seg)
        {
            if (method == "GET" && path.Length == 0) { MarketPage(resp); return; }
            if (seg.Length < 4 || seg[0] != "api" || seg[1] != "v1") { NotFound(resp); return; }
            string area = seg[2], op = seg[3];
            string arg = seg.Length > 4 ? seg[4] : null;

            if (area == "user" && op == "login" && method == "POST") Login(req, resp);
            else if (area == "user" && op == "wechat-qrcode" && method == "GET") WechatQrCode(req, resp);
            else if (area == "user" && op == "wechat-status" && arg != null) WechatStatus(resp, arg);
            else if (area == "user" && op == "wechat-scan" && arg != null) WechatScan(resp, arg);
            else if (area == "user" && op == "permissions" && seg.Length <= 5) Permissions(req, resp, arg);
            else if (area == "marketplace" && op == "plugins" && seg.Length == 4) Catalogue(req, resp);
            else if (area == "marketplace" && op == "download" && seg.Length == 5) Download(req, resp, arg);
            else if (area == "marketplace" && op == "function-data" && seg.Length == 5) FunctionData(resp, arg);
            else if (area == "license" && (op == "heartbeat" || op == "mine")) License(req, resp);
            else if (area == "update" && op == "dll" && seg.Length == 5 && arg == "versions") DllVersions(resp);
            else if (area == "update" && op == "dll" && seg.Length == 7 && arg == "download") DllDownload(resp, seg[5], seg[6]);
            else NotFound(resp);
        }

        // ---------------- 登录 ----------------

        private void Login(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string body = ReadBody(req);
            string user = (JsonString(body, "username") ?? string.Empty).Trim();
            string pass = JsonString(body, "password") ?? string.Empty;
            if (user.Length == 0 || pass.Length == 0) { Json(resp, 400, Message("请输入账号和密码")); return; }
            var found = _data.Users().FirstOrDefault(u => u.Name == user);
            if (found == null || found.Password != pass) { Json(resp, 401, Message("用户名或密码错误")); return; }
            string token = NewSession(found.Name);
            Json(resp, 200, "{\"token\":" + Q(token) + ",\"username\":" + Q(found.Name) + "}");
        }

        private void WechatQrCode(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string id = RandomHex(16);
            lock (_lock) _wechat[id] = new WechatSession { CreatedUtc = DateTime.UtcNow };
            // 二维码内容：打开此地址即代表手机扫码并确认
            string url = "http://" + req.Url.Authority + "/api/v1/user/wechat-scan/" + id;
            Json(resp, 200, "{\"sessionId\":" + Q(id) + ",\"qrCodeUrl\":" + Q(url) + "}");
        }

        private void WechatStatus(HttpListenerResponse resp, string id)
        {
            WechatSession s = FindWechat(id);
            if (s == null) Json(resp, 200, "{\"status\":\"expired\"}");
            else if (s.Token == null) Json(resp, 200, "{\"status\":\"pending\"}");
            else Json(resp, 200, "{\"status\":\"confirmed\",\"token\":" + Q(s.Token) + ",\"username\":" + Q(s.Username) + "}");
        }

        private void WechatScan(HttpListenerResponse resp, string id)
        {
            WechatSession s = FindWechat(id);
            var user = _data.Users().FirstOrDefault(u => u.Wechat);
            if (s == null || user == null)
            {
                Html(resp, 404, "<p>二维码已过期或没有绑定微信的用户</p>");
                return;
            }
            lock (_lock)
            {
                if (s.Token == null) { s.Token = NewSession(user.Name); s.Username = user.Name; }
            }
            Html(resp, 200, "<p>已确认登录：" + WebUtility.HtmlEncode(user.Name) + "</p>");
        }

        /// <summary>未知或超时的扫码会话返回 null（即 expired）</summary>
        private WechatSession FindWechat(string id)
        {
            lock (_lock)
            {
                WechatSession s;
                if (!_wechat.TryGetValue(id, out s)) return null;
                if (DateTime.UtcNow - s.CreatedUtc > TimeSpan.FromMinutes(WechatSessionMinutes))
                {
                    _wechat.Remove(id);
                    return null;
                }
                return s;
            }
        }

        private string NewSession(string user)
        {
            string token = RandomHex(32);
            lock (_lock) _sessions[token] = user;
            return token;
        }

        /// <summary>Bearer token 对应的用户；无 token 或未知 token 返回 null</summary>
        private string SessionUser(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"] ?? string.Empty;
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            string user;
            lock (_lock) return _sessions.TryGetValue(auth.Substring(7).Trim(), out user) ? user : null;
        }

        // ---------------- 市场 / 权限 / 许可证 ----------------

        private void Catalogue(HttpListenerRequest req, HttpListenerResponse resp)
        {
            int page, size;
            if (!int.TryParse(req.QueryString["page"], out page) || page < 1) page = 1;
            if (!int.TryParse(req.QueryString["size"], out size) || size < 1) size = 20;
            var all = _data.Plugins();
            var items = all.Skip((page - 1) * size).Take(size).Select(PluginJson);
            // 顶层键写在 plugins 前（客户端按子串取值）
            Json(resp, 200, "{\"total\":" + all.Count + ",\"page\":" + page + ",\"pageSize\":" + size
                            + ",\"plugins\":[" + string.Join(",", items) + "]}");
        }

        private static string PluginJson(MarketData.Plugin p)
        {
            decimal[] paid = new[] { p.Standard, p.Premium, p.Lifetime }.Where(x => x > 0).ToArray();
            decimal min = paid.Length == 0 ? 0 : paid.Min();
            return "{\"pluginId\":" + Q(p.Id) + ",\"name\":" + Q(p.Name) + ",\"version\":" + Q(p.Version)
                 + ",\"description\":" + Q(p.Description) + ",\"author\":" + Q(p.Author)
                 + ",\"requiredLevel\":" + Q(p.RequiredLevel) + ",\"price\":" + Num(p.Standard)
                 + ",\"minPayablePrice\":" + Num(min) + ",\"discountActive\":false"
                 + ",\"pricing\":[{\"level\":\"trial\",\"available\":" + (p.TrialAvailable ? "true" : "false") + "}"
                 + ",{\"level\":\"standard\",\"listPrice\":" + Num(p.Standard) + "}"
                 + ",{\"level\":\"premium\",\"listPrice\":" + Num(p.Premium) + "}"
                 + ",{\"level\":\"lifetime\",\"listPrice\":" + Num(p.Lifetime) + "}]}";
        }

        private void Download(HttpListenerRequest req, HttpListenerResponse resp, string pluginId)
        {
            if (SessionUser(req) == null) { Json(resp, 401, Message("未登录或登录已过期")); return; }
            string dir = PluginDir(pluginId);
            if (dir == null) { NotFound(resp); return; }
            Bytes(resp, 200, "application/zip", Zip(Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => new KeyValuePair<string, string>(f.Substring(dir.Length + 1).Replace('\\', '/'), f))));
        }

        private void Permissions(HttpListenerRequest req, HttpListenerResponse resp, string pluginId)
        {
            string user = SessionUser(req);
            if (user == null) { Json(resp, 401, Message("未登录或登录已过期")); return; }
            var mine = _data.Permissions().Where(p => p.User == user).ToList();
            if (pluginId == null)
            {
                Json(resp, 200, "[" + string.Join(",", mine.Select(PermissionJson)) + "]");
                return;
            }
            var one = mine.FirstOrDefault(p => string.Equals(p.PluginId, pluginId, StringComparison.OrdinalIgnoreCase));
            if (one == null) Json(resp, 404, Message("没有该插件的授权"));
            else Json(resp, 200, PermissionJson(one));
        }

        private static string PermissionJson(MarketData.Permission p)
        {
            return "{\"pluginId\":" + Q(p.PluginId) + ",\"level\":" + Q(p.Level)
                 + ",\"startDate\":" + (p.StartDate.Length == 0 ? "null" : Q(p.StartDate))
                 + ",\"endDate\":" + (p.EndDate.Length == 0 ? "null" : Q(p.EndDate))
                 + ",\"capabilityFlags\":[" + string.Join(",", p.Flags.Select(Q)) + "]}";
        }

        /// <summary>心跳与「我的许可证」一律拒绝：本服务从不签发许可证，也没有签名密钥</summary>
        private void License(HttpListenerRequest req, HttpListenerResponse resp)
        {
            if (SessionUser(req) == null) { Json(resp, 401, Message("未登录或登录已过期")); return; }
            Json(resp, 403, Message("许可证服务不可用：未签发任何许可证"));
        }

        // ---------------- 数据文件 / 按钮 DLL 更新 ----------------

        private void FunctionData(HttpListenerResponse resp, string name)
        {
            string file = Regex.IsMatch(name, "^[A-Za-z0-9_-]+$") ? _data.FunctionDataFile(name) : null;
            if (file == null || !File.Exists(file)) { NotFound(resp); return; }
            Bytes(resp, 200, "text/tab-separated-values; charset=utf-8", File.ReadAllBytes(file));
        }

        private void DllVersions(HttpListenerResponse resp)
        {
            var items = new List<string>();
            foreach (var p in _data.Plugins())
            {
                string dir = PluginDir(p.Id);
                string bin = dir == null ? null : Path.Combine(dir, "bin");
                if (bin == null || !Directory.Exists(bin)) continue;
                var dlls = Directory.GetFiles(bin, "*.dll").OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => "{\"file\":" + Q(Path.GetFileName(f)) + ",\"sha256\":" + Q(Sha256(File.ReadAllBytes(f))) + "}");
                items.Add("{\"pluginId\":" + Q(p.Id) + ",\"dlls\":[" + string.Join(",", dlls) + "]}");
            }
            Json(resp, 200, "[" + string.Join(",", items) + "]");
        }

        /// <summary>微包：bin/&lt;file&gt; 加插件根目录的 plugin.auth.&lt;file&gt;（没有则 plugin.auth）</summary>
        private void DllDownload(HttpListenerResponse resp, string pluginId, string zipName)
        {
            string dir = PluginDir(pluginId);
            string file = zipName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? zipName.Substring(0, zipName.Length - 4) : null;
            if (dir == null || file == null || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || !File.Exists(Path.Combine(dir, "bin", file))) { NotFound(resp); return; }
            var entries = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("bin/" + file, Path.Combine(dir, "bin", file))
            };
            string auth = Path.Combine(dir, "plugin.auth." + file);
            if (!File.Exists(auth)) auth = Path.Combine(dir, "plugin.auth");
            if (File.Exists(auth)) entries.Add(new KeyValuePair<string, string>(Path.GetFileName(auth), auth));
            byte[] zip = Zip(entries);
            resp.Headers["X-Sha256"] = Sha256(zip);
            Bytes(resp, 200, "application/zip", zip);
        }

        /// <summary>目录中列出的插件才有文件夹：&lt;plugins&gt;\&lt;pluginId&gt;</summary>
        private string PluginDir(string pluginId)
        {
            if (!_data.Plugins().Any(p => p.Id == pluginId)) return null;
            string dir = Path.Combine(_data.PluginsDir, pluginId);
            return Directory.Exists(dir) ? dir : null;
        }

        // ---------------- 市场页 ----------------

        private void MarketPage(HttpListenerResponse resp)
        {
            var rows = _data.Plugins().Select(p =>
                "<li>" + WebUtility.HtmlEncode(p.Name) + " " + WebUtility.HtmlEncode(p.Version) + " — "
                + (p.Standard + p.Premium + p.Lifetime > 0 ? "￥" + Num(p.Standard) + " 起" : "免费") + "</li>");
            Html(resp, 200, "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>插件市场</title></head><body>"
                + "<h1>插件市场</h1><ul>" + string.Join("", rows) + "</ul>"
                + "<div id=\"acct\"><input id=\"u\" placeholder=\"账号\"> <input id=\"p\" type=\"password\" placeholder=\"密码\"> "
                + "<button onclick=\"login()\">登录</button> <button onclick=\"logout()\">登出</button> <span id=\"st\"></span></div>"
                + "<p>登录后页面向宿主发送 {\"type\":\"login\",\"token\":\"…\",\"username\":\"…\"}，登出发送 {\"type\":\"logout\"}。</p>"
                + "<script>" + PageScript + "</script></body></html>");
        }

        private const string PageScript =
            "function post(m){if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage(JSON.stringify(m));}" +
            "function show(){var u=localStorage.getItem('username');document.getElementById('st').textContent=u?('已登录：'+u):'未登录';}" +
            "function login(){var u=document.getElementById('u').value,p=document.getElementById('p').value;" +
            "fetch('/api/v1/user/login',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({username:u,password:p})})" +
            ".then(function(r){return r.json().then(function(j){if(!r.ok)throw new Error(j.message);return j;});})" +
            ".then(function(j){localStorage.setItem('token',j.token);localStorage.setItem('username',j.username);" +
            "post({type:'login',token:j.token,username:j.username});show();})" +
            ".catch(function(e){document.getElementById('st').textContent=e.message;});}" +
            "function logout(){localStorage.removeItem('token');localStorage.removeItem('username');post({type:'logout'});show();}" +
            "show();";

        // ---------------- 工具 ----------------

        private static byte[] Zip(IEnumerable<KeyValuePair<string, string>> entries)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var e in entries) zip.CreateEntryFromFile(e.Value, e.Key);
                }
                return ms.ToArray();
            }
        }

        private static string ReadBody(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>取请求 JSON 里的字符串值（请求体只有平铺的字符串字段）</summary>
        private static string JsonString(string json, string key)
        {
            var m = Regex.Match(json ?? string.Empty, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        private static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? string.Empty)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private static string Num(decimal d)
        {
            return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Message(string text)
        {
            return "{\"message\":" + Q(text) + "}";
        }

        private static string RandomHex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(x => x.ToString("x2")));
        }

        private static void NotFound(HttpListenerResponse resp)
        {
            Json(resp, 404, Message("未找到"));
        }

        private static void Json(HttpListenerResponse resp, int status, string json)
        {
            Bytes(resp, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        private static void Html(HttpListenerResponse resp, int status, string html)
        {
            Bytes(resp, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }

        private static void Bytes(HttpListenerResponse resp, int status, string type, byte[] body)
        {
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
        }
    }
}
