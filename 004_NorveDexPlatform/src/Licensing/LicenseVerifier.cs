/*
 * Checks license documents offline: VerifySignature validates required fields and the signature,
 * ParseVerified puts JSON parsing in front of that check, and IsUsable adds the document's own
 * date check. Failures, exceptions included, end in false or null and are not thrown to the
 * caller.
 */
using System;
using NorveDex.Platform.Security;

namespace NorveDex.Platform.Licensing
{
    /// <summary>
    /// v2 许可证的客户端离线验签。
    /// 规则：摘要 = SHA-256(ToCanonicalBytes())，Sig=Base64(RSA 私钥签名)，用随包公钥验签，可用性另判时效窗口；
    /// 任一失败 → false（调用方将该许可证视为无户，绝不放行）。
    /// </summary>
    public static class LicenseVerifier
    {
        /// <summary>
        /// 验签：V==2 + Base64 内编码 + 公钥 RSA 校验通过（否则 false）。
        /// <paramref name="publicKeyDir"/> 指向宿主随包公钥目录，传 null 则沿用默认查找。
        /// </summary>
        public static bool VerifySignature(LicenseDocument doc, string publicKeyDir = null)
        {
            // Checks run from cheapest to costliest: missing signature, a version other than 2,
            // missing plugin id or level, and only then decoding and the key check.
            if (doc == null || string.IsNullOrEmpty(doc.Sig))
            {
                return false;
            }

            if (doc.V != 2)
            {
                return false;
            }

            if (string.IsNullOrEmpty(doc.PluginId) || string.IsNullOrEmpty(doc.Level))
            {
                return false;
            }

            try
            {
                // A Sig that is not valid Base64 throws here and is turned into false by the catch
                // below, as is any exception from hashing or key lookup.
                byte[] sig = Convert.FromBase64String(doc.Sig);
                byte[] canonical = doc.ToCanonicalBytes();
                byte[] digest = SigningKeyProvider.ComputeHash(canonical);
                return LicenseKeyProvider.VerifyHash(digest, sig, publicKeyDir);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>解析 + 验签联合：成功返回文档，任一失败返回 null（调用方视为无户）。<paramref name="publicKeyDir"/> 同 <see cref="VerifySignature"/>。</summary>
        public static LicenseDocument ParseVerified(string json, string publicKeyDir = null)
        {
            try
            {
                // Exceptions thrown by FromJson are handled the same way as a null result.
                LicenseDocument doc = LicenseDocument.FromJson(json);
                if (doc == null)
                {
                    return null;
                }

                return VerifySignature(doc, publicKeyDir) ? doc : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>许可证文档是否「可用」：验签 + 时效窗口 IsDateValid（不含 degrade/grace 政策）。<paramref name="publicKeyDir"/> 同 <see cref="VerifySignature"/>。</summary>
        public static bool IsUsable(LicenseDocument doc, DateTime now, string publicKeyDir = null)
        {
            if (!VerifySignature(doc, publicKeyDir))
            {
                return false;
            }

            // Only the signature and IsDateValid are checked here; heartbeat state from
            // LicenseHeartbeat plays no part.
            return doc.IsDateValid(now);
        }
    }
}
