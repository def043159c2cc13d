/*
 * Extracts a zip update package into a folder, then copies its subfolders over an install path.
 * Unzip walks the archive entry by entry, skips any entry whose resolved path falls outside the
 * target folder, creates folders and overwrites files. Setup is then given the extracted folder
 * and hands each top-level subfolder to CopyDirectory. CopyDirectory ends any running galriRio
 * process and recursively copies files with overwrite. Failures are logged through LogHelper and
 * rethrown.
 */
using ICSharpCode.SharpZipLib.Zip;
using dalvoraHelperCommon;
using System;
using System.IO;

namespace DalvoRaHelperUpdate
{
    public class UnzipHelper
    {
        /// <summary>
        /// 将本地文件解压到指定目录
        /// </summary>
        /// <param name="localfile">压缩文件的本地的物理地址</param>
        /// <param name="strDirectory">解压文件的目标目录例如:d:\abc\</param>
        public void Unzip(string localfile, string strDirectory)
        {
            // Only an empty string falls back to the working directory; a null target throws at
            // EndsWith, outside the try, so it is not logged.
            if (strDirectory == "")
                strDirectory = Directory.GetCurrentDirectory(); //当前目录
            // The trailing backslash is needed because entry paths are joined by plain string
            // concatenation.
            if (!strDirectory.EndsWith("\\"))
                strDirectory = strDirectory + "\\";
            try
            {
                using (ZipInputStream s = new ZipInputStream(System.IO.File.OpenRead(localfile)))
                {
                    ZipEntry theEntry;

                    // GetNextEntry moves the stream to the next entry's data and returns null
                    // after the last one.
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        string strdir = ""; //目录
                        string strentry = "";
                        string strname = "";
                        strentry = theEntry.Name;
                        if (strentry != "")
                        {
                            // GetDirectoryName returns "" for a root-level entry, so "a.txt" gives
                            // strdir "\" and the path "d:\abc\\a.txt", which Windows still
                            // accepts.
                            strdir = System.IO.Path.GetDirectoryName(strentry) + "\\";
                        }

                        strname = System.IO.Path.GetFileName(strentry);

                        // An entry whose resolved path leaves the target is skipped, and nothing
                        // is created or written for it.
                        if (!IsInsideDirectory(strDirectory, strDirectory + strdir + strname))
                        {
                            continue;
                        }

                        //创建目录
                        System.IO.Directory.CreateDirectory(strDirectory + strdir);
                        // A folder entry such as "sub/" has an empty file name, so only its folder
                        // is created.
                        if (strname != "")
                        {
                            //存在同目录同名文件则直接覆盖
                            if (System.IO.File.Exists(strDirectory + strdir + strname) || !System.IO.File.Exists(strDirectory + strdir + strname))
                            {
                                //创建文件
                                using (System.IO.FileStream sw = System.IO.File.Create(strDirectory + strdir + strname))
                                {
                                    int size = 2048;
                                    byte[] data = new byte[2048];
                                    while (true)
                                    {
                                        // Read returns only the current entry's decompressed bytes
                                        // and gives 0 at that entry's end, so each file gets just
                                        // its own data.
                                        size = s.Read(data, 0, data.Length);
                                        if (size > 0)
                                        {
                                            sw.Write(data, 0, size);
                                        }
                                        else break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the extraction; it is logged and passed on, so the caller does not
                // install a partly extracted update.
                LogHelper.ErrorLog("Unzip失败：", ex);
                throw;
            }

        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // GetFullPath resolves ".." segments. For base "d:\abc\", the entry "..\x.txt" becomes
            // "d:\x.txt\" and fails the prefix test.
            string fullBase = Path.GetFullPath(baseDir).Replace('/', '\\');
            if (!fullBase.EndsWith("\\"))
                fullBase += "\\";
            string fullPath = Path.GetFullPath(path).Replace('/', '\\');
            // Both sides end in a backslash so that "d:\abc2\" does not match "d:\abc\", while the
            // base itself still matches. The comparison ignores case, as Windows paths do.
            if (!fullPath.EndsWith("\\"))
                fullPath += "\\";
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 安装更新
        /// </summary>
        /// <param name="localpath">本地路径</param>
        /// <param name="zipedFolder">解压后路径</param>
        public void Setup(string localpath, string zipedFolder)
        {
            try
            {
                // Only subfolders are taken, and each one's contents go straight into localpath,
                // dropping its own name. Files lying directly in zipedFolder are not copied.
                string[] dire = Directory.GetDirectories(zipedFolder);

                //枚举解压目录下的文件夹
                foreach (string d in dire)
                {
                    CopyDirectory(d, localpath);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("Setup失败：", ex);
                throw;
            }
        }

        /// <summary>
        /// 迭代复制文件夹及文件夹路径
        /// </summary>
        /// <param name="srcdir"></param>
        /// <param name="desdir"></param>
        private static void CopyDirectory(string srcdir, string desdir)
        {
            try
            {
                // Each running galriRio process is ended and awaited so its files can be
                // overwritten. This runs again on every recursive call.
                System.Diagnostics.Process[] join_process = System.Diagnostics.Process.GetProcesses();
                for (int i = 0; i < join_process.Length; i++)
                {
                    if (join_process[i].ProcessName == "galriRio")
                    {
                        join_process[i].Kill();
                        join_process[i].WaitForExit();
                    }
                }


                DirectoryInfo direInfo = new DirectoryInfo(srcdir);//复制文件信息进来

                foreach (FileSystemInfo fileinfo in direInfo.GetFileSystemInfos())
                {
                    if (fileinfo is DirectoryInfo)
                    {
                        if (!Directory.Exists(desdir + "\\" + fileinfo.Name))
                        {
                            Directory.CreateDirectory(desdir + "\\" + fileinfo.Name);
                        }
                        // Recursing into the matching destination subfolder keeps the source
                        // tree's shape.
                        CopyDirectory(fileinfo.FullName, desdir + "\\" + fileinfo.Name);
                    }
                    else
                    {
                        // Passing true overwrites an existing file of the same name.
                        File.Copy(fileinfo.FullName, desdir + "\\" + fileinfo.Name, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the copy; it is logged and passed on, so the update is not
                // reported as installed.
                LogHelper.ErrorLog("CopyDirectory失败：", ex);
                throw;
            }

        }

    }
}
