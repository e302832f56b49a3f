/*
 * Client for one server's plugin marketplace and licensing endpoints. It lists plugins, queries
 * permissions and licenses, posts device heartbeats and downloads plugin packages, all over one
 * HttpClient whose Bearer header follows the current token. Every call passes its response through
 * CheckUnauthorized, so a 401 raises Unauthorized before anything else is decided. The listing,
 * single-permission and download calls throw on a non-success status. GetMyPermissionsAsync,
 * HeartbeatAsync and GetMyLicensesAsync catch everything and return empty or failed results.
 * Responses are read field by field with JsonUtil helpers, and the heartbeat body is built by
 * hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.PluginManagement;
using Serilog;

namespace NorveDex.Platform.Marketplace
{
    /// <summary>
    /// 插件市场管理器
    /// 负责与服务器交互获取插件列表和权限信息
    /// 响应解析使用 JsonUtil 的单字段提取助手。
    /// </summary>
    public class MarketplaceManager
    {
        /// <summary>
        /// Base address prefixed to every endpoint path; fixed for the lifetime of the instance.
        /// </summary>
        private readonly string _serverUrl;
        /// <summary>
        /// Kept in step with the Authorization header; GetMyPermissionsAsync reads it to skip the
        /// request when it is empty.
        /// </summary>
        private string _token;
        /// <summary>
        /// One client shared by every call, so its default headers apply to all requests made after
        /// they are set.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// 更新本地 license token
        /// 用于 Authorization: Bearer 请求头
        /// </summary>
        public void SetToken(string token)
        {
            _token = token;
            // A null or empty token removes the header entirely, so later requests go out without
            // authorization rather than with an empty Bearer value.
            _httpClient.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token)
                ? null
                : new AuthenticationHeaderValue("Bearer", token);
            Log.Information("MarketplaceManager.SetToken → hasToken={Has}", !string.IsNullOrEmpty(token));
        }

        public string Token { get { return _token; } }

        /// <summary>
        /// 收到服务端 HTTP 401 时触发（Token 已失效）。
        /// </summary>
        public event Action Unauthorized;

        /// <summary>
        /// 检查响应状态码；若为 401 则触发 Unauthorized 事件。
        /// 各 API 方法在成功/失败判定前调用，统一处理 Token 失效场景。
        /// </summary>
        private void CheckUnauthorized(HttpResponseMessage response)
        {
            // A null response or any status other than 401 returns with no effect; callers still
            // perform their own success checks afterwards.
            if (response == null || response.StatusCode != System.Net.HttpStatusCode.Unauthorized) return;

            Log.Warning("MarketplaceManager 收到 HTTP 401，本地 Token 已失效");
            // The delegate is copied to a local before the null check and the call. Handler
            // exceptions are logged and dropped so the API method continues to its own status
            // handling.
            var handler = Unauthorized;
            if (handler != null)
            {
                try { handler(); }
                catch (Exception ex) { Log.Warning(ex, "Unauthorized 事件处理失败"); }
            }
        }

        public MarketplaceManager(string serverUrl, string token = null)
        {
            // A null serverUrl falls back to a built-in default address.
            _serverUrl = serverUrl ?? "https://plugins.example";
            _token = token;
            // The 30-second timeout applies to every request, including whole-package downloads.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            if (!string.IsNullOrEmpty(_token))
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }
        }

        /// <summary>
        /// The paging fields stay 0 and Plugins stays an empty list when the response omits them.
        /// </summary>
        public class MarketplaceResponse
        {
            public int Total { get; set; }
            public int Page { get; set; }
            public int PageSize { get; set; }
            public List<PluginMetadata> Plugins { get; set; } = new List<PluginMetadata>();
        }

        /// <summary>
        /// 获取可用插件列表
        /// </summary>
        public async Task<MarketplaceResponse> GetAvailablePluginsAsync(
            int page,
            int size,
            CancellationToken ct = default(CancellationToken))
        {
            Log.Information("GetAvailablePluginsAsync → Page={Page}, Size={Size}", page, size);

            // For example, page 2 and size 20 request
            // .../api/v1/marketplace/plugins?page=2&size=20.
            string url = string.Format("{0}/api/v1/marketplace/plugins?page={1}&size={2}", _serverUrl, page, size);

            HttpResponseMessage response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false);
            CheckUnauthorized(response);
            // A non-success status throws HttpRequestException to the caller; a 401 has already
            // raised Unauthorized by this point.
            response.EnsureSuccessStatusCode();

            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The parser never returns null; an empty body yields an empty response.
            MarketplaceResponse result = ParseMarketplaceResponse(body);

            Log.Information("获取到 {Count} 个插件", result?.Plugins?.Count ?? 0);
            return result;
        }

        /// <summary>
        /// 获取用户对单个插件的权限（/user/permissions/{pluginId}）
        /// </summary>
        public async Task<PermissionInfo> GetUserPermissionAsync(
            string pluginId,
            CancellationToken ct = default(CancellationToken))
        {
            Log.Information("GetUserPermissionAsync → PluginId={Id}", pluginId);

            string url = _serverUrl + "/api/v1/user/permissions/" + pluginId;

            HttpResponseMessage response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false);
            CheckUnauthorized(response);
            response.EnsureSuccessStatusCode();

            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            PermissionInfo result = PermissionInfo.FromJson(body);
            // When the response carries no pluginId, the requested id is filled in so the result
            // can still be matched to its plugin.
            if (string.IsNullOrEmpty(result.PluginId)) result.PluginId = pluginId;

            Log.Information("权限查询结果: PluginId={Id}, Level={Level}, IsValid={Valid}",
                result?.PluginId, result?.Level, result?.IsValid);
            return result;
        }

        /// <summary>
        /// 获取当前登录用户的所有权限（一次拿全部）
        /// </summary>
        public async Task<List<PermissionInfo>> GetMyPermissionsAsync(CancellationToken ct = default(CancellationToken))
        {
            Log.Information("GetMyPermissionsAsync → 获取我的全部权限");

            var result = new List<PermissionInfo>();
            // Without a token the server is not contacted and an empty list comes back.
            if (string.IsNullOrEmpty(_token))
            {
                Log.Warning("GetMyPermissionsAsync → _token 为空，直接返回空列表");
                return result;
            }
            Log.Information("GetMyPermissionsAsync → _token 长度={Len}", _token.Length);

            // Any exception below, including cancellation, lands in the catch and returns the
            // entries collected so far.
            try
            {
                string url = _serverUrl + "/api/v1/user/permissions";
                Log.Information("GetMyPermissionsAsync → 请求 URL={Url}", url);
                HttpResponseMessage response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false);
                Log.Information("GetMyPermissionsAsync → HTTP 状态码={Status}({StatusCode})",
                    (int)response.StatusCode, response.StatusCode);
                CheckUnauthorized(response);
                // Any non-success status, 401 included, returns an empty list rather than
                // throwing.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("GetMyPermissionsAsync → HTTP {Status}", (int)response.StatusCode);
                    return result;
                }

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Logs at most the first 500 characters; a 120-character body is logged whole.
                Log.Information("GetMyPermissionsAsync → 响应体长度={BodyLen}, 前500字符={BodyPreview}",
                    body.Length, body.Substring(0, Math.Min(500, body.Length)));
                // 切分顶层对象，逐个交给 PermissionInfo.FromJson 做单字段解析。
                List<string> rawList = JsonUtil.SplitTopLevelObjectsAuto(body);
                Log.Information("GetMyPermissionsAsync → SplitTopLevelObjectsAuto 切分数量={RawCount}", rawList.Count);
                // Each top-level object is parsed on its own, and blank fragments are skipped.
                foreach (string rawItem in rawList)
                {
                    string trimmed = rawItem.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;

                    PermissionInfo permission = PermissionInfo.FromJson(trimmed);
                    Log.Information("GetMyPermissionsAsync → 解析对象: PluginId={PluginId}, Level={Level}", permission.PluginId, permission.Level);
                    // Entries without a pluginId are dropped, so the list holds only permissions
                    // tied to a plugin.
                    if (!string.IsNullOrEmpty(permission.PluginId))
                    {
                        result.Add(permission);
                    }
                }

                Log.Information("GetMyPermissionsAsync → 最终解析 {Count} 项权限: {PluginIds}",
                    result.Count, string.Join(", ", result.Select(p => p.PluginId)));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "GetMyPermissionsAsync 失败");
            }

            return result;
        }

        /// <summary>
        /// 上报设备心跳。
        /// 响应体字段：licenses、graceDays、revoked、serverTime。
        /// </summary>
        public async Task<HeartbeatResult> HeartbeatAsync(
            string deviceId,
            string appVersion,
            IList<string> installedPlugins,
            CancellationToken ct = default(CancellationToken))
        {
            // Created before the try so that even an exception returns a result, with Success
            // false and the message in Error.
            HeartbeatResult result = new HeartbeatResult();

            Log.Information("HeartbeatAsync → deviceId={Device}", deviceId);

            try
            {
                string url = _serverUrl + "/api/v1/license/heartbeat";

                // For example, device d1, version 1.0 and plugins [a, b] give
                // {"deviceId":"d1","appVersion":"1.0","installedPlugins":["a","b"]}.
                string json = BuildHeartbeatBody(deviceId, appVersion, installedPlugins);
                using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    HttpResponseMessage response = await _httpClient.PostAsync(url, content, ct).ConfigureAwait(false);
                    CheckUnauthorized(response);
                    // Success reflects only the HTTP status; the body fields read below are
                    // optional, and missing ones keep their defaults.
                    result.Success = response.IsSuccessStatusCode;

                    if (!result.Success)
                    {
                        result.Error = "HTTP " + ((int)response.StatusCode);
                        Log.Warning("HeartbeatAsync 失败: {Error}", result.Error);
                        return result;
                    }

                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    result.ServerTime = JsonUtil.ExtractString(body, "serverTime");

                    double? grace = JsonUtil.ExtractNumber(body, "graceDays");
                    // Only a positive graceDays overrides the default of 7, and the cast
                    // truncates: 3.9 becomes 3, while 0 or a negative value leaves 7.
                    if (grace.HasValue && grace.Value > 0) result.GraceDays = (int)grace.Value;

                    List<string> licenses = JsonUtil.ExtractStringArray(body, "licenses");
                    // A missing array keeps the empty list, so Licenses and Revoked are not null
                    // when counted in the log line below.
                    if (licenses != null) result.Licenses = licenses;

                    List<string> revoked = JsonUtil.ExtractStringArray(body, "revoked");
                    if (revoked != null) result.Revoked = revoked;

                    Log.Information("HeartbeatAsync 成功: licenses={L}, revoked={R}, graceDays={G}", result.Licenses.Count, result.Revoked.Count, result.GraceDays);
                }
            }
            catch (Exception ex)
            {
                // Cancellation also lands here and is reported as a failed heartbeat rather than
                // thrown.
                result.Success = false;
                result.Error = ex.Message;
                Log.Warning(ex, "HeartbeatAsync 异常");
            }

            return result;
        }

        /// <summary>
        /// 下载插件 ZIP 包到临时目录，返回 ZIP 路径（解压安装由调用方完成）
        /// </summary>
        public async Task<string> DownloadAndInstallAsync(string pluginId, CancellationToken ct = default(CancellationToken))
        {
            Log.Information("DownloadAndInstallAsync → PluginId={Id}", pluginId);

            // The whole package is buffered in memory before it is written to disk; extraction is
            // left to the caller.
            string url = _serverUrl + "/api/v1/marketplace/download/" + pluginId;
            byte[] fileBytes;
            using (HttpResponseMessage response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false))
            {
                CheckUnauthorized(response);
                response.EnsureSuccessStatusCode();

                fileBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }

            // The file name follows NorveDex_<pluginId>_<yyyyMMddHHmmss>.zip in the system temp
            // folder, using local time.
            string tempZipPath = Path.Combine(
                Path.GetTempPath(),
                string.Format("NorveDex_{0}_{1:yyyyMMddHHmmss}.zip", pluginId, DateTime.Now));

            // This method never deletes the file; the returned path belongs to the caller.
            File.WriteAllBytes(tempZipPath, fileBytes);

            Log.Information("插件 ZIP 已下载: {Path} ({Bytes} bytes)", tempZipPath, fileBytes.Length);
            return tempZipPath;
        }

        // ---------------- 私有解析辅助 ----------------

        /// <summary>
        /// 解析插件市场列表响应。
        ///   顶层 total/page/pageSize → ExtractNumber；plugins 数组原文截 top-level 对象；
        ///   每个 PluginMetadata 的字段从原文里抓（pluginId/name/version/description/author/requiredLevel/price/pricing/minPayablePrice/discountActive）。
        /// </summary>
        internal static MarketplaceResponse ParseMarketplaceResponse(string body)
        {
            var resp = new MarketplaceResponse();
            // Blank input yields an empty response with zero counts rather than null.
            if (string.IsNullOrWhiteSpace(body)) return resp;

            double? total = JsonUtil.ExtractNumber(body, "total");
            // The cast truncates toward zero, and a missing field leaves 0.
            if (total.HasValue) resp.Total = (int)total.Value;
            double? page = JsonUtil.ExtractNumber(body, "page");
            if (page.HasValue) resp.Page = (int)page.Value;
            double? pageSize = JsonUtil.ExtractNumber(body, "pageSize");
            if (pageSize.HasValue) resp.PageSize = (int)pageSize.Value;

            List<string> pluginsRaw = JsonUtil.ExtractObjectArrayRaw(body, "plugins");
            if (pluginsRaw != null)
            {
                foreach (string item in pluginsRaw)
                {
                    // Missing string fields become empty, and a missing requiredLevel defaults to
                    // trial, matching PluginMetadata's own defaults.
                    var meta = new PluginMetadata
                    {
                        PluginId = JsonUtil.ExtractString(item, "pluginId") ?? string.Empty,
                        Name = JsonUtil.ExtractString(item, "name") ?? string.Empty,
                        Version = JsonUtil.ExtractString(item, "version") ?? string.Empty,
                        Description = JsonUtil.ExtractString(item, "description") ?? string.Empty,
                        Author = JsonUtil.ExtractString(item, "author") ?? string.Empty,
                        RequiredLevel = JsonUtil.ExtractString(item, "requiredLevel") ?? "trial",
                    };

                    double? price = JsonUtil.ExtractNumber(item, "price");
                    if (price.HasValue) meta.Price = (decimal)price.Value;

                    // 解 pricing[]：拿三档 listPrice + 是否支持试用
                    List<string> pricing = JsonUtil.ExtractObjectArrayRaw(item, "pricing");
                    // Each pricing entry is matched by its level after trimming and lowercasing,
                    // so " Premium " sets PremiumPrice. Unknown levels are ignored, and a later
                    // entry with the same level overwrites an earlier one.
                    if (pricing != null)
                    {
                        foreach (string pElem in pricing)
                        {
                            string lvl = (JsonUtil.ExtractString(pElem, "level") ?? string.Empty).Trim().ToLowerInvariant();
                            double? listPriceD = JsonUtil.ExtractNumber(pElem, "listPrice");
                            // An entry whose listPrice is missing sets that tier's price to 0
                            // rather than leaving it untouched.
                            double listPrice = listPriceD ?? 0.0;

                            if (lvl == "standard") meta.StandardPrice = (decimal)listPrice;
                            else if (lvl == "premium") meta.PremiumPrice = (decimal)listPrice;
                            else if (lvl == "lifetime") meta.LifetimePrice = (decimal)listPrice;
                            else if (lvl == "trial")
                            {
                                bool? avail = JsonUtil.ExtractBool(pElem, "available");
                                // A trial entry without an available flag counts as available;
                                // with no trial entry at all, TrialAvailable keeps its default of
                                // true.
                                meta.TrialAvailable = avail ?? true;
                            }
                        }
                    }

                    // minPayablePrice and discountActive are read from the top level of the plugin
                    // item, not from inside pricing.
                    double? minP = JsonUtil.ExtractNumber(item, "minPayablePrice");
                    if (minP.HasValue) meta.MinPayablePrice = (decimal)minP.Value;

                    bool? discActive = JsonUtil.ExtractBool(item, "discountActive");
                    if (discActive.HasValue) meta.DiscountActive = discActive.Value;

                    resp.Plugins.Add(meta);
                }
            }

            return resp;
        }

        /// <summary>
        /// 从服务端获取当前登录用户的所有已授权许可证列表
        /// </summary>
        public async Task<List<string>> GetMyLicensesAsync(CancellationToken ct = default(CancellationToken))
        {
            // Any non-success status or exception, cancellation included, returns an empty list.
            List<string> result = new List<string>();
            try
            {
                string url = _serverUrl + "/api/v1/license/mine";
                HttpResponseMessage response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false);
                CheckUnauthorized(response);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("GetMyLicensesAsync HTTP {Status}", (int)response.StatusCode);
                    return result;
                }

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                List<string> list = JsonUtil.ExtractStringArray(body, "licenses");
                // A response without a licenses array keeps the empty list.
                if (list != null) result = list;
                Log.Information("GetMyLicensesAsync 获取到 {Count} 条许可证", result.Count);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "GetMyLicensesAsync 异常");
            }
            return result;
        }

        private static string BuildHeartbeatBody(
            string deviceId,
            string appVersion,
            IList<string> installedPlugins)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"deviceId\":\"").Append(Escape(deviceId)).Append("\",");
            sb.Append("\"appVersion\":\"").Append(Escape(appVersion)).Append("\",");
            sb.Append("\"installedPlugins\":[");
            // A null list produces an empty array, "installedPlugins":[].
            if (installedPlugins != null)
            {
                for (int i = 0; i < installedPlugins.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("\"").Append(Escape(installedPlugins[i])).Append("\"");
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static string Escape(string s)
        {
            // Null becomes an empty string, so absent values are sent as "" rather than JSON null.
            return JsonUtil.EscapeJsonString(s ?? string.Empty);
        }

        public class PluginMetadata
        {
            public string PluginId { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Version { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string Author { get; set; } = string.Empty;
            public string DownloadUrl { get; set; } = string.Empty;
            public string IconUrl { get; set; } = string.Empty;
            /// <summary>
            /// Matches the parser's fallback for a missing requiredLevel.
            /// </summary>
            public string RequiredLevel { get; set; } = "trial";

            /// <summary>
            /// 顶层 price
            /// </summary>
            public decimal Price { get; set; }

            /// <summary>
            /// standard 档挂牌价
            /// </summary>
            public decimal StandardPrice { get; set; }

            /// <summary>
            /// premium 档挂牌价
            /// </summary>
            public decimal PremiumPrice { get; set; }

            /// <summary>
            /// lifetime 档挂牌价
            /// </summary>
            public decimal LifetimePrice { get; set; }

            /// <summary>
            /// 是否支持试用（true 即有）
            /// </summary>
            public bool TrialAvailable { get; set; } = true;

            /// <summary>
            /// 服务端计算出的最低可支付价
            /// </summary>
            public decimal MinPayablePrice { get; set; }

            /// <summary>
            /// 当前促销是否在生效窗口内
            /// </summary>
            public bool DiscountActive { get; set; }

            /// <summary>
            /// 是否免费插件（最低可支付价与三档挂牌价均不大于 0）
            /// </summary>
            public bool IsFree
            {
                // Top-level Price and DiscountActive are not considered: a plugin with Price 10
                // but MinPayablePrice and all tier prices at 0 still counts as free.
                get
                {
                    return MinPayablePrice <= decimal.Zero
                        && StandardPrice <= decimal.Zero
                        && PremiumPrice <= decimal.Zero
                        && LifetimePrice <= decimal.Zero;
                }
            }
        }

        public class HeartbeatResult
        {
            public bool Success { get; set; }
            public string ServerTime { get; set; }
            /// <summary>
            /// The default grace period, kept when the server sends no positive graceDays.
            /// </summary>
            public int GraceDays { get; set; } = 7;
            public List<string> Licenses { get; set; } = new List<string>();
            public List<string> Revoked { get; set; } = new List<string>();
            public string Error { get; set; }
        }
    }
}
