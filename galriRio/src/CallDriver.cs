using System;
using System.Diagnostics;
using System.IO;
using dalvoraHelperCommon;

namespace galriRio
{
    /// <summary>
    /// 驱动下载、安装、启动与删除
    /// </summary>
    public class CallDriver
    {
        public ResultModel.Result<string> DownloadDriverTask(DriverData a)
        {
            try
            {
                // On failure DownloadHelper has already logged, deleted the partial file and
                // rethrown. The error text is returned as data with code -1.
                new DownloadHelper().DownloadFile(a.url, a.path);
                return new ResultModel.Result<string>(0, a.path, "下载成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "下载失败");
            }
        }

        /// <summary>
        /// 先下载到.downloading临时文件，完成后改名；下载状态记在DownloadHelper的静态字段
        /// </summary>
        public ResultModel.Result<string> exeDownloadDriverTask(DriverData a)
        {
            // Downloading to a side file means a.path only appears once the download is complete.
            string tempPath = a.path + ".downloading";
            try
            {
                new DownloadHelper().DownloadFile(a.url, tempPath);
                // File.Move throws if a.path already exists. That lands in the catch and leaves
                // the downloaded temp file in place.
                File.Move(tempPath, a.path);
                return new ResultModel.Result<string>(0, a.path, "下载成功");
            }
            catch (Exception ex)
            {
                // This also covers a failed move, which DownloadHelper never sees.
                DownloadHelper.DownloadStatus = -1;
                LogHelper.ErrorLog("下载驱动失败：", ex);
                return new ResultModel.Result<string>(-1, ex.ToString(), "下载失败");
            }
        }

        public ResultModel.Result<bool> InstallDriverTask(DriverData a)
        {
            try
            {
                // This blocks until the installer exits. Code 0 means the process ran, and the
                // boolean is true only for exit code 0.
                using (Process p = Process.Start(a.path, a.args ?? ""))
                {
                    p.WaitForExit();
                    return new ResultModel.Result<bool>(0, p.ExitCode == 0, "安装完成");
                }
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<bool>(-1, false, "安装异常：" + ex.Message);
            }
        }

        public ResultModel.Result<bool> exeStartDriverTask(DriverData a)
        {
            try
            {
                // This does not wait, so success only means the process started.
                Process.Start(a.path, a.args ?? "");
                return new ResultModel.Result<bool>(0, true, "启动成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<bool>(-1, false, "启动异常：" + ex.Message);
            }
        }

        public ResultModel.Result<bool> SelectExeTask(DriverData a)
        {
            bool exists = File.Exists(a.path);
            return new ResultModel.Result<bool>(0, exists, exists ? "文件存在" : "文件不存在");
        }

        public ResultModel.Result<bool> DeleteExeTask(DriverData a)
        {
            try
            {
                // A missing file is not an error: the result is code 0 with false.
                if (!File.Exists(a.path))
                {
                    return new ResultModel.Result<bool>(0, false, "文件不存在");
                }
                File.Delete(a.path);
                return new ResultModel.Result<bool>(0, true, "删除成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<bool>(-1, false, "删除异常：" + ex.Message);
            }
        }

        public ResultModel.Result<bool> DeleteDirectoryTask(DriverData a)
        {
            try
            {
                if (!Directory.Exists(a.path))
                {
                    return new ResultModel.Result<bool>(0, false, "目录不存在");
                }
                // The delete is recursive and removes everything under the directory.
                Directory.Delete(a.path, true);
                return new ResultModel.Result<bool>(0, true, "删除成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<bool>(-1, false, "删除异常：" + ex.Message);
            }
        }
    }
}
