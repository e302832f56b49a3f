using System;
using System.IO;
using System.Text;
using NorveDex.Platform.Security;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 市场会话（Token + 用户名）本地持久化：%APPDATA%\NorveDex\config\session.dat。
    /// 优先用 DPAPI（当前用户）保护；不可用时原样保存。
    /// </summary>
    internal static class TokenManager
    {
        private const string SessionFileName = "session.dat";

        // 首字节标记保护方式
        private const byte MarkDpapi = (byte)'D';
        private const byte MarkPlain = (byte)'P';

        private static readonly object _lock = new object();

        private static string SessionPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NorveDex", "config", SessionFileName);
            }
        }

        /// <summary>读取已保存的 Token；无会话返回 null</summary>
        public static string LoadToken()
        {
            var parts = Load();
            return parts != null && parts[0].Length > 0 ? parts[0] : null;
        }

        /// <summary>读取已保存的用户名；无会话返回空串</summary>
        public static string LoadUsername()
        {
            var parts = Load();
            return parts != null ? parts[1] : string.Empty;
        }

        /// <summary>保存 Token 与用户名（覆盖旧会话）</summary>
        public static void SaveToken(string token, string username)
        {
            var plain = Encoding.UTF8.GetBytes((token ?? string.Empty) + "\n" + (username ?? string.Empty));
            lock (_lock)
            {
                var path = SessionPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, Protect(plain));
            }
        }

        /// <summary>清除本地会话</summary>
        public static void ClearToken()
        {
            lock (_lock)
            {
                var path = SessionPath;
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>返回 [token, username]；文件缺失返回 null</summary>
        private static string[] Load()
        {
            byte[] data;
            lock (_lock)
            {
                var path = SessionPath;
                if (!File.Exists(path)) return null;
                data = File.ReadAllBytes(path);
            }
            var plain = Unprotect(data);
            if (plain == null) return null;
            var text = Encoding.UTF8.GetString(plain);
            int nl = text.IndexOf('\n');
            return nl < 0 ? new[] { text, string.Empty } : new[] { text.Substring(0, nl), text.Substring(nl + 1) };
        }

        private static byte[] Protect(byte[] plain)
        {
            byte[] protectedData;
            if (DpapiProtector.TryProtect(plain, out protectedData))
                return Prefix(MarkDpapi, protectedData);

            return Prefix(MarkPlain, plain);
        }

        private static byte[] Unprotect(byte[] data)
        {
            if (data == null || data.Length < 1) return null;
            var body = new byte[data.Length - 1];
            Buffer.BlockCopy(data, 1, body, 0, body.Length);
            switch (data[0])
            {
                case MarkDpapi:
                    byte[] plain;
                    return DpapiProtector.TryUnprotect(body, out plain) ? plain : null;
                case MarkPlain:
                    return body;
                default:
                    return null;
            }
        }

        private static byte[] Prefix(byte mark, byte[] body)
        {
            var result = new byte[body.Length + 1];
            result[0] = mark;
            Buffer.BlockCopy(body, 0, result, 1, body.Length);
            return result;
        }
    }
}
