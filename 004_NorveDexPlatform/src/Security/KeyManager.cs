/*
 * Keeps a single 32-byte master key per configuration directory: Initialize generates and saves it
 * on first run, otherwise reads it back from masterkey.json, and caches it in memory behind a
 * lock. GetMasterKey throws until Initialize has run. On save the key is AES-CBC encrypted with a
 * key derived by PBKDF2 from the machine identifier and a random salt, and that ciphertext is
 * wrapped again with machine-scope DPAPI using the salt as entropy. Loading first rejects files
 * bound to another machine identifier, then undoes the same chain in reverse. The JSON is written
 * and parsed by hand with string operations.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorveDex.Platform.Security
{
    /// <summary>
    /// 密钥管理器，负责管理 Master Key 的生成、持久化和加载。
    /// </summary>
    public static class KeyManager
    {
        /// <summary>
        /// Master Key 的期望字节长度（32 字节 = 256 位）。
        /// </summary>
        private const int MasterKeyLength = 32;

        /// <summary>
        /// 盐值长度（32 字节）。
        /// </summary>
        private const int SaltLength = 32;

        /// <summary>
        /// PBKDF2 迭代次数（100000 次）。
        /// </summary>
        private const int Pbkdf2Iterations = 100000;

        /// <summary>
        /// masterkey.json 文件名。
        /// </summary>
        private const string MasterKeyFileName = "masterkey.json";

        /// <summary>
        /// 线程安全锁对象。
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 缓存的 Master Key 字节数组，首次使用后写入。
        /// </summary>
        private static byte[] _cachedMasterKey;

        /// <summary>
        /// 缓存的机器标识，首次计算后写入。
        /// </summary>
        private static string _cachedMachineId;

        /// <summary>
        /// JSON 文件的内部表示结构。
        /// </summary>
        private sealed class MasterKeyFile
        {
            public string EncryptedKey { get; set; }
            public string Salt { get; set; }
            public string MachineId { get; set; }
        }

        /// <summary>
        /// 轻量 JSON 字符串值提取（避免引入额外依赖）。
        /// </summary>
        private static string ExtractJsonValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            {
                return null;
            }

            // The quoted key is matched case-insensitively and the first occurrence wins, so
            // "Salt" would also match a key written as "salt".
            var pattern = "\"" + key + "\"";
            var keyIndex = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (keyIndex < 0)
            {
                return null;
            }

            var colonIndex = keyIndex + pattern.Length;
            // Skips spaces and colons after the key, so both "Key":"v" and "Key" : "v" reach the
            // opening quote; a tab or newline stops the scan and gives null.
            while (colonIndex < json.Length && (json[colonIndex] == ' ' || json[colonIndex] == ':'))
            {
                colonIndex++;
            }

            if (colonIndex >= json.Length || json[colonIndex] != '"')
            {
                return null;
            }

            var valueStart = colonIndex + 1;
            var valueEnd = json.IndexOf('"', valueStart);
            if (valueEnd < 0)
            {
                return null;
            }

            var raw = json.Substring(valueStart, valueEnd - valueStart);
            return UnescapeJsonUnicode(raw);
        }

        /// <summary>
        /// 反解码 JSON 字符串中的 \uXXXX Unicode 转义序列。
        /// </summary>
        private static string UnescapeJsonUnicode(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf("\\u") < 0)
            {
                return value;
            }

            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                if (i + 5 < value.Length && value[i] == '\\' && value[i + 1] == 'u')
                {
                    var hex = value.Substring(i + 2, 4);
                    if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var codePoint))
                    {
                        sb.Append((char)codePoint);
                        // Together with the loop's own i++ this skips past all six characters of
                        // the escape.
                        i += 5;
                    }
                    else
                    {
                        // When the four characters are not hex, only the backslash is copied and
                        // the following u is then copied as ordinary text.
                        sb.Append(value[i]);
                    }
                }
                else
                {
                    sb.Append(value[i]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 初始化密钥管理器。若配置目录下已存在 masterkey.json 则加载，否则生成新密钥并保存。
        /// </summary>
        /// <param name="configDir">配置文件目录路径。</param>
        public static void Initialize(string configDir)
        {
            if (string.IsNullOrEmpty(configDir))
            {
                throw new ArgumentNullException(nameof(configDir));
            }

            // Loading or generating the key and caching the machine ID happen under one lock, so
            // two concurrent Initialize calls cannot both find no file and save two different
            // keys.
            lock (_lock)
            {
                var masterKeyPath = Path.Combine(configDir, MasterKeyFileName);
                // Only existence is checked: an existing file that fails to decrypt or belongs to
                // another machine makes LoadMasterKey throw; it is never replaced by a new key.
                if (File.Exists(masterKeyPath))
                {
                    _cachedMasterKey = LoadMasterKey(configDir);
                }
                else
                {
                    var key = GenerateMasterKey();
                    SaveMasterKey(key, configDir);
                    _cachedMasterKey = key;
                }

                // GetMachineId takes _lock again while it is already held; C# monitors are
                // reentrant, so this does not deadlock. From here on GetMachineId returns the
                // cached value.
                _cachedMachineId = GetMachineId();
            }
        }

        /// <summary>
        /// 获取明文的 Master Key 字节数组，调用前必须先调用 Initialize。
        /// 返回的数组是内部缓存的副本，调用者可以自由修改而不影响内部状态。
        /// </summary>
        public static byte[] GetMasterKey()
        {
            lock (_lock)
            {
                if (_cachedMasterKey == null)
                {
                    throw new InvalidOperationException("KeyManager 尚未初始化，请先调用 Initialize()。");
                }

                var copy = new byte[_cachedMasterKey.Length];
                Buffer.BlockCopy(_cachedMasterKey, 0, copy, 0, _cachedMasterKey.Length);
                return copy;
            }
        }

        /// <summary>
        /// 获取基于机器名的机器唯一标识（SHA256 → 十六进制小写字符串）。
        /// </summary>
        public static string GetMachineId()
        {
            lock (_lock)
            {
                // Before Initialize has stored a value, the hash is recomputed on every call and
                // is not cached.
                if (_cachedMachineId != null)
                {
                    return _cachedMachineId;
                }
            }

            // The hash depends only on the machine name, so it can be computed outside the lock
            // and gives the same result each time.
            using (var sha = SHA256.Create())
            {
                var machineName = System.Environment.MachineName ?? string.Empty;
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machineName));
                // BitConverter yields "AB-CD-..."; removing the dashes and lower-casing gives 64
                // hex characters for the 32-byte hash.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// 生成随机的 Master Key（32 字节）。
        /// </summary>
        private static byte[] GenerateMasterKey()
        {
            var key = new byte[MasterKeyLength];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(key);
            }
            return key;
        }

        /// <summary>
        /// 使用 PBKDF2 从密码和盐值派生密钥（100000 次迭代，32 字节）。
        /// </summary>
        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
            {
                // The same machine ID and salt always give the same 32 bytes, which is how
                // LoadMasterKey rebuilds the 256-bit AES key used here by SaveMasterKey.
                return pbkdf2.GetBytes(32);
            }
        }

        /// <summary>
        /// 生成随机盐值（32 字节）。
        /// </summary>
        private static byte[] GenerateSalt()
        {
            var salt = new byte[SaltLength];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }
            return salt;
        }

        /// <summary>
        /// 将加密后的 Master Key 保存到配置目录下的 masterkey.json。
        /// </summary>
        private static void SaveMasterKey(byte[] key, string configDir)
        {
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            // A new salt is made for every save and stored in the file, so loading can repeat both
            // the PBKDF2 step and the DPAPI step that use it.
            var salt = GenerateSalt();
            var machineId = GetMachineId();
            var derivedKey = DeriveKey(machineId, salt);

            byte[] encryptedKey;
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = derivedKey;
                // A random IV is made for every save; it is stored in the clear in front of the
                // ciphertext, where LoadMasterKey reads it back.
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var ms = new MemoryStream())
                {
                    // Layout is a 16-byte IV followed by the ciphertext; a 32-byte key with PKCS7
                    // padding encrypts to 48 bytes (a full pad block is added), so 64 bytes go to
                    // DPAPI.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(key, 0, key.Length);
                        // FlushFinalBlock writes the padded last block; without it ms.ToArray
                        // would miss the final block.
                        cs.FlushFinalBlock();
                    }
                    encryptedKey = ms.ToArray();
                }
            }

            // Second layer: LocalMachine DPAPI with the salt as entropy, so the blob can only be
            // unwrapped on this Windows machine and with this same salt.
            var protectedKey = ProtectedData.Protect(encryptedKey, salt, DataProtectionScope.LocalMachine);

            var file = new MasterKeyFile
            {
                EncryptedKey = Convert.ToBase64String(protectedKey),
                Salt = Convert.ToBase64String(salt),
                MachineId = machineId
            };

            var filePath = Path.Combine(configDir, MasterKeyFileName);
            // The values are Base64 or lowercase hex and contain no quotes or backslashes, so
            // plain concatenation gives JSON that ExtractJsonValue can read back.
            var json = "{\n" +
                       "  \"EncryptedKey\": \"" + (file.EncryptedKey ?? string.Empty) + "\",\n" +
                       "  \"Salt\": \"" + (file.Salt ?? string.Empty) + "\",\n" +
                       "  \"MachineId\": \"" + (file.MachineId ?? string.Empty) + "\"\n" +
                       "}";
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// 解除本机 DPAPI 保护；早期文件中的密文未经 DPAPI 包装，按原样返回。
        /// </summary>
        private static byte[] UnprotectStoredKey(byte[] stored, byte[] salt)
        {
            try
            {
                return ProtectedData.Unprotect(stored, salt, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                // When DPAPI rejects the bytes they pass through unchanged, and the AES step in
                // LoadMasterKey then decides whether they form a valid key blob.
                return stored;
            }
        }

        /// <summary>
        /// 从配置目录下的 masterkey.json 加载 Master Key，并校验机器标识。
        /// </summary>
        private static byte[] LoadMasterKey(string configDir)
        {
            var filePath = Path.Combine(configDir, MasterKeyFileName);
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("masterkey.json 未找到。", filePath);
            }

            var json = File.ReadAllText(filePath);
            // A key missing from the JSON leaves its property null; a null Salt or EncryptedKey
            // then makes Convert.FromBase64String throw below.
            var file = new MasterKeyFile
            {
                EncryptedKey = ExtractJsonValue(json, "EncryptedKey"),
                Salt = ExtractJsonValue(json, "Salt"),
                MachineId = ExtractJsonValue(json, "MachineId")
            };

            if (file == null)
            {
                throw new InvalidDataException("masterkey.json 格式无效。");
            }

            var currentMachineId = GetMachineId();
            // The comparison ignores case, so an upper-cased hex ID still matches; a file made
            // under another machine name is refused before any decryption.
            if (!string.Equals(file.MachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("masterkey.json 绑定的机器与当前机器不匹配，拒绝加载。");
            }

            var salt = Convert.FromBase64String(file.Salt);
            // Steps run in the reverse order of SaveMasterKey: DPAPI unwrap first, then AES
            // decryption with the re-derived key.
            var encryptedKey = UnprotectStoredKey(Convert.FromBase64String(file.EncryptedKey), salt);
            var derivedKey = DeriveKey(currentMachineId, salt);

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = derivedKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                var iv = new byte[16];
                // The first 16 bytes are the IV written by SaveMasterKey; a blob shorter than 16
                // bytes makes BlockCopy throw.
                Buffer.BlockCopy(encryptedKey, 0, iv, 0, 16);
                aes.IV = iv;

                using (var ms = new MemoryStream(encryptedKey, 16, encryptedKey.Length - 16))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var result = new MemoryStream())
                {
                    // Reading through the decryptor strips the PKCS7 padding; a wrong derived key
                    // or damaged data usually ends in a CryptographicException at this point.
                    cs.CopyTo(result);
                    return result.ToArray();
                }
            }
        }
    }
}
