/*
 * Hashes a byte array with an algorithm chosen by name and returns the digest as hex text, which
 * EnvHelper uses for device ids and request signatures.
 */
using System;
using System.Security.Cryptography;

namespace dalvoraHelperCommon
{
    /// <summary>
    /// 哈希加密
    /// </summary>
    public class HashHelper
    {
        /// <summary>
        /// Returns uppercase hex without separators. algName is case-insensitive; an unknown name
        /// throws.
        /// </summary>
        public static string HashData(byte[] bytes, string algName)
        {
            // Without this check a null name would reach the unknown-name branch and throw a
            // general exception.
            if (algName == null)
            {
                throw new ArgumentNullException("algName 不能为 null");
            }

            // Each call creates and disposes its own instance, so calls on different threads share
            // no hash state.
            HashAlgorithm hashAlgorithm;
            if (string.Compare(algName, "sha1", true) == 0)
            {
                hashAlgorithm = SHA1.Create();
            }
            else if (string.Compare(algName, "sha256", true) == 0)
            {
                hashAlgorithm = SHA256.Create();
            }
            else if (string.Compare(algName, "sha512", true) == 0)
            {
                hashAlgorithm = SHA512.Create();
            }
            else if (string.Compare(algName, "md5", true) == 0)
            {
                hashAlgorithm = MD5.Create();
            }
            else
            {
                throw new Exception("algName 只能使用 sha1 , sha256 或 md5");
            }

            // E.g. an MD5 gives 16 bytes, which become 32 hex characters.
            using (hashAlgorithm)
            {
                // BitConverter writes bytes like "0A-FF"; removing the dashes leaves "0AFF".
                return System.BitConverter.ToString(hashAlgorithm.ComputeHash(bytes)).Replace("-", string.Empty);
            }

        }
    }
}
