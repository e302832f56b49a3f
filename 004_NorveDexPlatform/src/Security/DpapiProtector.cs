/*
 * Encrypts and decrypts byte arrays with Windows DPAPI, scoped to the current user, and reports
 * failure through a bool result and a null out value instead of exceptions. TryProtect and
 * TryUnprotect both check IsSupported first and pass the same Entropy bytes, so a blob from
 * TryProtect can only be read back by TryUnprotect under the same user.
 */
using System;
using System.Security.Cryptography;

namespace NorveDex.Platform.Security
{
    /// <summary>
    /// 基于当前用户的 DPAPI 保护器，将敏感字节数据绑定到当前 Windows 用户。
    /// 非 Windows 平台不可用时返回 false。
    /// </summary>
    public static class DpapiProtector
    {
        /// <summary>
        /// Extra entropy mixed into every Protect and Unprotect call; changing these bytes makes
        /// every earlier protected blob unreadable.
        /// </summary>
        private static readonly byte[] Entropy = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14 };

        /// <summary>
        /// 当前平台是否支持 DPAPI（仅 Windows）。
        /// </summary>
        public static bool IsSupported
        {
            get
            {
                try
                {
                    return System.Environment.OSVersion.Platform == PlatformID.Win32NT;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 使用当前用户保护字节数据。plain 为空或不支持时返回 false。
        /// </summary>
        public static bool TryProtect(byte[] plain, out byte[] protectedData)
        {
            protectedData = null;
            if (plain == null || plain.Length == 0 || !IsSupported)
            {
                return false;
            }

            try
            {
                protectedData = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                // An empty result also counts as failure, so true always comes with a non-empty
                // blob.
                return protectedData != null && protectedData.Length != 0;
            }
            catch
            {
                protectedData = null;
                return false;
            }
        }

        /// <summary>
        /// 解密之前由 TryProtect 保护的数据。非当前用户或数据损坏时返回 false。
        /// </summary>
        public static bool TryUnprotect(byte[] protectedData, out byte[] plain)
        {
            plain = null;
            if (protectedData == null || protectedData.Length == 0 || !IsSupported)
            {
                return false;
            }

            try
            {
                // DPAPI throws CryptographicException when the blob came from another user, used
                // other entropy or is damaged; the catch turns that into false with plain left
                // null.
                plain = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                return plain != null;
            }
            catch
            {
                plain = null;
                return false;
            }
        }
    }
}
