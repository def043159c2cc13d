using System;
using System.IO;
using System.Net;

namespace dalvoraHelperCommon
{
    /// <summary>
    /// 文件下载
    /// </summary>
    public class DownloadHelper
    {
        /// <summary>
        /// 是否正在下载
        /// </summary>
        public static bool isDownloading;

        /// <summary>
        /// 最近一次下载结果：0 成功，其余为失败
        /// </summary>
        public static int DownloadStatus;

        /// <summary>
        /// 下载url到path，成功返回0；网络或写文件失败时抛出异常
        /// </summary>
        public int DownloadFile(string url, string path)
        {
            isDownloading = true;
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, path);
                }
                DownloadStatus = 0;
                return 0;
            }
            catch (Exception ex)
            {
                DownloadStatus = -1;
                LogHelper.ErrorLog("下载文件失败：" + url, ex);
                // A failed download can leave a partial file at path. It is removed so a later
                // File.Exists check does not see it as complete, and the exception is rethrown to
                // the caller.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                throw;
            }
            finally
            {
                // This flag is static and shared by all instances. It is reset in finally so it
                // clears on both success and failure.
                isDownloading = false;
            }
        }
    }
}
