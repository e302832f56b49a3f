/*
 * Holds one plugin's license level, date window and capability flags, and converts them to and
 * from a flat JSON object through MiniJson. IsValid decides by level: trial and lifetime pass,
 * standard and premium check HasEndDate and then the local time from ContractsClock, and any other
 * or null level fails. FromJson starts from a default instance (trial level, start today, end one
 * year later, both Has flags true, no flags) and overwrites only the fields that are present and
 * usable. ToJson writes the current values back as strings and booleans.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 权限信息数据结构
    /// </summary>
    [Serializable]
    public class PermissionInfo
    {
        /// <summary>
        /// 插件唯一标识
        /// </summary>
        public string PluginId { get; set; } = string.Empty;

        /// <summary>
        /// 权限等级（trial/lifetime/standard/premium）
        /// </summary>
        public string Level { get; set; } = "trial";

        /// <summary>
        /// 授权起始日期
        /// </summary>
        public DateTime StartDate { get; set; } = DateTime.Today;

        /// <summary>
        /// 授权截止日期
        /// </summary>
        public DateTime EndDate { get; set; } = DateTime.Today.AddYears(1);

        /// <summary>
        /// 是否为授权开始日期（true 表示 StartDate 有效；false 表示未设置，按当前日期处理）
        /// </summary>
        public bool HasStartDate { get; set; } = true;

        /// <summary>
        /// 是否为用户指定了有限的截止日期（true 表示 EndDate 有效；false 表示无截止日期，即从不过期）
        /// </summary>
        public bool HasEndDate { get; set; } = true;

        /// <summary>
        /// 付费服务能力标志列表
        /// </summary>
        public List<string> CapabilityFlags { get; set; } = new List<string>();

        /// <summary>
        /// 授权是否有效（当前时间是否在有效期内）。
        /// - trial 始终有效。
        /// - lifetime 始终有效。
        /// - standard/premium 在 HasEndDate=false 时始终有效；否则基于 DateTime 判断。
        /// </summary>
        public bool IsValid
        {
            get
            {
                DateTime now = ContractsClock.LocalNow;
                // Level is lower-cased first, so "Premium" and "premium" behave the same; a null
                // Level reaches the default branch and fails.
                switch (Level?.ToLowerInvariant())
                {
                    case "trial":
                    case "lifetime":
                        return true;
                    case "standard":
                    case "premium":
                        // 无截止日期 = 从不过期
                        if (!HasEndDate)
                            return true;
                        // Both ends are inclusive. HasStartDate is not consulted here, so
                        // StartDate is compared even when the payload did not set it; FromJson
                        // sets it to today in that case.
                        return now >= StartDate && now <= EndDate;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// 从已验证的 JSON 载荷反序列化。
        /// 当载荷为空或格式错误时返回默认实例。
        /// </summary>
        public static PermissionInfo FromJson(string json)
        {
            // Null, empty or whitespace input gives the default instance, whose trial level
            // IsValid accepts.
            if (string.IsNullOrWhiteSpace(json))
                return new PermissionInfo();

            Dictionary<string, object> map;
            try
            {
                // Only FormatException is caught here; any other exception from the parser reaches
                // the caller.
                map = MiniJson.ParseObject(json);
            }
            catch (FormatException)
            {
                return new PermissionInfo();
            }

            PermissionInfo info = new PermissionInfo();
            // An empty or missing value keeps the default, so a payload without "level" stays
            // trial.
            string pid = MiniJson.GetString(map, "pluginId");
            if (!string.IsNullOrEmpty(pid))
                info.PluginId = pid;
            string lvl = MiniJson.GetString(map, "level");
            if (!string.IsNullOrEmpty(lvl))
                info.Level = lvl;
            // startDate==null 表示"未设置授权开始日期"，解析为 HasStartDate=false 并取当前日期
            if (map.TryGetValue("startDate", out var sd) && sd == null)
            {
                info.HasStartDate = false;
                info.StartDate = DateTime.Today;
            }
            else
            {
                // This branch runs when the key is absent or holds a non-null value. Parsing uses
                // the invariant culture, and on failure HasStartDate is cleared while StartDate
                // keeps its default of today.
                if (DateTime.TryParse(MiniJson.GetString(map, "startDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime sdVal))
                {
                    info.StartDate = sdVal;
                    info.HasStartDate = true;
                }
                else
                {
                    info.HasStartDate = false;
                }
            }
            // endDate==null 表示"授权无截止日期"
            if (map.TryGetValue("endDate", out var ed) && ed == null)
            {
                // An explicit JSON null means no end date. EndDate is set to DateTime.MaxValue, so
                // any date comparison against it also passes.
                info.HasEndDate = false;
                info.EndDate = DateTime.MaxValue;
            }
            else
            {
                if (DateTime.TryParse(MiniJson.GetString(map, "endDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime edVal))
                {
                    info.EndDate = edVal;
                    info.HasEndDate = true;
                }
                else
                {
                    // A value that cannot be parsed is treated like an explicit null: no end date,
                    // so a standard or premium license is valid whatever the dates are.
                    info.HasEndDate = false;
                    info.EndDate = DateTime.MaxValue;
                }
            }
            // The flag list is replaced only when the array has at least one entry; otherwise the
            // empty default list stays.
            string[] flags = MiniJson.GetStringArray(map, "capabilityFlags");
            if (flags != null && flags.Length > 0)
                info.CapabilityFlags = new List<string>(flags);
            return info;
        }

        /// <summary>
        /// 序列化为简单键值 JSON
        /// </summary>
        public string ToJson()
        {
            // Dates are written as yyyy-MM-dd, so any time of day is dropped. Strings go through
            // EscapeJsonString, and the two Has flags are written as JSON booleans.
            return "{" +
                "\"pluginId\":\"" + MiniJson.EscapeJsonString(PluginId) + "\"," +
                "\"level\":\"" + MiniJson.EscapeJsonString(Level) + "\"," +
                "\"startDate\":\"" + StartDate.ToString("yyyy-MM-dd") + "\"," +
                "\"endDate\":\"" + EndDate.ToString("yyyy-MM-dd") + "\"," +
                "\"hasStartDate\":" + (HasStartDate ? "true" : "false") + "," +
                "\"hasEndDate\":" + (HasEndDate ? "true" : "false") + "," +
                "\"capabilityFlags\":" + MiniJson.Write(CapabilityFlags) +
                "}";
        }
    }
}
