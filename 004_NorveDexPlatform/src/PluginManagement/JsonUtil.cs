/*
 * Reads single top-level members out of raw JSON text for callers that need only one field,
 * parsing the whole text with MiniJson on each call. Every extractor goes through TryParse, which
 * turns a FormatException into null, so invalid JSON and a missing key look the same to callers.
 * The object-list helpers re-serialize each object with MiniJson.Write, so callers can feed the
 * pieces back into these same helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 原文 JSON 的单字段提取助手（manifest / 市场响应 / 更新清单）。
    /// 解析交给 <see cref="MiniJson"/>，只看顶层成员；文本非法或字段缺失返回 null。
    /// </summary>
    public static class JsonUtil
    {
        public static string ExtractString(string json, string key)
        {
            // Non-string values come back as their JSON text (numbers, bools, objects).
            return MiniJson.GetString(TryParse(json), key);
        }

        public static List<string> ExtractStringArray(string json, string key)
        {
            string[] items = MiniJson.GetStringArray(TryParse(json), key);
            return items == null ? null : new List<string>(items);
        }

        public static double? ExtractNumber(string json, string key)
        {
            object v = GetValue(json, key);
            // Only values that MiniJson produced as long or double count; a number written as a
            // JSON string gives null.
            if (v is long || v is double) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return null;
        }

        public static bool? ExtractBool(string json, string key)
        {
            // The as-cast yields null for anything that is not a JSON boolean, including the
            // string "true".
            return GetValue(json, key) as bool?;
        }

        /// <summary>key 对应数组中的每个对象，按 JSON 文本返回；不是对象数组时返回 null。</summary>
        public static List<string> ExtractObjectArrayRaw(string json, string key)
        {
            object[] arr = GetValue(json, key) as object[];
            return arr == null ? null : ObjectsOf(arr);
        }

        /// <summary>
        /// 顶层对象列表：裸数组 [{..},{..}]；包装对象取其第一个对象数组成员；其它单个对象视为一项。永不返回 null。
        /// </summary>
        public static List<string> SplitTopLevelObjectsAuto(string json)
        {
            // Wrapping the input as the value of an "items" member lets ParseObject accept a bare
            // array or scalar. Text that makes the wrapper invalid, including null input, ends in
            // an empty list.
            Dictionary<string, object> wrapper = TryParse("{\"items\":" + (json ?? string.Empty) + "}");
            object top = null;
            if (wrapper != null) wrapper.TryGetValue("items", out top);
            if (top is object[] arr) return ObjectsOf(arr);
            if (top is Dictionary<string, object> obj)
            {
                // Members are scanned in the order MiniJson returns them, and the first array
                // whose first element is an object wins. For example,
                // {"total":2,"data":[{...},{...}]} yields the two data objects.
                foreach (var kv in obj)
                {
                    if (kv.Value is object[] inner && inner.Length > 0 && inner[0] is Dictionary<string, object>)
                        return ObjectsOf(inner);
                }
                return new List<string> { MiniJson.Write(obj) };
            }
            return new List<string>();
        }

        public static string EscapeJsonString(string s)
        {
            return MiniJson.EscapeJsonString(s);
        }

        private static List<string> ObjectsOf(object[] arr)
        {
            var list = new List<string>();
            foreach (object o in arr)
            {
                // Elements that are not objects, such as strings or numbers, are dropped silently.
                if (o is Dictionary<string, object>) list.Add(MiniJson.Write(o));
            }
            return list;
        }

        private static object GetValue(string json, string key)
        {
            Dictionary<string, object> d = TryParse(json);
            if (d == null || key == null || !d.TryGetValue(key, out object v)) return null;
            return v;
        }

        private static Dictionary<string, object> TryParse(string json)
        {
            try { return MiniJson.ParseObject(json); }
            catch (FormatException) { return null; }
        }
    }
}
