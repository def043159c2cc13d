/*
 * Static helpers for tasks, compression, encoding, hashing, encryption, exceptions and reflection;
 * no method keeps state between calls, so each can be used on its own in any order. Mqtt_Client
 * relies on three of them: interface lookup to find event handler types at startup, the timeout
 * wrapper to bound each handler run, and exception unwrapping before logging.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace rendaVio
{
    /// <summary>
    /// 通用辅助类
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// 执行任务，限定超时时间
        /// </summary>
        public static async Task<bool> TryWithTimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                // The delay shares the token so it can be cancelled as soon as the task wins,
                // instead of a timer lingering for the full timeout.
                var delayTask = Task.Delay(timeout, timeoutCancellationTokenSource.Token);
                // On a timeout the original task is neither cancelled nor stopped; it keeps
                // running and is simply no longer awaited. A zero timeout yields an already
                // finished delay, so unless the task had already completed the result is false at
                // once.
                var firstFinished = await Task.WhenAny(task, delayTask).ConfigureAwait(false);
                if (firstFinished == task)
                {
                    // The original task completed
                    timeoutCancellationTokenSource.Cancel();
                    await task.ConfigureAwait(false); // If the original task failed, this will throw
                    return true; //Original task complete.
                }
                return false; //Timeout occurred
            }
        }

        /// <summary>
        /// 字节流Gzip压缩
        /// </summary>
        public static byte[] GzipCompressBytes(byte[] bytes)
        {
            using MemoryStream msWrite = new MemoryStream();
            // The GZipStream is disposed before ToArray because disposing writes the last
            // compressed block and the gzip trailer; reading msWrite earlier would give truncated
            // output. ToArray still works after the GZipStream has closed msWrite.
            using (GZipStream gs = new GZipStream(msWrite, CompressionMode.Compress))
            {
                gs.Write(bytes, 0, bytes.Length);
            }
            return msWrite.ToArray();
        }

        public static byte[] GzipDecompress(byte[] bytes)
        {
            return GzipDecompress(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 字节流Ggzip解压缩
        /// </summary>
        public static byte[] GzipDecompress(byte[] bytes, int index, int count)
        {
            using MemoryStream stream = new MemoryStream(bytes, index, count);
            using GZipStream gs = new GZipStream(stream, CompressionMode.Decompress);
            using (MemoryStream mso = new MemoryStream())
            {
                // Reads until the gzip data ends; input that is not valid gzip throws
                // InvalidDataException.
                gs.CopyTo(mso);
                return mso.ToArray();
            }
        }

        /// <summary>
        /// 16进制字符串To整数
        /// </summary>
        public static int ConvertToIntBy16(string str)
        {
            try
            {
                // Base 16 accepts up to eight hex digits, read as a two's-complement 32-bit value:
                // "ff" gives 255 and "FFFFFFFF" gives -1.
                return Convert.ToInt32(str, 16);
            }
            catch (Exception ex)
            {
                // Malformed text or a value needing more than 32 bits lands here, so a result of 0
                // cannot be told apart from the input "0".
                return 0;
            }
        }

        /// <summary>
        /// 生成当前时间戳
        /// </summary>
        public static string GenerateTimeStamp()
        {
            // Milliseconds since the Unix epoch, rounded to the nearest whole millisecond by
            // Convert.ToInt64 and returned as decimal text.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToInt64(ts.TotalMilliseconds).ToString();
        }

        /// <summary>
        /// 序列化成字节数组(Protobuf Net库方式)
        /// </summary>
        public static byte[] SerializeToByteAry_PB<T>(this T obj)
        {
            using (var ms = new MemoryStream())
            {
                // T must be a type protobuf-net can serialize, such as a ProtoContract class like
                // EventMessage.
                Serializer.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// AES加密, key为32字节
        /// </summary>
        public static string AESEncryptedString(string encrypteStr, byte[] key)
        {
            var toEncryptArray = Encoding.UTF8.GetBytes(encrypteStr);
            using (var outStream = new MemoryStream())
            {
                // Key is assigned after KeySize, so the key array's own length sets the final
                // size, and a length AES does not accept makes this assignment throw. ECB with
                // PKCS7 always pads: 5 UTF-8 bytes become one 16-byte block (24 Base64
                // characters), and exactly 16 bytes become 32.
                RijndaelManaged rDel = new RijndaelManaged
                {
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7,
                    KeySize = 256,
                    Key = key,
                };
                using var cs = new CryptoStream(outStream, rDel.CreateEncryptor(), CryptoStreamMode.Write);
                cs.Write(toEncryptArray, 0, toEncryptArray.Length);
                // FlushFinalBlock writes the padded last block; without it outStream would lack
                // the final bytes when ToArray runs.
                cs.FlushFinalBlock();
                rDel.Clear();
                return Convert.ToBase64String(outStream.ToArray());
            }
        }

        /// <summary>
        /// AES加密, key长度不大于32
        /// </summary>
        public static string AESEncryptedString(string encrypteStr, string key)
        {
            var toEncryptArray = Encoding.UTF8.GetBytes(encrypteStr);

            // 长度固定32
            var keyBytes = new byte[32];
            // Pads with spaces to at least 32 characters, UTF-8 encodes, and copies the first 32
            // bytes: "abc" becomes abc plus 29 spaces, while a longer key, or one whose multibyte
            // characters push it past 32 bytes, is cut at byte 32, possibly inside a character.
            Array.Copy(Encoding.UTF8.GetBytes(key.PadRight(keyBytes.Length)), keyBytes, keyBytes.Length);

            using (var outStream = new MemoryStream())
            {
                RijndaelManaged rDel = new RijndaelManaged
                {
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7,
                    KeySize = 256,
                    Key = keyBytes,
                };
                using var cs = new CryptoStream(outStream, rDel.CreateEncryptor(), CryptoStreamMode.Write);
                cs.Write(toEncryptArray, 0, toEncryptArray.Length);
                cs.FlushFinalBlock();
                rDel.Clear();
                return Convert.ToBase64String(outStream.ToArray());
            }
        }

        /// <summary>
        /// 获取最初未包装的引发异常
        /// </summary>
        public static Exception GetOriginalException(this Exception ex) =>
            ex.InnerException != null ? ex.InnerException.GetOriginalException() : ex;

        /// <summary>
        /// 计算MD5Hash
        /// </summary>
        public static string GetMd5(string text)
        {
            StringBuilder sb = new StringBuilder();
            using MD5CryptoServiceProvider pMd5 = new MD5CryptoServiceProvider();
            byte[] data = pMd5.ComputeHash(Encoding.UTF8.GetBytes(text));
            for (int i = 0, len = data.Length; i < len; i++)
            {
                // Two lower-case hex digits per byte, so the 16-byte MD5 hash always yields a
                // 32-character string.
                sb.Append(data[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 通过接口类型获取所有实现类型
        /// </summary>
        public static List<Type> GetAllClassesByInterface(Type interfaceType)
        {
            var result = new List<Type>();
            // Only the assembly containing CommonHelper is scanned, and since only GetInterfaces
            // is tested, abstract classes and interfaces that extend interfaceType are returned
            // too, not just concrete classes.
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var item in types)
            {
                if (item.GetInterfaces().Contains(interfaceType))
                {
                    result.Add(item);
                }
            }
            return result;
        }
    }
}
