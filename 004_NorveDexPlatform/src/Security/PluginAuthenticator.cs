/*
 * Decides whether a plugin DLL may be loaded by checking a small JSON authorization file, and
 * writes such files for a signing key. A file with v equal to 2 holds an ECDSA signature over a
 * SHA-256 of canonical text built from "v2", the file name and the Base64 SHA-256 of the DLL
 * bytes, checked through SigningKeyProvider. Any other file is checked as HMAC-SHA256 of the DLL
 * under the KeyManager master key, and only when AllowLegacyHmac is on. VerifyAll prefers a
 * per-file plugin.auth.{name} and caches successes keyed by content hashes; Verify always reads
 * plugin.auth and skips the cache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace NorveDex.Platform.Security
{
    /// <summary>
    /// 插件授权验证器。插件 DLL 只有持有认可的签名才会通过校验。
    /// </summary>
    public static class PluginAuthenticator
    {
        /// <summary>
        /// 插件授权文件名。
        /// </summary>
        private const string AuthFileName = "plugin.auth";

        /// <summary>
        /// v2 授权文件格式版本。
        /// </summary>
        private const int AuthFormatVersion = 2;

        /// <summary>
        /// Process-wide set of cache keys for successful checks; only a key's presence counts, and
        /// failures are never stored.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> VerifyCache = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// When false, VerifySingleWithCache neither reads nor adds cache entries, so every DLL is
        /// fully verified on each call.
        /// </summary>
        public static bool CacheEnabled { get; set; } = true;

        /// <summary>
        /// 是否允许回退到旧 v1(HMAC) 授权；默认 false。
        /// </summary>
        public static bool AllowLegacyHmac { get; set; }

        /// <summary>
        /// 校验指定插件 DLL 是否具备合法授权。
        /// </summary>
        public static bool Verify(string dllPath, string pluginRoot, string publicKeyDir = null)
        {
            if (string.IsNullOrEmpty(dllPath))
            {
                throw new ArgumentNullException(nameof(dllPath));
            }
            if (string.IsNullOrEmpty(pluginRoot))
            {
                throw new ArgumentNullException(nameof(pluginRoot));
            }

            // Always reads pluginRoot/plugin.auth and bypasses the cache; any exception while
            // reading or checking comes back from VerifyCore as false.
            return VerifyCore(dllPath, Path.Combine(pluginRoot, AuthFileName), publicKeyDir);
        }

        /// <summary>
        /// 使用签名私钥为指定 DLL 生成授权文件。
        /// </summary>
        public static string GenerateAuthSigned(string dllPath, string outputPath, ECParameters privateKey)
        {
            if (string.IsNullOrEmpty(dllPath))
            {
                throw new ArgumentNullException(nameof(dllPath));
            }
            if (string.IsNullOrEmpty(outputPath))
            {
                throw new ArgumentNullException(nameof(outputPath));
            }
            if (!File.Exists(dllPath))
            {
                throw new FileNotFoundException("DLL文件不存在。", dllPath);
            }

            var fileName = Path.GetFileName(dllPath);
            // The bare file name is signed rather than the path, so the DLL can sit in any plugin
            // folder as long as its name and bytes are unchanged.
            var sig = SignFile(dllPath, fileName, privateKey);

            var builder = new System.Text.StringBuilder();
            builder.Append("{\n");
            // v is written as a bare number because VerifyCore reads it with ExtractNumber and
            // compares it with AuthFormatVersion.
            builder.Append("  \"v\": " + AuthFormatVersion + ",\n");
            builder.Append("  \"fileName\": \"" + SecurityJsonUtil.EscapeJsonString(fileName) + "\",\n");
            builder.Append("  \"alg\": \"ES256\",\n");
            builder.Append("  \"sig\": \"" + Convert.ToBase64String(sig) + "\",\n");
            // issuedAt is informational only; VerifyV2 reads just sig and fileName.
            builder.Append("  \"issuedAt\": \"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"\n");
            builder.Append("}");

            var filePath = ResolveAuthOutputPath(outputPath);
            File.WriteAllText(filePath, builder.ToString());
            return filePath;
        }

        /// <summary>
        /// 对文件的 canonical 摘要进行 ECDSA 签名。
        /// </summary>
        public static byte[] SignFile(string dllPath, string fileName, ECParameters privateKey)
        {
            var hash = ComputeCanonicalHash(dllPath, fileName);
            return SigningKeyProvider.SignHash(hash, privateKey);
        }

        /// <summary>
        /// 计算插件 DLL 的 canonical 签名摘要。
        /// </summary>
        public static byte[] ComputeCanonicalHash(string dllPath, string fileName)
        {
            var fileHashBytes = SigningKeyProvider.ComputeFileHash(dllPath);
            // For Foo.dll the hashed text is "v2\nFoo.dll\n" followed by the 44-character Base64
            // of the DLL's 32-byte SHA-256, so changing the name or any byte of the DLL changes
            // the digest; a null name becomes empty.
            var canonical = "v2\n" + (fileName ?? string.Empty) + "\n" + Convert.ToBase64String(fileHashBytes);
            var canonicalBytes = System.Text.Encoding.UTF8.GetBytes(canonical);
            // Hashing the canonical text gives the 32-byte digest that SignHash and VerifyHash
            // require.
            return SigningKeyProvider.ComputeHash(canonicalBytes);
        }

        private static bool VerifyV2(string dllPath, string json, string publicKeyDir)
        {
            var sigBase64 = SecurityJsonUtil.ExtractString(json, "sig");
            var fileName = SecurityJsonUtil.ExtractString(json, "fileName");

            if (string.IsNullOrEmpty(sigBase64) || string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            var expectedFileName = Path.GetFileName(dllPath);
            // Rejects a file whose recorded name differs from the DLL's own name, ignoring case;
            // the recorded name, not the name on disk, is then fed into the digest.
            if (!string.Equals(fileName, expectedFileName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            byte[] signature;
            try
            {
                // Malformed Base64 is reported as false instead of escaping as an exception.
                signature = Convert.FromBase64String(sigBase64);
            }
            catch
            {
                return false;
            }

            var hash = ComputeCanonicalHash(dllPath, fileName);
            return SigningKeyProvider.VerifyHash(hash, signature, publicKeyDir);
        }

        private static bool VerifyLegacyV1(string dllPath, string json)
        {
            var expectedB64 = SecurityJsonUtil.ExtractString(json, "Hmac");
            var fileName = SecurityJsonUtil.ExtractString(json, "FileName");

            if (string.IsNullOrEmpty(expectedB64))
            {
                return false;
            }

            // In v1 the FileName field is optional; when it is absent the HMAC alone decides.
            if (!string.IsNullOrEmpty(fileName) && !string.Equals(fileName, Path.GetFileName(dllPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // GetMasterKey throws if KeyManager was never initialized; VerifyCore's catch turns
            // that into false.
            var mk = KeyManager.GetMasterKey();
            if (mk == null || mk.Length == 0)
            {
                return false;
            }

            var expected = Convert.FromBase64String(expectedB64);
            using (var hmac = new HMACSHA256(mk))
            using (var fs = File.OpenRead(dllPath))
            {
                // The HMAC covers the raw DLL bytes only, and ConstantTimeEquals compares every
                // byte whatever the position of the first difference.
                return ConstantTimeEquals(expected, hmac.ComputeHash(fs));
            }
        }

        /// <summary>
        /// 解析并校验授权文件路径。
        /// </summary>
        private static string ResolveAuthOutputPath(string outputPath)
        {
            // An existing directory, or any path without an extension, is treated as a directory
            // (created if missing) and gets plugin.auth appended. For example, out/pkg becomes
            // out/pkg/plugin.auth.
            if (Directory.Exists(outputPath) || string.IsNullOrEmpty(Path.GetExtension(outputPath)))
            {
                Directory.CreateDirectory(outputPath);
                return Path.Combine(outputPath, AuthFileName);
            }

            // Any other path is taken as a file path, for example out/a.auth, and only its parent
            // folder is created.
            var directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return outputPath;
        }

        /// <summary>
        /// 常量时间的 HMAC 对比。
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a.Length != b.Length)
            {
                return false;
            }

            // Every byte pair is XORed and ORed into mismatch, so the loop always runs the full
            // length and the result is 0 only if all pairs are equal.
            var mismatch = 0;
            for (var i = 0; i < a.Length; i++)
            {
                mismatch |= a[i] ^ b[i];
            }

            return mismatch == 0;
        }

        /// <summary>
        /// 批量校验多个插件 DLL 路径并返回结构化结果。
        /// </summary>
        public static DllVerifyResult[] VerifyAll(System.Collections.Generic.IEnumerable<string> dllPaths, string pluginRoot, string publicKeyDir = null)
        {
            if (dllPaths == null)
            {
                // A null sequence gives an empty array while a missing pluginRoot throws; null or
                // blank entries inside the sequence become failed results, not exceptions.
                return new DllVerifyResult[0];
            }

            if (string.IsNullOrEmpty(pluginRoot))
            {
                throw new ArgumentNullException(nameof(pluginRoot));
            }

            var results = new System.Collections.Generic.List<DllVerifyResult>();
            foreach (var dllPath in dllPaths)
            {
                // One result per input path in input order; a repeated path is checked again,
                // hitting the cache after its first success.
                results.Add(VerifySingleWithCache(dllPath, pluginRoot, publicKeyDir));
            }

            return results.ToArray();
        }

        /// <summary>
        /// 读取授权文件并校验其是否匹配指定的 DLL 文件内容。
        /// </summary>
        internal static bool VerifyCore(string dllPath, string authFilePath, string publicKeyDir)
        {
            if (string.IsNullOrEmpty(dllPath) || string.IsNullOrEmpty(authFilePath))
            {
                return false;
            }
            if (!File.Exists(authFilePath) || !File.Exists(dllPath))
            {
                return false;
            }

            try
            {
                var json = File.ReadAllText(authFilePath);
                var version = SecurityJsonUtil.ExtractNumber(json, "v");
                // Only a v field equal to AuthFormatVersion selects signature checking; a missing
                // or different v goes to the v1 branch, which is off by default and otherwise ends
                // in false.
                if (version.HasValue && (int)version.Value == AuthFormatVersion)
                {
                    return VerifyV2(dllPath, json, publicKeyDir);
                }

                if (AllowLegacyHmac)
                {
                    return VerifyLegacyV1(dllPath, json);
                }

                return false;
            }
            catch
            {
                // Any read, parse or verification exception is reported as an unverified DLL.
                return false;
            }
        }

        /// <summary>
        /// 清除插件授权校验缓存。
        /// </summary>
        public static void ClearVerifyCache()
        {
            // Cache keys include both file hashes, so edited DLL or authorization files already
            // miss the cache; clearing drops earlier successes, for example after AllowLegacyHmac
            // is switched off.
            VerifyCache.Clear();
        }

        /// <summary>
        /// 单 DLL 授权校验 + 校验结果缓存。
        /// </summary>
        private static DllVerifyResult VerifySingleWithCache(string dllPath, string pluginRoot, string publicKeyDir)
        {
            // Surrounding whitespace is trimmed; a path ending in a separator has no file name and
            // fails at the next check.
            var normalizedPath = dllPath == null ? string.Empty : dllPath.Trim();
            var fileName = Path.GetFileName(normalizedPath);
            if (string.IsNullOrEmpty(normalizedPath) || string.IsNullOrEmpty(fileName))
            {
                return new DllVerifyResult(fileName, false, "DLL 路径为空");
            }

            try
            {
                if (!File.Exists(normalizedPath))
                {
                    return new DllVerifyResult(fileName, false, "DLL 文件不存在");
                }

                // 优先找 per-file 授权: plugin.auth.{fileName}；兼容旧格式 plugin.auth。
                var authFile = Path.Combine(pluginRoot, "plugin.auth." + fileName);
                // For Foo.dll, pluginRoot/plugin.auth.Foo.dll is used when it exists, otherwise
                // the shared pluginRoot/plugin.auth.
                if (!File.Exists(authFile))
                {
                    authFile = Path.Combine(pluginRoot, AuthFileName);
                }

                if (CacheEnabled)
                {
                    var hitKey = BuildCacheKey(normalizedPath, authFile, publicKeyDir);
                    // A hit returns success without checking the signature again; because the key
                    // hashes both files, a change to either one produces a different key.
                    if (hitKey != null && VerifyCache.ContainsKey(hitKey))
                    {
                        return new DllVerifyResult(fileName, true, null);
                    }
                }

                if (!VerifyCore(normalizedPath, authFile, publicKeyDir))
                {
                    return new DllVerifyResult(fileName, false, "签名校验失败（可能被篡改或签名不匹配）");
                }

                if (CacheEnabled)
                {
                    // The key is rebuilt after verification, so both files are hashed a second
                    // time on a cache miss.
                    var key = BuildCacheKey(normalizedPath, authFile, publicKeyDir);
                    if (key != null)
                    {
                        VerifyCache.TryAdd(key, 0);
                    }
                }

                return new DllVerifyResult(fileName, true, null);
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as a file removed between checks, become a failed result
                // carrying the exception message.
                return new DllVerifyResult(fileName, false, ex.Message);
            }
        }

        /// <summary>
        /// 构建校验缓存键。
        /// </summary>
        private static string BuildCacheKey(string dllPath, string authFile, string publicKeyDir)
        {
            if (!File.Exists(authFile))
            {
                return null;
            }

            var dllHash = ComputeContentHashBase64(dllPath);
            var authHash = ComputeContentHashBase64(authFile);
            if (dllHash == null || authHash == null)
            {
                return null;
            }

            // With publicKeyDir null the key looks like "v2|builtin|<dll hash>|<auth hash>"; a
            // null from either hash disables caching for that call.
            return "v2|" + (publicKeyDir ?? "builtin") + "|" + dllHash + "|" + authHash;
        }

        /// <summary>
        /// 计算文件内容 SHA256 并返回 Base64。
        /// </summary>
        private static string ComputeContentHashBase64(string path)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    var hash = sha256.ComputeHash(fs);
                    return Convert.ToBase64String(hash);
                }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// 单 DLL 的加载前校验结果。
    /// </summary>
    public sealed class DllVerifyResult
    {
        public string FileName { get; }
        public bool Verified { get; }
        public string Error { get; }

        /// <summary>
        /// Every successful result is built with a null Error; failures carry a reason text.
        /// </summary>
        internal DllVerifyResult(string fileName, bool verified, string error)
        {
            FileName = fileName;
            Verified = verified;
            Error = error;
        }
    }
}
