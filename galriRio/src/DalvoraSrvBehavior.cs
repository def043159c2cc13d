/*
 * Runs the server side of one WebSocket connection. Each text message is parsed as JSON carrying a
 * url routing key and a uuid, dispatched through a switch to a helper object for that route, and
 * answered with a serialized Result stamped with the same uuid and url so the client can pair
 * replies with requests. Most routes reply on the receiving thread before OnMessage returns. The
 * scan routes hand work to a BackgroundWorker or a TWAIN session and reply later, sometimes in
 * several frames. A static semaphore shared by all instances lets only one second-path scan run at
 * a time; it is taken in OnMessage and released by the worker, by SendError or by the
 * SourceDisabled handler.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using NTwain;
using NTwain.Data;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json.Linq;
using ResultModel;
using System.Runtime.InteropServices;
using System.ComponentModel;
using galriRio.Helpers;
using dalvoraHelperCommon;

namespace galriRio
{
    /// <summary>
    /// Instance fields such as Scanuuid, Scanurl and the proxy counters belong to this behavior
    /// object, while _semaphore is static and is shared by every instance of the class in the
    /// process.
    /// </summary>
    class DalvoraSrvBehavior : WebSocketBehavior
    {
        /// <summary>
        /// Used only by /forceUpdate to record that an update prompt was issued.
        /// </summary>
        UserActionHelper userActionHelper = new UserActionHelper();
        /// <summary>
        /// Queried by /forceUpdate for the target download url and version.
        /// </summary>
        UpdateHelper updateHelper = new UpdateHelper();
        /// <summary>
        /// Every incoming message, every reply sent through SendMes and every socket error is
        /// passed to this helper with a level string, so its work runs on the same thread as the
        /// request or reply.
        /// </summary>
        UploadLogHelper uploadLogHelper = new UploadLogHelper();
        /// <summary>
        /// The TWAIN transfer handler writes each scanned page to this file and reads it back to
        /// build the base64 reply. /FpScanNewPageTask2 deletes any earlier copy before it starts a
        /// scan.
        /// </summary>
        public string jpgfilename = Path.GetFullPath("C:\\FpImage\\NewScan.jpg"); // full path: under Mono a relative path with backslashes is never found by File.Exists
        /// <summary>
        /// Holds the uuid of the pending TWAIN scan request, because the TWAIN event handlers get
        /// no request context and must address their replies from here. A new scan request on this
        /// instance overwrites it.
        /// </summary>
        public string Scanuuid = string.Empty;
        /// <summary>
        /// Holds the route of the pending TWAIN scan, filled and read together with Scanuuid.
        /// </summary>
        public string Scanurl = string.Empty;
        /// <summary>
        /// 并发锁
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// 是否全局强制重连代理
        /// </summary>
        private int CheckStartProxyCount = 0;
        /// <summary>
        /// 强制重连代理结果
        /// </summary>
        private int CheckStartProxyResult = 0;
        #region 后台通知前台(发送消息)
        /// <summary>
        /// Win32 SendMessage does not return until the target window has handled the message. Here
        /// it is used with the handle from FindWindow to signal the helper's own window before and
        /// after a scan.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(int hwnd, int wMsg, int wParam, int lParam);
        #endregion
        #region 判断窗体是否打开(查找窗口)
        /// <summary>
        /// A null class name matches windows of any class, so the lookup is by window title alone.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);
        #endregion

        /// <summary>
        /// 处理浏览器发来的消息
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMessage(MessageEventArgs e)
        {
            // The raw text is kept because each route deserializes it a second time into its own
            // parameter class. BaseParas is used only for routing.
            string msg = e.Data.ToString();
            BaseParas paras = null;
            try
            {
                // Only url and uuid of BaseParas are read, so extra fields in the message are
                // ignored at this stage.
                paras = JsonConvert.DeserializeObject<BaseParas>(msg);
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged and dropped with no reply, because without a parsed
                // uuid there is nothing to pair an answer with; the client has to time out.
                LogHelper.ErrorLog("objParas解析错误：", ex);
                return;
            }
            // Newtonsoft returns null instead of throwing for input such as the literal null, so
            // this case is handled apart from the parse exception.
            if (paras == null)
            {
                LogHelper.WriteLog("WebSocket OnMessage 接收到无法解析的消息结构：" + msg);
                return;
            }
            try
            {
                // The whole request payload is logged before dispatch, including any data it
                // carries.
                uploadLogHelper.UploadLog("WebSocket收到消息，url：" + paras.url + "，paras：" + msg, "Info");
                // The route match is exact and case-sensitive. Any url not listed falls to
                // default, which replies with code -2.
                switch (paras.url)
                {
                    case "/health":
                        {
                            // The health reply is a bare string, not a JSON Result, and it goes
                            // through this.Send directly, so it is neither logged nor tagged with
                            // uuid.
                            this.Send("zxtok");
                            break;
                        }
                    case "/Version":
                        {
                            string ver = SystemInfo.Instance.jxHelperVersion;
                            // Code -1 signals that no version string is known; otherwise the code
                            // is 0 and the data field holds the version.
                            ResultModel.Result<string> result = new ResultModel.Result<string>(string.IsNullOrEmpty(ver) ? -1 : 0, ver, "");
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/forceUpdate":
                        {
                            // The acknowledgement goes out before the update lookup, so the client
                            // is not kept waiting on the network. This reply carries no uuid or
                            // url.
                            ResultModel.Result<string> result = new ResultModel.Result<string>(0, "成功", "");
                            SendMes(JsonConvert.SerializeObject(result), "Info");

                            var updateInfo = updateHelper.updateReturnData();
                            // An empty download url means no update is offered; the route then
                            // ends silently, since the client already has its reply.
                            if (!string.IsNullOrEmpty(updateInfo.data.url))
                            {
                                string url = updateInfo.data.url.ToString();
                                string targetVersion = updateInfo.data.targetVersion.ToString();
                                userActionHelper.UpdateUserActionNew("中兴通简税助手", "升级简税助手", SystemInfo.Instance.jxHelperVersion, "提示升级", "");
                                // One specific target version runs the separate updater executable
                                // with the download url as its sole argument. Every other version
                                // opens the in-app update form instead.
                                if (targetVersion == "1.0.3.0")
                                {
                                    try
                                    {
                                        LogHelper.WriteLog("需要管理员权限的升级");
                                        System.Diagnostics.Process proc = new System.Diagnostics.Process();
                                        // The updater is looked up in the application base
                                        // directory, which already ends with a separator, so plain
                                        // concatenation forms a valid path.
                                        proc.StartInfo.FileName = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "DalvoRaHelperUpdate.exe";
                                        proc.StartInfo.Arguments = url;
                                        // The runAs verb asks Windows for elevation through the
                                        // shell. If the user declines, Start throws and the catch
                                        // below logs it.
                                        proc.StartInfo.Verb = "runAs";
                                        proc.Start();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed launch is only logged; the client has already
                                        // been told the request succeeded.
                                        LogHelper.ErrorLog("forceUpdate失败：", ex);
                                    }
                                }
                                else
                                {
                                    UpdateForm.Show("isStart");
                                }
                            }
                            break;
                        }

                    #region CA

                    // The CA, device, OCR, database, store, driver and system routes share one
                    // pattern: deserialize msg into the route's parameter class, call the helper,
                    // copy uuid and url onto its Result, and send it. A missing data object raises
                    // an exception that the outer catch turns into a code -1 reply.
                    case "/jxCa/ReadCATask":
                        {
                            CallCA callCA = new CallCA();
                            CaParas _paras = JsonConvert.DeserializeObject<CaParas>(msg);
                            ResultModel.Result<string> result = callCA.ReadCATask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxCa/GetCASignDataTask":
                        {
                            CallCA callCA = new CallCA();
                            CaParas _paras = JsonConvert.DeserializeObject<CaParas>(msg);
                            ResultModel.Result<string> result = callCA.GetCASignDataTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }


                    #endregion  CA

                    #region DeviceType

                    // A fresh helper object is built for each request, so these helpers hold no
                    // state across messages.
                    case "/deviceType/GetPcDeviceIDTask":
                        {
                            CallDT callDT = new CallDT();
                            DtParas _paras = JsonConvert.DeserializeObject<DtParas>(msg);
                            ResultModel.Result<string> result = callDT.GetPcDeviceIDTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/deviceType/GetSKSBTypeTask":
                        {
                            CallDT callDT = new CallDT();
                            DtParas _paras = JsonConvert.DeserializeObject<DtParas>(msg);
                            ResultModel.Result<string> result = callDT.GetSKSBTypeTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/deviceType/GetSKSBSNTask":
                        {
                            CallDT callDT = new CallDT();
                            DtParas _paras = JsonConvert.DeserializeObject<DtParas>(msg);
                            ResultModel.Result<string> result = callDT.GetSKSBSNTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/deviceType/GetSKSBDriverTask":
                        {
                            CallDT callDT = new CallDT();
                            DtParas _paras = JsonConvert.DeserializeObject<DtParas>(msg);
                            // This route's Result carries a DriverModel, which is serialized as a
                            // nested JSON object instead of a string.
                            ResultModel.Result<DriverModel> result = callDT.GetSKSBDriverTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/deviceType/GetSKSBCountTask":
                        {
                            CallDT callDT = new CallDT();
                            DtParas _paras = JsonConvert.DeserializeObject<DtParas>(msg);
                            ResultModel.Result<string> result = callDT.GetSKSBCountTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/deviceType/GetHIDDevicesTask":
                        {
                            CallDT callDT = new CallDT();
                            DtParas _paras = JsonConvert.DeserializeObject<DtParas>(msg);
                            ResultModel.Result<string> result = callDT.GetHIDDevicesTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/deviceType/GetTaxDiskTypeTask":
                        {
                            CallDT callDT = new CallDT();
                            DtParas _paras = JsonConvert.DeserializeObject<DtParas>(msg);
                            ResultModel.Result<string> result = callDT.GetTaxDiskTypeTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion

                    #region Ocr

                    // The OCR routes below, apart from the two scan routes, run the OCR helper
                    // synchronously and reply before OnMessage returns.
                    case "/jxOcr/FpGetVersionTask":
                        {
                            CallOcr callOcr = new CallOcr();
                            OcrParas _paras = JsonConvert.DeserializeObject<OcrParas>(msg);
                            ResultModel.Result<string> result = callOcr.FpGetVersionTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxOcr/FpScannerInitializeTask":
                        {
                            CallOcr callOcr = new CallOcr();
                            OcrParas _paras = JsonConvert.DeserializeObject<OcrParas>(msg);
                            ResultModel.Result<string> result = callOcr.FpScannerInitializeTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    // This first scan path takes no lock, so overlapping requests can run at the
                    // same time. The worker runs doFpScanNewPage, and bw_RunWorkerCompleted sends
                    // the reply, so OnMessage returns as soon as the worker has been started.
                    case "/jxOcr/FpScanNewPageTask":
                        {
                            // The helper window gets one message code before the scan and a second
                            // code once results are ready. Both are sent by title lookup on every
                            // scan.
                            SendMessage(FindWindow(null, "dalvoraHelper"), 0x4C21, 0, 0);
                            using (BackgroundWorker bw = new BackgroundWorker())
                            {
                                //注册BackgroundWorker事件                 
                                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                                bw.DoWork += new DoWorkEventHandler(doFpScanNewPage);
                                //执行异步（多线程）操作
                                bw.RunWorkerAsync(msg);
                            }
                            break;
                        }
                    // This second scan path is serialized by _semaphore. Every branch below must
                    // lead to exactly one release: through the worker's finally block, the TWAIN
                    // SourceDisabled handler, SendError, or the rethrow catch.
                    case "/jxOcr/FpScanNewPageTask2":
                        {
                            /*并发锁：判断并发，防止并发执行方法*/
                            if (!_semaphore.Wait(0))
                            {
                                // Wait(0) returns false at once when a scan already holds the
                                // single slot, so a concurrent request gets an immediate code -1
                                // busy reply instead of queueing.
                                ResultModel.Result<string> result = new ResultModel.Result<string>(-1, string.Empty, "正在处理扫描中");
                                result.uuid = paras.uuid;
                                result.url = paras.url;
                                SendMes(JsonConvert.SerializeObject(result), "Info");
                                break;
                            }
                            SendMessage(FindWindow(null, "dalvoraHelper"), 0x4C21, 0, 0);
                            // A NewScan.txt file in the application folder selects the direct
                            // TWAIN path. Without it, the scan goes through the OCR helper on a
                            // BackgroundWorker.
                            if (File.Exists(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "NewScan.txt"))
                            {
                                try
                                {
                                    //如果图片文件存的话删除
                                    if (File.Exists(jpgfilename))
                                    {
                                        // Removing the previous image means the file on disk can
                                        // only hold a page from this scan.
                                        File.Delete(jpgfilename);
                                    }
                                }
                                catch (Exception)
                                {
                                    // If the delete throws, the slot is freed before rethrowing so
                                    // later scans are not locked out. The outer catch then sends
                                    // the code -1 reply.
                                    _semaphore.Release();//并发锁释放
                                    throw;
                                }
                                // uuid and url are copied into instance fields because the TWAIN
                                // callbacks that reply later cannot see msg.
                                var args = JsonConvert.DeserializeObject<OcrParas>(msg);
                                Scanuuid = args.uuid;
                                Scanurl = args.url;
                                // Delegate BeginInvoke runs GetScanData on a thread-pool thread
                                // and returns at once. All replies for this scan come from
                                // SendError, the page transfer handler or the SourceDisabled
                                // handler, not from this method.
                                new Action(() =>
                                {
                                    GetScanData();
                                }).BeginInvoke(new AsyncCallback(GetScanDataCallBack), null);
                                // The second window message is sent right after the scan is
                                // started, not after the pages arrive.
                                SendMessage(FindWindow(null, "dalvoraHelper"), 0x4C22, 0, 0);    //等待后台返回数据
                            }
                            else
                            {
                                // In this branch doFpScanNewPage2 runs on the worker, and its
                                // finally block releases the semaphore whatever the OCR call does.
                                using (BackgroundWorker bw = new BackgroundWorker())
                                {
                                    //注册BackgroundWorker事件                 
                                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                                    bw.DoWork += new DoWorkEventHandler(doFpScanNewPage2);
                                    //执行异步（多线程）操作
                                    bw.RunWorkerAsync(msg);
                                }
                            }
                            break;
                        }
                    case "/jxOcr/FpScannerTerminateTask":
                        {
                            CallOcr callOcr = new CallOcr();
                            OcrParas _paras = JsonConvert.DeserializeObject<OcrParas>(msg);
                            ResultModel.Result<string> result = callOcr.FpScannerTerminateTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxOcr/FpScanImageTask":
                        {
                            CallOcr callOcr = new CallOcr();
                            OcrParas _paras = JsonConvert.DeserializeObject<OcrParas>(msg);
                            ResultModel.Result<string> result = callOcr.FpScanImageTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxOcr/GetScannerDriversTask":
                        {
                            CallOcr callOcr = new CallOcr();
                            OcrParas _paras = JsonConvert.DeserializeObject<OcrParas>(msg);
                            // The result here is a list of ScannerModel objects, serialized as a
                            // JSON array in the data field.
                            ResultModel.Result<List<ScannerModel>> result = callOcr.GetScannerDriversTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxOcr/ModifySimpleCfgTask":
                        {
                            CallOcr callOcr = new CallOcr();
                            OcrParas _paras = JsonConvert.DeserializeObject<OcrParas>(msg);
                            ResultModel.Result<string> result = callOcr.ModifySimpleCfgTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion Ocr

                    #region Equipment Jsuitils Db

                    // The query is handed to a helper from the dalvoraClass namespace with the
                    // parsed data; the reply follows the common pattern.
                    case "/dbquery":
                        {
                            DbParas _paras = JsonConvert.DeserializeObject<DbParas>(msg);
                            dalvoraClass.CallEqjsDb callDb = new dalvoraClass.CallEqjsDb();
                            ResultModel.Result<string> result = callDb.queryDb(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion Equipment Jsuitils Db

                    #region Connect Jssuits

                    // No route-specific parameters are parsed; the helper is called with no
                    // arguments.
                    case "/sendMsg/getEnvParams":
                        {
                            CallSys callSys = new CallSys();
                            ResultModel.Result<string> result = callSys.GetEnvParams();
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion Connect Jssuits

                    #region electronHttp

                    // The four HTTP proxy routes send through this.Send directly instead of
                    // SendMes, so their replies are not uploaded to the log, although their
                    // requests are, at the start of OnMessage.
                    case "/electronHttp/get":
                        {
                            CallHttp callHttp = new CallHttp();
                            ElectronHttpParas _paras = JsonConvert.DeserializeObject<ElectronHttpParas>(msg);
                            ResultModel.Result<ReturnModel> result = callHttp.GetHttp(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            this.Send(JsonConvert.SerializeObject(result));
                            break;
                        }
                    case "/electronHttp/post":
                        {
                            CallHttp callHttp = new CallHttp();
                            ElectronHttpParas _paras = JsonConvert.DeserializeObject<ElectronHttpParas>(msg);
                            ResultModel.Result<ReturnModel> result = callHttp.PostHttp(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            this.Send(JsonConvert.SerializeObject(result));
                            break;
                        }
                    case "/electronHttp/delete":
                        {
                            CallHttp callHttp = new CallHttp();
                            ElectronHttpParas _paras = JsonConvert.DeserializeObject<ElectronHttpParas>(msg);
                            ResultModel.Result<ReturnModel> result = callHttp.DeleteHttp(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            this.Send(JsonConvert.SerializeObject(result));
                            break;
                        }
                    case "/electronHttp/put":
                        {
                            CallHttp callHttp = new CallHttp();
                            ElectronHttpParas _paras = JsonConvert.DeserializeObject<ElectronHttpParas>(msg);
                            ResultModel.Result<ReturnModel> result = callHttp.PutHttp(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            this.Send(JsonConvert.SerializeObject(result));
                            break;
                        }

                    #endregion electronHttp

                    #region Driver

                    // The download runs synchronously inside the request, so the client gets no
                    // reply until the helper returns.
                    case "/jxDriver/download":
                        {
                            CallDriver callDriver = new CallDriver();
                            DriverParas _paras = JsonConvert.DeserializeObject<DriverParas>(msg);
                            ResultModel.Result<string> result = callDriver.DownloadDriverTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDriver/install":
                        {
                            CallDriver callDriver = new CallDriver();
                            DriverParas _paras = JsonConvert.DeserializeObject<DriverParas>(msg);
                            ResultModel.Result<bool> result = callDriver.InstallDriverTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    // The reply code depends on files on disk and on DownloadHelper state, so the
                    // client can poll this route. The target file exists: code 2. A .downloading
                    // marker beside it while isDownloading is set: code 1. A marker without the
                    // flag: code -1, interrupted. Neither file and a nonzero DownloadStatus: code
                    // -1 once. Otherwise: code 0 and a background download starts.
                    case "/jxDriver/exedownload":
                        {
                            CallDriver callDriver = new CallDriver();
                            DriverParas _paras = JsonConvert.DeserializeObject<DriverParas>(msg);
                            string uuid = paras.uuid;
                            string url = paras.url;
                            // This initial value is replaced in every branch below before anything
                            // is sent.
                            ResultModel.Result<string> DownloadDriverTaskResult = new ResultModel.Result<string>(0, "", "");
                            if (File.Exists(_paras.data.path))
                            {
                                DownloadDriverTaskResult = new ResultModel.Result<string>(2, _paras.data.path, "下载成功，文件已存在");
                                DownloadDriverTaskResult.uuid = uuid;
                                DownloadDriverTaskResult.url = url;
                                SendMes(JsonConvert.SerializeObject(DownloadDriverTaskResult), "Info");
                            }
                            else
                            {
                                // The marker is checked by appending .downloading to the target
                                // path, so path a.exe looks for a.exe.downloading.
                                if (File.Exists(_paras.data.path + ".downloading"))
                                {
                                    if (DownloadHelper.isDownloading)
                                    {
                                        DownloadDriverTaskResult = new ResultModel.Result<string>(1, _paras.data.path, "正在下载中");
                                    }
                                    else
                                    {
                                        DownloadDriverTaskResult = new ResultModel.Result<string>(-1, "文件下载过程被意外中止", "下载错误");
                                    }
                                    DownloadDriverTaskResult.uuid = uuid;
                                    DownloadDriverTaskResult.url = url;
                                    SendMes(JsonConvert.SerializeObject(DownloadDriverTaskResult), "Info");
                                }
                                else
                                {
                                    if (DownloadHelper.DownloadStatus != 0)
                                    {
                                        DownloadDriverTaskResult = new ResultModel.Result<string>(-1, "前次下载出现异常", "下载错误");
                                        DownloadDriverTaskResult.uuid = uuid;
                                        DownloadDriverTaskResult.url = url;
                                        SendMes(JsonConvert.SerializeObject(DownloadDriverTaskResult), "Info");
                                        // DownloadStatus is reset after the failure is reported,
                                        // so the error is returned once and the next poll starts a
                                        // new download.
                                        DownloadHelper.DownloadStatus = 0;
                                    }
                                    else
                                    {
                                        DownloadDriverTaskResult = new ResultModel.Result<string>(0, _paras.data.path, "开始下载");
                                        DownloadDriverTaskResult.uuid = uuid;
                                        DownloadDriverTaskResult.url = url;
                                        SendMes(JsonConvert.SerializeObject(DownloadDriverTaskResult), "Info");
                                        // The reply is sent before the thread starts. The
                                        // download's own Result only replaces the captured local,
                                        // so completion reaches the client only through later
                                        // polls of this route.
                                        System.Threading.Thread t = new System.Threading.Thread(() =>
                                        {
                                            DownloadDriverTaskResult = callDriver.exeDownloadDriverTask(_paras.data);
                                        });
                                        // A thread made with new Thread is a foreground thread by
                                        // default, so the process stays alive until the download
                                        // returns.
                                        t.Start();
                                    }
                                }
                            }
                            break;
                        }
                    case "/jxDriver/Start":
                        {
                            CallDriver callDriver = new CallDriver();
                            DriverParas _paras = JsonConvert.DeserializeObject<DriverParas>(msg);
                            ResultModel.Result<bool> result = callDriver.exeStartDriverTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDriver/SelectExe":
                        {
                            CallDriver callDriver = new CallDriver();
                            DriverParas _paras = JsonConvert.DeserializeObject<DriverParas>(msg);
                            ResultModel.Result<bool> result = callDriver.SelectExeTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDriver/DeleteExe":
                        {
                            CallDriver callDriver = new CallDriver();
                            DriverParas _paras = JsonConvert.DeserializeObject<DriverParas>(msg);
                            ResultModel.Result<bool> result = callDriver.DeleteExeTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDriver/DeleteDirectory":
                        {
                            CallDriver callDriver = new CallDriver();
                            DriverParas _paras = JsonConvert.DeserializeObject<DriverParas>(msg);
                            ResultModel.Result<bool> result = callDriver.DeleteDirectoryTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion

                    #region jxDatabase

                    // The database routes each deserialize JxDbParas, except batch, which uses
                    // JxDbBatchParas for its list of operations.
                    case "/jxDatabase/get":
                        {
                            CallJxDb callDb = new CallJxDb();
                            JxDbParas _paras = JsonConvert.DeserializeObject<JxDbParas>(msg);
                            ResultModel.Result<string> result = callDb.getjxDb(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDatabase/put":
                        {
                            CallJxDb callDb = new CallJxDb();
                            JxDbParas _paras = JsonConvert.DeserializeObject<JxDbParas>(msg);
                            ResultModel.Result<string> result = callDb.putjxDb(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDatabase/del":
                        {
                            CallJxDb callDb = new CallJxDb();
                            JxDbParas _paras = JsonConvert.DeserializeObject<JxDbParas>(msg);
                            ResultModel.Result<string> result = callDb.deljxDb(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDatabase/clear":
                        {
                            CallJxDb callDb = new CallJxDb();
                            JxDbParas _paras = JsonConvert.DeserializeObject<JxDbParas>(msg);
                            ResultModel.Result<string> result = callDb.clearjxDb(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDatabase/isOpen":
                        {
                            CallJxDb callDb = new CallJxDb();
                            JxDbParas _paras = JsonConvert.DeserializeObject<JxDbParas>(msg);
                            ResultModel.Result<string> result = callDb.getjxDbisOpen(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDatabase/isClosed":
                        {
                            CallJxDb callDb = new CallJxDb();
                            JxDbParas _paras = JsonConvert.DeserializeObject<JxDbParas>(msg);
                            ResultModel.Result<string> result = callDb.getjxDbisClosed(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxDatabase/batch":
                        {
                            CallJxDb callDb = new CallJxDb();
                            JxDbBatchParas _paras = JsonConvert.DeserializeObject<JxDbBatchParas>(msg);
                            ResultModel.Result<string> result = callDb.batchjxDb(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion

                    #region jxStore

                    // The store routes read and write values through the store helper; the get and
                    // set requests carry the same parameter class.
                    case "/jxStore/get":
                        {
                            CallStore callSt = new CallStore();
                            StoreParas _paras = JsonConvert.DeserializeObject<StoreParas>(msg);
                            ResultModel.Result<string> result = callSt.getStoreTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/jxStore/set":
                        {
                            CallStore callSt = new CallStore();
                            StoreParas _paras = JsonConvert.DeserializeObject<StoreParas>(msg);
                            ResultModel.Result<string> result = callSt.setStoreTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion

                    #region Sys

                    // The file to run and its options come from the message data and go straight
                    // to the system helper.
                    case "/dalvoraSys/execFile":
                        {
                            CallSys callSys = new CallSys();
                            SysParas _paras = JsonConvert.DeserializeObject<SysParas>(msg);
                            ResultModel.Result<string> result = callSys.execFileTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/dalvoraSys/taskkill":
                        {
                            CallSys callSys = new CallSys();
                            SysParas _paras = JsonConvert.DeserializeObject<SysParas>(msg);
                            ResultModel.Result<string> result = callSys.taskkillTask(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    // This route and getEqjsPath take no parameters beyond the routing fields.
                    case "/dalvoraSys/openOldApp":
                        {
                            CallSys callSys = new CallSys();
                            ResultModel.Result<string> result = callSys.openOldAppTask();
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/dalvoraSys/getEqjsPath":
                        {
                            CallSys callSys = new CallSys();
                            ResultModel.Result<string> result = callSys.getEqjsPathTask();
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/dalvoraSys/writeToken":
                        {
                            CallSys callSys = new CallSys();
                            SysParas _paras = JsonConvert.DeserializeObject<SysParas>(msg);
                            ResultModel.Result<string> result = callSys.WriteToken(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/dalvoraSys/download":
                        {
                            CallSys callSys = new CallSys();
                            SysParas _paras = JsonConvert.DeserializeObject<SysParas>(msg);
                            ResultModel.Result<string> result = callSys.downloadTaskResult(_paras.data);
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }

                    #endregion

                    #region 代理通道
                    // The tax number is recorded in settings before the gate is checked, so it is
                    // saved even when the proxy is refused. Only a gate value of 0 starts the
                    // transport; any other value, including the 1 that signals a failed lookup,
                    // gives code -1.
                    case "/dlfw/open":
                        {
                            var _paras = JsonConvert.DeserializeObject<DlfwParas>(msg);
                            // 记录税号
                            SettingInfo.Instance.ChangeNsrsbh(_paras.data.nsrsbh);
                            ResultModel.Result<string> result;
                            if (CheckStartProxy(_paras.data.nsrsbh) == 0)
                            {
                                //调用新服务
                                TransportHelper transportHelper = new TransportHelper();
                                result = transportHelper.Start(_paras.data.nsrsbh);                                
                            }
                            else
                            {
                                result = new ResultModel.Result<string>(-1,string.Empty, "打开云代理失败，触发socketio黑名单");
                            }
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    // Restart runs the same steps as open: it records the number, checks the gate
                    // and calls Start again, without a separate stop.
                    case "/dlfw/restart":
                        {
                            var _paras = JsonConvert.DeserializeObject<DlfwParas>(msg);
                            // 记录税号
                            SettingInfo.Instance.ChangeNsrsbh(_paras.data.nsrsbh);
                            ResultModel.Result<string> result;
                            if (CheckStartProxy(_paras.data.nsrsbh) == 0)
                            {
                                //调用新服务
                                TransportHelper transportHelper = new TransportHelper();
                                result = transportHelper.Start(_paras.data.nsrsbh);
                            }
                            else
                            {
                                result = new ResultModel.Result<string>(-1, string.Empty, "打开云代理失败，触发socketio黑名单");
                            }
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    case "/dlfw/close":
                        {
                            // Close only acknowledges with code 0 and performs no action.
                            ResultModel.Result<string> result = new ResultModel.Result<string>(0, string.Empty, "关闭云代理成功，原代理通道已弃用");
                            result.uuid = paras.uuid;
                            result.url = paras.url;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                    #endregion

                    /*以下接口已弃用 start*/
                    #region 开票上传插件
                    case "/Invoice/StartOnceUpload":
                        {
                            // These retired routes end with no reply at all, unlike unknown
                            // routes, which get code -2 from default.
                            break;
                        }
                    case "/Invoice/DeleteDtByTax":
                        {
                            break;
                        }
                    case "/Invoice/GetEndDt":
                        {
                            break;
                        }
                    #endregion
                    /*以下接口已弃用 end*/
                    default:
                        {
                            // The reply to an unknown route carries uuid but not url.
                            ResultModel.Result<string> result = new ResultModel.Result<string>(-2, "", "不支持或暂未实现的API接口");
                            result.uuid = paras.uuid;
                            SendMes(JsonConvert.SerializeObject(result), "Info");
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // This catches any exception thrown while handling a route, including null
                // parameter objects, and sends code -1 with the full exception text in the data
                // field. paras cannot be null here, because that case returned earlier.
                LogHelper.ErrorLog("接口返回错误：", ex);
                Result<string> result = new Result<string>(-1, ex.ToString(), "失败");
                result.uuid = paras.uuid;
                SendMes(JsonConvert.SerializeObject(result), "Error");
                return;
            }
        }

        /// <summary>
        /// Runs when either scan worker finishes. Both workers set e.Result to a Result in their
        /// try and catch blocks, so the serialized object is what the client receives. The log
        /// level is error when the result's ToString text contains 异常.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Console.WriteLine(e.Result);
            if (e.Result.ToString().Contains("异常"))
            {
                SendMes(JsonConvert.SerializeObject(e.Result), "error");
            }
            else
            {
                SendMes(JsonConvert.SerializeObject(e.Result), "Info");
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. Exceptions from the OCR scan are logged and turned
        /// into a code -1 Result, so the completion handler still has a reply to send. The second
        /// window message is sent only on success.
        /// </summary>
        protected void doFpScanNewPage(object sender, DoWorkEventArgs e)
        {
            OcrParas _paras;
            CallOcr callOcr = new CallOcr();
            // e.Argument is the raw msg passed to RunWorkerAsync. It is parsed before the try
            // block, so the catch needs _paras to already exist for its uuid and url.
            _paras = JsonConvert.DeserializeObject<OcrParas>(e.Argument.ToString());
            try
            {
                ResultModel.Result<List<string>> result = callOcr.FpScanNewPageTask(_paras.data);
                result.uuid = _paras.uuid;
                result.url = _paras.url;
                SendMessage(FindWindow(null, "dalvoraHelper"), 0x4C22, 0, 0);    //等待后台返回数据
                e.Result = result;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("扫描仪组件异常", ex);
                ResultModel.Result<List<string>> result = new Result<List<string>>(-1, null, "助手调用扫描仪组件异常");
                result.uuid = _paras.uuid;
                result.url = _paras.url;
                e.Result = result;
            }
        }

        /// <summary>
        /// Same flow as doFpScanNewPage but calls the second OCR scan method and owns the semaphore
        /// slot taken in OnMessage.
        /// </summary>
        protected void doFpScanNewPage2(object sender, DoWorkEventArgs e)
        {
            CallOcr callOcr = new CallOcr();
            OcrParas _paras = JsonConvert.DeserializeObject<OcrParas>(e.Argument.ToString());
            try
            {
                ResultModel.Result<List<string>> result = callOcr.FpScanNewPageTask2(_paras.data);
                result.uuid = _paras.uuid;
                result.url = _paras.url;
                SendMessage(FindWindow(null, "dalvoraHelper"), 0x4C22, 0, 0);    //等待后台返回数据
                e.Result = result;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("扫描仪组件异常", ex);
                ResultModel.Result<List<string>> result = new Result<List<string>>(-1, null, "助手调用扫描仪组件异常");
                result.uuid = _paras.uuid;
                result.url = _paras.url;
                e.Result = result;
            }
            finally
            {
                // Placing the release in finally frees the slot on both the success path and the
                // exception path.
                _semaphore.Release();//并发锁释放
            }
        }

        /// <summary>
        /// Opens a TWAIN session, picks a source and enables it without its UI, then returns with
        /// the session still open. Pages arrive later through Session_DataTransferred, and
        /// Session_SourceDisabled closes everything, releases the semaphore and sends the final
        /// frame. Every failure branch calls SendError, which releases the semaphore and replies
        /// with code -1.
        /// </summary>
        private void GetScanData()
        {
            try
            {
                // The application identity is built from the executing assembly and requests the
                // image data group.
                var session = new TwainSession(TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly()));
                // Handlers are attached before the session is opened and the source enabled, so no
                // transfer event can fire unobserved.
                session.DataTransferred += Session_DataTransferred; //data thansffered done
                session.SourceDisabled += Session_SourceDisabled;   //source disabled 
                session.TransferError += Session_TransferError;     //transfer error
                session.TransferCanceled += Session_TransferCanceled;//transfer cancel
                // The data source manager is opened only if it is not already open; an already
                // open manager counts as success.
                if ((!session.IsDsmOpen ? session.Open() : ReturnCode.Success) == ReturnCode.Success)
                {
                    // Count() and the loop below enumerate the available sources only to log their
                    // product families.
                    LogHelper.WriteLog("Session Count:" + session.Count());
                    foreach (DataSource item in session)
                    {
                        LogHelper.WriteLog("item.ProductFamily:" + item.ProductFamily);
                    }
                    // The first source is the default. The loop replaces it with the first source
                    // whose ProductFamily equals a fixed name. With no sources at all, source is
                    // null, source.Open throws, and the inner catch reports the error.
                    var source = session.FirstOrDefault();
                    foreach (DataSource item in session)
                    {
                        if (item.ProductFamily == "Scan Manager")
                        {
                            source = item;
                            break;
                        }
                    }

                    try
                    {
                        if (source.Open() == ReturnCode.Success)
                        {
                            // NoUI with modal false and no parent window makes the source scan on
                            // its own. A return of Success only means scanning has started; its
                            // results come through the session events.
                            if (source.Enable(SourceEnableMode.NoUI, false, IntPtr.Zero) != ReturnCode.Success)
                            {
                                // On an enable failure, SendError frees the semaphore, then the
                                // source and session are closed, since SourceDisabled will not
                                // run.
                                SendError("扫描异常", Scanuuid, Scanurl);
                                source?.Close();
                                session?.Close();
                            }
                        }
                        else
                        {
                            // When the source cannot be opened, the session is closed before the
                            // error reply; there is no open source to close.
                            session?.Close();
                            SendError("未检测到打印机，请确认打印机是否已连接", Scanuuid, Scanurl);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ErrorLog("扫描发票时出现异常：", ex);
                        SendError("扫描发票时出现异常", Scanuuid, Scanurl);
                        source?.Close();
                        session?.Close();
                    }
                }
                else
                {
                    session?.Close();
                    SendError("扫描发票时出现异常", Scanuuid, Scanurl);
                }
            }
            catch (COMException cex)
            {
                // COM exceptions and all other exceptions get the same log entry and the same
                // error reply.
                LogHelper.ErrorLog("扫描发票时出现异常：", cex);
                SendError("扫描发票时出现异常", Scanuuid, Scanurl);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("扫描发票时出现异常：", ex);
                SendError("扫描发票时出现异常", Scanuuid, Scanurl);
            }
        }

        /// <summary>
        /// Completion callback for the BeginInvoke in OnMessage. It only writes a log line; the
        /// scan outcome is reported through the TWAIN events.
        /// </summary>
        public void GetScanDataCallBack(IAsyncResult r)
        {
            LogHelper.WriteLog("执行扫描");
        }

        // 按图片格式获取编解码器
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the first codec whose FormatID equals the format's Guid, or null when none
            // matches.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Scales an image so its horizontal resolution becomes dpi. For example, a 2480x3508 page
        /// at 300 dpi with dpi 200 gives ratio 0.6667 and a 1653x2338 bitmap. A 100 dpi source
        /// would be enlarged by the same rule. The horizontal resolution drives both axes. The
        /// caller owns both the input and the returned bitmap.
        /// </summary>
        public static Image ReduceDpi(Image image, int dpi)
        {
            float ratio = (float)dpi / image.HorizontalResolution;
            int newWidth = ratio < 0 ? (int)(image.Width / ratio) : (int)(ratio * image.Width);
            int newHeight = ratio < 0 ? (int)(image.Height / ratio) : (int)(ratio * image.Height);
            Bitmap newImage = new Bitmap(newWidth, newHeight);
            // The new bitmap's resolution is set to the target on both axes, so saved files report
            // the reduced dpi.
            newImage.SetResolution(dpi, dpi);
            using (Graphics graphics = Graphics.FromImage(newImage))
            {
                // DrawImage stretches the whole source onto the smaller rectangle, which performs
                // the resampling.
                graphics.DrawImage(image, new Rectangle(0, 0, newWidth, newHeight));
            }
            return newImage;
        }

        /// <summary>
        /// 全局强制检查启动代理通道
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <returns></returns>
        private int CheckStartProxy(string nsrsbh)
        {
            // The counter grows on every call. A remote lookup happens on the first call and on
            // every fifth after it (5, 10, 15...), and all other calls return the cached value.
            // Calls 1 to 6 query on calls 1 and 5 only. The cache is not keyed by nsrsbh, so calls
            // between lookups get the last lookup's answer for whatever number it asked about.
            try
            {
                CheckStartProxyCount = CheckStartProxyCount + 1;
                if (CheckStartProxyCount == 1 || CheckStartProxyCount % 5 == 0)
                {
                    // The anonymous object serializes to a JSON body with a single nsrsbh
                    // property.
                    string val = JsonConvert.SerializeObject(new { nsrsbh });
                    string ret = HttpHelper.Post(SystemInfo.Instance.UpdateUrl + "api/dalvora/base/helper/getAgentByNsrsbh", val, false);
                    // An empty response or the helper's fixed network-error text returns 1 without
                    // touching the cache. If the first lookup fails this way, the next call
                    // returns the cache's initial 0.
                    if (!string.IsNullOrEmpty(ret) && ret != "网络连接异常")
                    {
                        // The response body must be a plain integer; 0 allows the proxy. Any
                        // non-numeric text throws here and the catch returns 1.
                        CheckStartProxyResult = Convert.ToInt32(ret);
                    }
                    else
                    {
                        return 1;
                    }
                }
                return CheckStartProxyResult;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        ///重写Close方法,当Client关闭时，发送消息
        protected override void OnClose(CloseEventArgs e)
        {
            // 1000 is the normal-closure code for WebSocket. Only abnormal or unclean closes are
            // logged, and nothing else is released here, so a scan in progress keeps its semaphore
            // slot until its own handlers run.
            if (e.Code != 1000 || e.WasClean == false)
            {
                LogHelper.WriteLog("WebSocket OnClose异常退出，代码："
                    + e.Code + "，异常原因：" + e.Reason);
                //Error Code： 1000 Clean    
            }
        }

        //重写OnError 事件
        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            // e.Exception can be null, so the null-conditional call keeps the log text from
            // throwing.
            uploadLogHelper.UploadLog("WebSocket出现异常，Message：" + e.Message + "，Exception：" + e.Exception?.ToString(), "Error");
            LogHelper.ErrorLog("WebSocket OnError:" + e.Message, e.Exception);
        }

        #region Event


        /// <summary>
        /// Cancellation is only logged and sends no reply.
        /// </summary>
        private void Session_TransferCanceled(object sender, TransferCanceledEventArgs e)
        {
            LogHelper.WriteLog("传输取消");
        }

        /// <summary>
        /// Transfer errors are only logged and send no reply; the semaphore is not released here.
        /// </summary>
        private void Session_TransferError(object sender, TransferErrorEventArgs e)
        {
            LogHelper.ErrorLog("传输异常", e.Exception);
        }

        /// <summary>
        /// Called once per transferred page. The native image is decoded, scaled to 200 dpi and
        /// saved as JPEG into jpgfilename, then the file is read back and sent as base64 with
        /// fragment 1. Because FileMode.Create overwrites the file, each page replaces the previous
        /// one on disk but still goes out in its own frame.
        /// </summary>
        private void Session_DataTransferred(object sender, DataTransferredEventArgs e)
        {
            if (e.NativeData != IntPtr.Zero)
            {
                var stream = e.GetNativeImageStream();
                if (stream != null)
                {
                    Image img = Image.FromStream(stream);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        EncoderParameters eps;
                        // 1-bit images get CCITT4 compression, quality 0 and colour depth 1. All
                        // other pixel formats get LZW compression. These parameters are passed to
                        // the JPEG codec when saving.
                        if (img.PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
                        {
                            eps = new EncoderParameters(3);
                            eps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                            eps.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)0);
                            eps.Param[2] = new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, (long)1);
                        }
                        else
                        {
                            eps = new EncoderParameters(1);
                            eps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionLZW);
                        }
                        ImageCodecInfo ici = GetEncoder(ImageFormat.Jpeg);
                        Image original = img;
                        // ReduceDpi returns a new bitmap, so the decoded original is disposed
                        // right away and only the scaled copy is saved.
                        img = ReduceDpi(original, 200);
                        original.Dispose();
                        img.Save(ms, ici, eps);
                        //jpg文件
                        using (var fs = new FileStream(jpgfilename, FileMode.Create))
                        {
                            // Save leaves the memory stream positioned at its end, so it must be
                            // rewound before copying, or nothing would be written to the file.
                            ms.Seek(0, SeekOrigin.Begin);
                            ms.CopyTo(fs);
                        }
                        img.Dispose();
                    }
                    stream.Dispose();
                    // The base64 text is built from the file just written, not from the memory
                    // stream.
                    if (File.Exists(jpgfilename))
                    {
                        string base64str = Convert.ToBase64String(File.ReadAllBytes(jpgfilename));
                        SendScanData(base64str, Scanuuid, Scanurl);
                    }
                }
            }
        }

        /// <summary>
        /// Fires when the source stops after the last page, which marks the end of a successful
        /// scan. The fragment 0 frame with code 0 tells the client that all fragment 1 page frames
        /// have been sent.
        /// </summary>
        private void Session_SourceDisabled(object sender, EventArgs e)
        {
            // The slot is released before the closes, so an exception while closing the source or
            // session cannot leave later scans locked out.
            _semaphore.Release();
            var s = (TwainSession)sender;
            var source = s.CurrentSource;
            // The source is closed before its session, because the session owns the data source
            // manager connection the source uses.
            source.Close();
            s.Close();
            ResultModel.Result<string> result = new ResultModel.Result<string>(0, string.Empty, "扫描完成");
            result.fragment = 0;
            result.uuid = Scanuuid;
            result.url = Scanurl;
            SendMes(JsonConvert.SerializeObject(result), "Info");
        }


        /// <summary>
        /// Releases the semaphore and sends a code -1 reply at Error level. Each failure branch in
        /// GetScanData calls it once. The parameters shadow the instance fields of the same name,
        /// and callers pass those fields in.
        /// </summary>
        private void SendError(string errorMsg, string Scanuuid, string Scanurl)
        {
            _semaphore.Release();
            ResultModel.Result<string> result = new ResultModel.Result<string>(-1, null, errorMsg);
            result.uuid = Scanuuid;
            result.url = Scanurl;
            SendMes(JsonConvert.SerializeObject(result), "Error");
        }

        /// <summary>
        /// An empty page string sends nothing. Otherwise the page goes out with code 0 and fragment
        /// 1, which marks an image frame rather than the fragment 0 completion frame.
        /// </summary>
        private void SendScanData(string Scan, string Scanuuid, string Scanurl)
        {
            int code = 0;
            string message = string.Empty;
            if (string.IsNullOrEmpty(Scan))
            {
                return;
            }
            ResultModel.Result<string> result = new ResultModel.Result<string>(code, Scan, message);
            result.fragment = 1;
            result.uuid = Scanuuid;
            result.url = Scanurl;
            SendMes(JsonConvert.SerializeObject(result), "Info");
        }
        #endregion Event

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="LogLevel"></param>
        public void SendMes(string Data, string LogLevel)
        {
            // The reply is logged before it is sent, on the caller's thread, so every SendMes
            // reply is preceded by a log upload.
            uploadLogHelper.UploadLog("WebSocket返回消息：" + Data, LogLevel);
            this.Send(Data);
        }

        public WebSocketSessionManager getSess()
        {
            // Exposes the protected Sessions manager of this service, through which callers can
            // reach every session connected to it.
            return Sessions;
        }
    }
}
