/*
 * Holds the ECDSA P-256 (ES256) key material used to sign and verify 32-byte SHA-256 digests, with
 * LicenseKeyProvider doing the same verification against its own built-in public key.
 * GetPublicParameters builds the public key once from the class's Base64 X and Y constants and
 * caches it under a lock for every later verification. Signing takes private ECParameters from the
 * caller, typically from LoadPrivateKey reading the JSON that GenerateKeyPair writes. The hashing
 * helpers produce the digests that SignHash and VerifyHash insist on.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace NorveDex.Platform.Security
{
    public static class SigningKeyProvider
    {
        public const string PublicKeyFileName = "signing.public.json";
        public const string PrivateKeyFileName = "signing.private.json";

        /// <summary>
        /// Base64 coordinates of the built-in public key that every verification in this class
        /// uses.
        /// </summary>
        internal const string BuiltInPublicX = "33S6spozjRMJEZN+mbV/ukDjFxdlCl1tGK2dLjPU+RI=";
        internal const string BuiltInPublicY = "GRdjABCwAlwg9WLnFkpSJrEvl5/ZZDLIkNNBndfGcXM=";

        private static readonly object _lock = new object();
        private static ECParameters? _cachedPublic;
        private static string _cachedSource;

        public static ECParameters GetPublicParameters(string searchDir = null)
        {
            lock (_lock)
            {
                // Once built, the cached parameters are returned for the rest of the process.
                if (_cachedPublic.HasValue)
                {
                    return _cachedPublic.Value;
                }

                // If building throws, nothing is cached and the next call tries again.
                var built = CreateBuiltInPublicParameters();
                _cachedPublic = built;
                _cachedSource = null;
                return built;
            }
        }

        public static ECDsa CreatePublicKey(string searchDir = null)
        {
            var parameters = GetPublicParameters(searchDir);
            // Each call creates a new ECDsa instance that the caller must dispose, as VerifyHash
            // does with using.
            return ECDsa.Create(parameters);
        }

        public static bool VerifyHash(byte[] hash, byte[] signature, string searchDir = null)
        {
            // Only 32-byte digests are accepted, matching SHA-256; anything else returns false
            // without creating a key.
            if (hash == null || hash.Length != 32 || signature == null || signature.Length == 0)
            {
                return false;
            }

            try
            {
                using (var ecdsa = CreatePublicKey(searchDir))
                {
                    // ECDsa.VerifyHash expects the fixed-length IEEE P1363 r||s format that
                    // ECDsa.SignHash produces, 64 bytes for P-256.
                    return ecdsa.VerifyHash(hash, signature);
                }
            }
            catch
            {
                // A malformed key or signature is reported as false rather than thrown.
                return false;
            }
        }

        public static bool VerifyFile(string filePath, byte[] signature, string publicKeyDir = null)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            try
            {
                byte[] hash;
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(filePath))
                {
                    // A plain file SHA-256, unlike PluginAuthenticator's canonical digest, so a
                    // signature made for one does not verify with the other.
                    hash = sha.ComputeHash(fs);
                }

                return VerifyHash(hash, signature, publicKeyDir);
            }
            catch
            {
                return false;
            }
        }

        public static byte[] ComputeHash(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        public static byte[] ComputeFileHash(string filePath)
        {
            // Streams the file instead of loading it whole; a missing file throws to the caller.
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(filePath))
            {
                return sha.ComputeHash(fs);
            }
        }

        public static byte[] SignHash(byte[] hash, ECParameters privateKey)
        {
            if (hash == null || hash.Length != 32)
            {
                throw new ArgumentException("摘要必须为 SHA-256（32 字节）。", nameof(hash));
            }

            // The parameters must include D; without it the key is public-only and signing throws.
            using (var ecdsa = ECDsa.Create(privateKey))
            {
                return ecdsa.SignHash(hash);
            }
        }

        public static byte[] SignFile(string filePath, ECParameters privateKey)
        {
            // Signs the raw file digest; plugin authorization files are signed through
            // PluginAuthenticator.SignFile instead.
            var hash = ComputeFileHash(filePath);
            return SignHash(hash, privateKey);
        }

        public static ECParameters LoadPrivateKey(string privateKeyPath)
        {
            if (string.IsNullOrEmpty(privateKeyPath) || !File.Exists(privateKeyPath))
            {
                throw new FileNotFoundException("私钥文件不存在。", privateKeyPath);
            }

            var json = File.ReadAllText(privateKeyPath);
            return ParseKeyJson(json, requirePrivate: true);
        }

        public static ECParameters LoadPublicKey(string publicKeyPath)
        {
            if (string.IsNullOrEmpty(publicKeyPath) || !File.Exists(publicKeyPath))
            {
                throw new FileNotFoundException("公钥文件不存在。", publicKeyPath);
            }

            var json = File.ReadAllText(publicKeyPath);
            return ParseKeyJson(json, requirePrivate: false);
        }

        public static Tuple<string, string> GenerateKeyPair(string outputDir)
        {
            if (string.IsNullOrEmpty(outputDir))
            {
                throw new ArgumentNullException(nameof(outputDir));
            }

            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // A fresh P-256 pair each call; existing signing.public.json and signing.private.json
            // in outputDir are overwritten, and the result is (public path, private path).
            using (var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var privateParams = ecdsa.ExportParameters(includePrivateParameters: true);
                var publicParams = ecdsa.ExportParameters(includePrivateParameters: false);

                var publicPath = Path.Combine(outputDir, PublicKeyFileName);
                var privatePath = Path.Combine(outputDir, PrivateKeyFileName);

                File.WriteAllText(publicPath, ToPublicJson(publicParams));
                // The private file stores d as plain Base64 text.
                File.WriteAllText(privatePath, ToPrivateJson(privateParams));

                return Tuple.Create(publicPath, privatePath);
            }
        }

        public static string ToPublicJson(ECParameters p)
        {
            // Base64 contains no quotes or backslashes, so concatenation gives valid JSON with the
            // field names that ParseKeyJson reads back.
            return "{\n" +
                   "  \"alg\": \"ES256\",\n" +
                   "  \"curve\": \"P-256\",\n" +
                   "  \"x\": \"" + Convert.ToBase64String(p.Q.X) + "\",\n" +
                   "  \"y\": \"" + Convert.ToBase64String(p.Q.Y) + "\"\n" +
                   "}";
        }

        public static string ToPrivateJson(ECParameters p)
        {
            return "{\n" +
                   "  \"alg\": \"ES256\",\n" +
                   "  \"curve\": \"P-256\",\n" +
                   "  \"x\": \"" + Convert.ToBase64String(p.Q.X) + "\",\n" +
                   "  \"y\": \"" + Convert.ToBase64String(p.Q.Y) + "\",\n" +
                   "  \"d\": \"" + Convert.ToBase64String(p.D) + "\"\n" +
                   "}";
        }

        private static bool TryLoadPublicFile(string path, out ECParameters parameters)
        {
            parameters = default;
            try
            {
                var json = File.ReadAllText(path);
                parameters = ParseKeyJson(json, requirePrivate: false);
                return true;
            }
            catch
            {
                // Any read or parse failure yields false, with parameters left at default.
                return false;
            }
        }

        private static ECParameters ParseKeyJson(string json, bool requirePrivate)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException("密钥文件内容为空。");
            }

            var alg = SecurityJsonUtil.ExtractString(json, "alg");
            // A missing alg or curve is accepted; only a present value that differs, ignoring
            // case, is rejected.
            if (!string.IsNullOrEmpty(alg) && !string.Equals(alg, "ES256", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("不支持的签名算法：" + alg);
            }

            var curve = SecurityJsonUtil.ExtractString(json, "curve");
            if (!string.IsNullOrEmpty(curve) && !string.Equals(curve, "P-256", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("不支持的曲线：" + curve);
            }

            var xB64 = SecurityJsonUtil.ExtractString(json, "x");
            var yB64 = SecurityJsonUtil.ExtractString(json, "y");
            var dB64 = SecurityJsonUtil.ExtractString(json, "d");

            if (string.IsNullOrEmpty(xB64) || string.IsNullOrEmpty(yB64))
            {
                throw new InvalidOperationException("密钥文件缺少 x/y 坐标。");
            }

            // The curve is always set to nistP256; coordinate lengths are not checked here, so a
            // bad length surfaces when ECDsa.Create imports the parameters.
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q =
                {
                    X = Convert.FromBase64String(xB64),
                    Y = Convert.FromBase64String(yB64)
                }
            };

            // d is optional for public keys; LoadPrivateKey sets requirePrivate, so a private file
            // without d is rejected.
            if (!string.IsNullOrEmpty(dB64))
            {
                parameters.D = Convert.FromBase64String(dB64);
            }
            else if (requirePrivate)
            {
                throw new InvalidOperationException("私钥文件缺少 d 字段。");
            }

            return parameters;
        }

        private static ECParameters CreateBuiltInPublicParameters()
        {
            if (string.Equals(BuiltInPublicX, "PLACEHOLDER_X", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                   "内置产品公钥尚未配置：请先运行 SigningKeyTool keygen 生成密钥对，并把公钥 x/y 回填到 SigningKeyProvider。");
            }

            // Decoded on every call; GetPublicParameters stores the result so this runs once per
            // successful load.
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q =
                {
                    X = Convert.FromBase64String(BuiltInPublicX),
                    Y = Convert.FromBase64String(BuiltInPublicY)
                }
            };
        }
    }

    /// <summary>
    /// Same caching and verification as SigningKeyProvider but with its own constants and cache, so
    /// license signatures and plugin signatures are checked against different public keys.
    /// </summary>
    public static class LicenseKeyProvider
    {
        public const string PublicKeyFileName = "license.public.json";

        internal const string BuiltInPublicX = "aDYr0OoMI6ufRTsyje8ZAkjK1G3y4oOZpuMpufJJNFk=";
        internal const string BuiltInPublicY = "VtlkRG7ECPv2kktUYZ0GCrjs9CMWdhQ0pVkyvo4S63M=";

        private static readonly object _lock = new object();
        private static ECParameters? _cachedPublic;
        private static string _cachedSource;

        public static ECParameters GetPublicParameters(string searchDir = null)
        {
            lock (_lock)
            {
                if (_cachedPublic.HasValue)
                {
                    return _cachedPublic.Value;
                }

                var built = CreateBuiltInPublicParameters();
                _cachedPublic = built;
                _cachedSource = null;
                return built;
            }
        }

        public static ECDsa CreatePublicKey(string searchDir = null)
        {
            var parameters = GetPublicParameters(searchDir);
            return ECDsa.Create(parameters);
        }

        public static bool VerifyHash(byte[] hash, byte[] signature, string searchDir = null)
        {
            // The same 32-byte digest rule as SigningKeyProvider.VerifyHash, and any failure
            // inside the try also yields false.
            if (hash == null || hash.Length != 32 || signature == null || signature.Length == 0)
            {
                return false;
            }

            try
            {
                using (var ecdsa = CreatePublicKey(searchDir))
                {
                    return ecdsa.VerifyHash(hash, signature);
                }
            }
            catch
            {
                return false;
            }
        }

        private static ECParameters CreateBuiltInPublicParameters()
        {
            if (string.Equals(BuiltInPublicX, "PLACEHOLDER_X", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "内置许可证公钥尚未配置：请运行 SigningKeyTool keygen 生成许可证密钥对，" +
                    "并把公钥 x/y 回填到 LicenseKeyProvider。");
            }

            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q =
                {
                    X = Convert.FromBase64String(BuiltInPublicX),
                    Y = Convert.FromBase64String(BuiltInPublicY)
                }
            };
        }
    }
}
