/*
 * Wraps the native invoice scanner library scanreco.dll so that a caller passing loosely typed
 * dynamic inputs gets back Result objects. The constructor points the DLL search path at the
 * application's ocrdlls folder, and the static extern methods then bind to scanreco.dll on first
 * call. The Task methods read named members from the dynamic input, call one native function, and
 * wrap its return value. The scan-page tasks keep calling FpScanNewPage until it returns a nonzero
 * status and collect a base64 JPEG for each page. Two further helpers work without the DLL: one
 * lists the scanner drivers whose TWAIN config files are installed, and one edits a key in
 * Simple.cfg.
 */
using ResultModel;
using SharpConfig;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace galriRio
{
    public class CallOcr
    {

        /// <summary>
        /// Buffer that FpScanNewPage fills by reference. Each string field is an inline fixed-size
        /// character array, so a value longer than its SizeConst is cut off. The scan tasks read
        /// only szFpImage, the path of the scanned image.
        /// </summary>
        public struct INVOICERECODATA
        {
            //发票代码+发票号码、扫描图片包含:FV+FP+原图
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 258)]
            public String szFpImage;
            //发票代码
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String szFpCode;
            //发票号码
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String szFpSeriaoNo;
            //发票代码
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String szFpCode1;
            //发票号码
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String szFpSeriaoNo1;
            //发票版本
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String szFpEnVersion;
            //发票开票日期
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String szFpDate;
            //发票税率，也表示发票Check
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String szFpTaxRate;
            //发票购货单位纳税人登记号
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public String szFpBuyerTaxNo;
            //发票销货单位纳税人登记号
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public String szFpSellerTaxNo;
            //发票总额
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public String szFpTotal;
            //发票不含税金额
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public String szFpSum;
            //发票税额
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public String szFpTax;
            //数据密码
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public String szFpCryptograph;
            //机器编号
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public String szFpMachineNo;
        }

        /// <summary>
        /// The goods details are held inline, at most 8 rows; szGoodsRows is text, not a number,
        /// and the native side sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct INVOICEEXTDATA
        {
            //发票购货单位名称
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szFpBuyerName;
            //发票销货单位名称
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szFpSellerName;
            //发票商品行数，表示发票明细行数
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public String szGoodsRows;
            //详细见GOODSDATA
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public GOODSDATA[] szGoodsData;
        }

        /// <summary>
        /// Unlike the name and unit fields, the quantity is exposed as 24 raw bytes, not as a
        /// string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GOODSDATA
        {
            //发票明细项目名称
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szGoodsName;
            //发票明细项目单位
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String szGoodsUnit;
            //发票明细项目数量
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] szGoodsNum;
        }

        /// <summary>
        /// Takes the same nCompanyCode and nScannerCode integers that GetScannerDriversTask copies
        /// into each ScannerModel.
        /// </summary>
        [DllImport("scanreco.dll")]
        public static extern int FpGetVersion(int nCompanyCode, int nScannerCode);

        [DllImport("scanreco.dll")]
        public static extern int FpScannerInitialize();

        /// <summary>
        /// The scan tasks treat a return of 0 as one page scanned and any other value as the end of
        /// scanning.
        /// </summary>
        [DllImport("scanreco.dll")]
        public static extern int FpScanNewPage(ref INVOICERECODATA lpFpBuffer, ref INVOICEEXTDATA lpFpExtBuffer, ref int isBarCode, int multistream);

        [DllImport("scanreco.dll")]
        public static extern int FpScannerTerminate(int wAction);

        [DllImport("scanreco.dll")]
        public static extern int FpScanImage(string lpszImageFileName);

        /// <summary>
        /// Adds a folder to the search path the process uses to find DLLs, which is how
        /// scanreco.dll is found in ocrdlls.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);//导入dll
        public CallOcr()
        {
            // This must run before the first call into scanreco.dll, because the DLL is resolved
            // on first use. The "ocrdlls" folder is the one in the application folder, whatever
            // the process's current directory.
            SetDllDirectory(AppDomain.CurrentDomain.BaseDirectory + "ocrdlls");
        }
        /// <summary>
        /// input must expose nCompanyCode and nScannerCode; if either member is missing, the
        /// dynamic binder throws at runtime. The Result code is always 0, and the native return
        /// value goes in the data field as text.
        /// </summary>
        public Result<string> FpGetVersionTask(dynamic input)
        {
            try
            {
                int result = FpGetVersion(input.nCompanyCode, input.nScannerCode);
                return new Result<string>(0, result.ToString(), "成功");
            }
            catch (COMException ex)
            {
                // Both catch blocks simply rethrow, so the caller gets every failure as an
                // exception and never as a Result code.
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// input is not read, so any value, including null, will do.
        /// </summary>
        public Result<string> FpScannerInitializeTask(dynamic input)
        {
            try
            {
                int result = CallOcr.FpScannerInitialize();
                return new Result<string>(0, result.ToString(), "成功");
            }
            catch (COMException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Scans pages until the native call returns nonzero and collects one base64 JPEG for each
        /// page whose companion file exists.
        /// </summary>
        public Result<List<string>> FpScanNewPageTask(dynamic input)
        {
            try
            {
                List<string> list = new List<string>();
                int FpStatus = 0;
                do
                {
                    // New buffers are made on each pass so that a page never shows fields left
                    // over from the one before.
                    INVOICERECODATA lpFpBuffer = new INVOICERECODATA();
                    INVOICEEXTDATA lpFpExtBuffer = new INVOICEEXTDATA();
                    // The flag is copied from input on every pass because the native call may
                    // overwrite it through ref.
                    int isBarCode = input.isBarCode;
                    FpStatus = FpScanNewPage(ref lpFpBuffer, ref lpFpExtBuffer, ref isBarCode, input.multistream);
                    if (FpStatus == 0)
                    {
                        // Replaces the extension with CF.jpg: for example, D:\scan\ScanTemp.tif
                        // becomes D:\scan\ScanTempCF.jpg. A path with no dot gives LastIndexOf -1,
                        // and Substring then throws.
                        string path = lpFpBuffer.szFpImage.Substring(0, lpFpBuffer.szFpImage.LastIndexOf(".")) + "CF.jpg";
                        if (System.IO.File.Exists(path) == true)
                        {
                            string base64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
                            list.Add(base64);
                        }
                    }
                } while (FpStatus == 0);
                // The Result code is the nonzero status that ended the loop. The list may be empty
                // if no CF.jpg file was found.
                return new Result<List<string>>(FpStatus, list, "");
            }
            catch (COMException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same loop as FpScanNewPageTask, but each page comes from a multi-page TIFF whose frames
        /// are stacked into one tall JPEG.
        /// </summary>
        public Result<List<string>> FpScanNewPageTask2(dynamic input)
        {
            try
            {
                List<string> list = new List<string>();
                int FpStatus = 0;
                do
                {
                    INVOICERECODATA lpFpBuffer = new INVOICERECODATA();
                    INVOICEEXTDATA lpFpExtBuffer = new INVOICEEXTDATA();
                    int isBarCode = input.isBarCode;
                    FpStatus = CallOcr.FpScanNewPage(ref lpFpBuffer, ref lpFpExtBuffer, ref isBarCode, input.multistream);
                    if (FpStatus == 0)
                    {
                        // Both names are built from the folder of ScanTemp.tif: for example,
                        // D:\scan\ScanTemp.tif gives D:\scan\temp1.tif and D:\scan\temp1.jpg. If
                        // ScanTemp.tif is not in the path, Substring gets -1 and throws.
                        string filepath = lpFpBuffer.szFpImage.Substring(0, lpFpBuffer.szFpImage.LastIndexOf("ScanTemp.tif")) + "temp1.tif";
                        string path = lpFpBuffer.szFpImage.Substring(0, lpFpBuffer.szFpImage.LastIndexOf("ScanTemp.tif")) + "temp1.jpg";
                        if (System.IO.File.Exists(filepath) == true)
                        {
                            System.Drawing.Image image = System.Drawing.Image.FromFile(filepath);
                            // Gets the number of pages in the TIFF, each of which is exported
                            // separately below.
                            int total = image.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
                
                            for(int i = 0; i < total; i++)
                            {
                                image.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, i);
                                // Writes each frame to files such as temp1.jpg.part0.jpg and
                                // temp1.jpg.part1.jpg.
                                image.Save(path+".part"+i.ToString()+".jpg");
                            }

                            // The canvas takes its width from the active frame and assumes every
                            // page has that frame's height: for example, 3 pages of 1000 px make a
                            // canvas 3000 px tall.
                            int width = image.Width;
                            int height = image.Height * total;
                            System.Drawing.Bitmap ImageNew = new System.Drawing.Bitmap(width, height);
                            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(ImageNew);
                            for (int i = 0; i < total; i++)
                            {
                                string filepart = path + ".part" + i.ToString() + ".jpg";
                                System.Drawing.Image iTemp= System.Drawing.Image.FromFile(filepart);
                                // Page i is placed at y = its height × i, so page 2 of a 1000 px
                                // page lands at y = 2000.
                                g.DrawImage(iTemp, 0, iTemp.Height * i, iTemp.Width, iTemp.Height);
                                // Disposing first releases the lock that Image.FromFile holds, so
                                // the part file can then be deleted.
                                iTemp.Dispose();
                                System.IO.File.Delete(filepart);
                            }
                            // temp1.jpg is overwritten on every pass; its contents are read into
                            // the list right after, so each page still keeps its own image.
                            ImageNew.Save(path);
                            g.Dispose();
                            ImageNew.Dispose();
                            image.Dispose();
                            string base64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
                            list.Add(base64);
                        }
                    }
                } while (FpStatus == 0);
                return new Result<List<string>>(FpStatus, list, "");
            }
            catch (COMException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Result<string> FpScannerTerminateTask(dynamic input)
        {
            try
            {
                
                // wAction is passed through unchanged; the Result code is 0 whatever the native
                // call returns.
                int result = FpScannerTerminate(input.wAction);
                return new Result<string>(0, result.ToString(), "成功");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public Result<string> FpScanImageTask(dynamic input)
        {
            try
            {
                
                // The native return value is passed back as text, with code 0.
                int result = FpScanImage(input.lpszImageFileName);
                return new Result<string>(0, result.ToString(), "成功");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns each driver in input.ScannerDriver that has at least one of its
        /// semicolon-separated config files in a twain_32 folder.
        /// </summary>
        public Result<List<ScannerModel>> GetScannerDriversTask(dynamic input)
        {

            try
            {
                List<ScannerModel> scannerList = new List<ScannerModel>();
                foreach(dynamic driver in input.ScannerDriver)
                {
                    string windir = Environment.GetEnvironmentVariable("windir");//C:\\Windows
                    string systemroot = Environment.GetEnvironmentVariable("SYSTEMROOT");//C:\\Windows
                    string fconfigfiles = driver.fconfigfile;
                    string[] splitStr = { ";" };

                    // StringSplitOptions.None keeps empty entries: a trailing ";" yields "", which
                    // tests the twain_32 folder itself, and File.Exists returns false for a
                    // folder.
                    string[] fconfigfileList = fconfigfiles.Split(splitStr, StringSplitOptions.None);
                    bool havefconfigfile = false;
                    foreach (string s in fconfigfileList)
                    {
                        // Looks in C:\Windows and in the folders named by windir and SYSTEMROOT,
                        // so a Windows install on another drive is still found.
                        if (System.IO.File.Exists("C:\\Windows\\twain_32\\" + s) || System.IO.File.Exists(windir + "\\twain_32\\" + s) || System.IO.File.Exists(systemroot + "\\twain_32\\" + s))
                        {
                            
                            // The whole fconfigfile list is copied, not just the name that
                            // matched.
                            ScannerModel scanner = new ScannerModel { nCompanyCode = driver.nCompanyCode, nScannerCode = driver.nScannerCode, fid = driver.fid, fname = driver.fname, fmode=driver.fmode, fconfigfile=driver.fconfigfile, fscanmode=driver.fscanmode };
                            scannerList.Add(scanner);
                            // Stops after the first match so each driver is added at most once:
                            // for "a.ds;b.ds" with both installed, the driver appears once.
                            break;
                        }
                    }
                    
                }
                return new Result<List<ScannerModel>>(0, scannerList, "成功");
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sets key cfgKey in every section named cfgNode of Simple.cfg in the application folder,
        /// with all spaces removed from the value: for example, "1 2 3" becomes "123".
        /// </summary>
        public  Result<string> ModifySimpleCfgTask(dynamic input)
        {
            try
            {
                
                string path = AppDomain.CurrentDomain.BaseDirectory + "Simple.cfg";
                var config = Configuration.LoadFromFile(path, System.Text.Encoding.UTF8);
                // A null cfgValue makes the Replace call below throw.
                string cfgValue = input.cfgValue;
                foreach (var cfgNode in config)
                {
                    if (cfgNode.Name == input.cfgNode) {
                        cfgNode[input.cfgKey].StringValue = cfgValue.Replace(" ", "");
                    }
                }
                // The file is saved even when no section matched, and it is written back in UTF-8,
                // as it was read.
                config.SaveToFile(path, System.Text.Encoding.UTF8);
                return new Result<string>(0, "", "成功");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
