using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using galriRio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// galriRio's device routes on the device stand-ins (stubs/native, stubs/NTwain, stubs/certservice): galriRio runs
    /// from a temp copy of out/ with its own device state files, and is driven through its WebSocket.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private static readonly byte[] Red = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        private static readonly byte[] Blue = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYPgPAAEDAQAIicLsAAAAAElFTkSuQmCC");
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own folder and state
        /// files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "devtest-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<string, string> _env = new Dictionary<string, string>();
        private Process _app;
        private ClientWebSocket _ws;
        private HttpListener _backend;
        private readonly List<string> _queries = new List<string>();

        private string App => Path.Combine(_dir, "app");
        private string TaxDisk => Path.Combine(_dir, "taxdisk.txt");
        private string CaKey => Path.Combine(_dir, "cakey.txt");
        private string ScanDir => Path.Combine(_dir, "scan");
        private string TwainDir => Path.Combine(_dir, "twain");

        public DeviceTests()
        {
            // win/twain_32 becomes windir's twain folder, which GetScannerDriversTask searches for
            // driver files.
            foreach (string d in new[] { ScanDir, TwainDir, Path.Combine(_dir, "win", "twain_32") }) Directory.CreateDirectory(d);
            // The old values are kept so Dispose can restore them. The in-process tests (CallDT,
            // CAHelper) read these variables from this process.
            foreach (string k in new[] { "DALVORA_TAXDISK", "DALVORA_CAKEY" }) _env[k] = Environment.GetEnvironmentVariable(k);
            Environment.SetEnvironmentVariable("DALVORA_TAXDISK", TaxDisk);
            Environment.SetEnvironmentVariable("DALVORA_CAKEY", CaKey);
        }

        public void Dispose()
        {
            // Each step has its own try so one failure does not skip the rest. The app is killed
            // before its folder is deleted.
            try { _ws?.Abort(); } catch (Exception) { }
            try { _app?.Kill(); _app?.WaitForExit(); } catch (Exception) { }
            try { _backend?.Stop(); } catch (Exception) { }
            // Restoring a null value removes the variable.
            foreach (var e in _env) Environment.SetEnvironmentVariable(e.Key, e.Value);
            Directory.Delete(_dir, true);
        }

        /// <summary>Starts galriRio from a copy of out/ with the state files of this test, and connects to it.</summary>
        private void Start(int checkTime = 0, string updateUrl = null)
        {
            // The copy is fresh for each test, so edits to portRecord.json and Simple.cfg do not
            // leak between tests.
            GalriRioFixture.CopyOut(App);
            var rec = JObject.Parse(File.ReadAllText(Path.Combine(App, "portRecord.json")));
            // Only the values given override the shipped portRecord.json.
            if (checkTime > 0) rec["CheckTime"] = checkTime;
            if (updateUrl != null) rec["UpdateUrl"] = updateUrl;
            File.WriteAllText(Path.Combine(App, "portRecord.json"), rec.ToString());
            var psi = new ProcessStartInfo("mono", "galriRio.exe") { WorkingDirectory = App, UseShellExecute = false };
            psi.EnvironmentVariables["DALVORA_TAXDISK"] = TaxDisk;
            psi.EnvironmentVariables["DALVORA_CAKEY"] = CaKey;
            psi.EnvironmentVariables["DALVORA_SCAN_DIR"] = ScanDir;
            psi.EnvironmentVariables["DALVORA_TWAIN_DIR"] = TwainDir;
            // windir, HOME (where Mono keeps the registry) and LD_LIBRARY_PATH point at this
            // test's folders and copy, so drivers, registry keys and native libraries come from
            // here.
            psi.EnvironmentVariables["windir"] = Path.Combine(_dir, "win");
            psi.EnvironmentVariables["HOME"] = Path.Combine(_dir, "home");
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = App;
            _app = Process.Start(psi);
            string log = Path.Combine(App, "Logs", "info.log");
            // This polls up to 300 × 100 ms = 30 s for the log line naming the port, and fails at
            // once if galriRio exits.
            for (int i = 0; i < 300 && _ws == null; i++)
            {
                Thread.Sleep(100);
                Assert.False(_app.HasExited, "galriRio exited");
                Match m = File.Exists(log) ? Regex.Match(ReadShared(log), "WebSocket服务启动，端口：(\\d+)") : Match.Empty;
                if (!m.Success) continue;
                _ws = new ClientWebSocket();
                _ws.ConnectAsync(new Uri("ws://127.0.0.1:" + m.Groups[1].Value + "/"), CancellationToken.None).Wait();
            }
            Assert.NotNull(_ws);
        }

        private static string ReadShared(string path)
        {
            // ReadWrite|Delete sharing lets the read succeed while galriRio still holds the file
            // open.
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(s).ReadToEnd();
        }

        /// <summary>Sends {url, uuid, data} as the web page does and reads the given number of replies.</summary>
        private List<JObject> Call(string url, object data, int replies = 1)
        {
            // Replies are not matched by uuid; they are read in the order they arrive.
            GalriRioFixture.Send(_ws, JsonConvert.SerializeObject(new { url, uuid = "u-" + url, data }));
            var list = new List<JObject>();
            // The 30 s limit covers all the replies together. A timeout surfaces as an exception
            // from Result.
            using (var cts = new CancellationTokenSource(30000))
                while (list.Count < replies)
                    list.Add(JObject.Parse(GalriRioFixture.Receive(_ws, cts.Token).Result));
            return list;
        }

        /// <summary>
        /// The test builds server packets and checks the client signature with this same scheme:
        /// Base64 of SHA-256 over cert + data.
        /// </summary>
        private static string Sign(string cert, string data) =>
            Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(cert + data)));

        /// <summary>
        /// Dates are yyyyMMdd. retries=6 makes a wrong pin report 5 chances left.
        /// </summary>
        private void Key(string notBefore, string notAfter, int retries = 6) =>
            File.WriteAllText(CaKey, $"certid=SN0001\nuser=91330100MA2B0DEV01/杭州测试科技有限公司\npin=123456\nretries={retries}\nnotbefore={notBefore}\nnotafter={notAfter}\n");

        [Fact]
        public void CaRoutes_ReadTheKeySignWithThePinAndAnswerWithoutAKey()
        {
            Key("20240101", "20991231");
            Start();
            var read = Call("/jxCa/ReadCATask", new { })[0];
            Assert.Equal(0, (int)read["code"]);
            Assert.Equal("91330100MA2B0DEV01", (string)read["data"]);

            string random = "r-" + Guid.NewGuid().ToString("N");
            object Req(string pin, string packet) => new { caPassword = pin, serverCert = "srv-cert", serverRandom = random, serverPacket = packet };
            // A wrong pin gives 403 and lowers retries from 6 to 5, both in the message and in the
            // key file.
            var wrong = Call("/jxCa/GetCASignDataTask", Req("654321", Sign("srv-cert", random)))[0];
            Assert.Equal(403, (int)wrong["code"]);
            Assert.Contains("您还有5次机会重试", (string)wrong["msg"]);
            Assert.Contains("retries=5", File.ReadAllText(CaKey));

            // The right pin with a packet that is not Sign(serverCert, serverRandom) gives 405.
            Assert.Equal(405, (int)Call("/jxCa/GetCASignDataTask", Req("123456", "forged"))[0]["code"]);
            var ok = Call("/jxCa/GetCASignDataTask", Req("123456", Sign("srv-cert", random)))[0];
            Assert.Equal(0, (int)ok["code"]);
            var signed = JObject.Parse((string)ok["data"]);
            Assert.Equal("SN0001", (string)signed["certid"]);
            Assert.Equal(Sign((string)signed["usercert"], random), (string)signed["clientsigneddata"]);

            // Without the key file both routes answer 402.
            File.Delete(CaKey);
            Assert.Equal(402, (int)Call("/jxCa/ReadCATask", new { })[0]["code"]);
            Assert.Equal(402, (int)Call("/jxCa/GetCASignDataTask", Req("123456", ""))[0]["code"]);
        }

        [Fact]
        public void DeviceTypeRoutes_AnswerFromTheDiskFileAndFollowItsChanges()
        {
            File.WriteAllText(TaxDisk, "type=2\nsn2=0\nsn3=661612345678\ndriver=2\ncount=010\nhid=USB\\VID_1EA8&PID_0620\nhid=USB\\VID_10C4&PID_820F\n");
            Start();
            string Data(string route, object data = null) => (string)Call("/deviceType/" + route, data ?? new { })[0]["data"];

            Assert.Equal(32, Data("GetPcDeviceIDTask").Length);
            Assert.Equal("2", Data("GetSKSBTypeTask"));
            Assert.Equal("661612345678", Data("GetSKSBSNTask", new { type = 3 }));
            var driver = (JObject)Call("/deviceType/GetSKSBDriverTask", new { })[0]["data"];
            // driver=2 is expected to read as Jsp 0, Skp 1.
            Assert.Equal(0, (int)driver["Jsp"]);
            Assert.Equal(1, (int)driver["Skp"]);
            Assert.Equal("010", Data("GetSKSBCountTask"));
            // The hid lines are joined with CRLF, in file order.
            Assert.Equal("USB\\VID_1EA8&PID_0620\r\nUSB\\VID_10C4&PID_820F", Data("GetHIDDevicesTask"));
            Assert.Equal("4", Data("GetTaxDiskTypeTask"));

            File.Delete(TaxDisk);   // unplugged
            // With the file gone, the type reads 0 and the count reads "000".
            Assert.Equal("0", Data("GetTaxDiskTypeTask"));
            Assert.Equal("000", Data("GetSKSBCountTask"));
        }

        /// <summary>
        /// From the rows: "100"→1, "001"→3, "010"→4 when sn2 is "0" and 2 otherwise, two digits
        /// set→-1. "000" with one vid_1ea8&amp;pid_0620 device→6, with two→-1. A count that is not
        /// digits ("0x1")→0.
        /// </summary>
        [Theory]
        [InlineData("100", "", "", 1)]
        [InlineData("001", "", "", 3)]
        [InlineData("010", "0", "", 4)]
        [InlineData("010", "7", "", 2)]
        [InlineData("101", "", "", -1)]
        [InlineData("000", "", "\\\\?\\hid#vid_1ea8&pid_0620#1|USB\\VID_10C4&PID_820F", 6)]
        [InlineData("000", "", "\\\\?\\hid#vid_1ea8&pid_0620#1|\\\\?\\hid#vid_1ea8&pid_0620#2", -1)]
        [InlineData("000", "", "USB\\VID_1EA8&PID_0620", 6)]
        [InlineData("0x1", "", "", 0)]
        public void GetTaxDiskType_FromTheCountDigitsAndProtocolKeys(string count, string sn2, string hids, int type)
        {
            // hids is split on '|' into one hid= line each, so "" writes no hid line.
            File.WriteAllText(TaxDisk, $"count={count}\nsn2={sn2}\n" + string.Concat(hids.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(h => "hid=" + h + "\n")));
            Assert.Equal(type, new CallDT().GetTaxDiskType());
        }

        /// <summary>
        /// The limit is 45 days past notafter: 44 days is still accepted, 45 is not.
        /// </summary>
        [Theory]
        [InlineData(1, 400, false)]     // not yet valid
        [InlineData(-400, -45, false)]  // expired 45 days ago
        [InlineData(-400, -44, true)]   // expired less than 45 days ago: still accepted
        public void CheckValid_RejectsACertNotYetValidOrExpiredFor45Days(int fromDays, int toDays, bool valid)
        {
            // Dates are relative to today, so the 45-day boundary holds whenever the test runs.
            Key(DateTime.Today.AddDays(fromDays).ToString("yyyyMMdd"), DateTime.Today.AddDays(toDays).ToString("yyyyMMdd"));
            var ca = new CAHelper();
            Assert.Equal(valid, ca.CheckValid(ca.ExportUserSignCert(ca.GetCertID())));
        }

        [Fact]
        public void OcrRoutes_ScanTwoPagesListDriversAndEditSimpleCfg()
        {
            // Only drvB.ds exists, so only driver B, whose fconfigfile list names it, may be
            // returned.
            File.WriteAllBytes(Path.Combine(_dir, "win", "twain_32", "drvB.ds"), new byte[0]);
            Start();
            Assert.Equal("300", (string)Call("/jxOcr/FpGetVersionTask", new { nCompanyCode = 1, nScannerCode = 2 })[0]["data"]);
            Assert.Equal("0", (string)Call("/jxOcr/FpScannerInitializeTask", new { })[0]["data"]);
            File.WriteAllBytes(Path.Combine(_dir, "fp.png"), Red);
            Assert.Equal("0", (string)Call("/jxOcr/FpScanImageTask", new { lpszImageFileName = Path.Combine(_dir, "fp.png") })[0]["data"]);
            // A missing image file answers "1".
            Assert.Equal("1", (string)Call("/jxOcr/FpScanImageTask", new { lpszImageFileName = Path.Combine(_dir, "none.png") })[0]["data"]);

            // Three files are written but two pages are expected, and the scan folder must be
            // empty afterwards.
            File.WriteAllBytes(Path.Combine(ScanDir, "01.tif"), Red);
            File.WriteAllBytes(Path.Combine(ScanDir, "01.jpg"), Red);
            File.WriteAllBytes(Path.Combine(ScanDir, "02.jpg"), Blue);
            var scan = Call("/jxOcr/FpScanNewPageTask", new { isBarCode = 0, multistream = 0 })[0];
            Assert.Equal(1, (int)scan["code"]);   // the status that ended the feed
            Assert.Equal(new[] { Convert.ToBase64String(Red), Convert.ToBase64String(Blue) }, scan["data"].ToObject<string[]>());
            Assert.Empty(Directory.GetFiles(ScanDir));

            File.WriteAllBytes(Path.Combine(ScanDir, "a.tif"), Red);
            File.WriteAllBytes(Path.Combine(ScanDir, "b.tif"), Blue);
            var scan2 = Call("/jxOcr/FpScanNewPageTask2", new { isBarCode = 0, multistream = 0 })[0];
            Assert.Equal(2, scan2["data"].Count());

            Assert.Equal("0", (string)Call("/jxOcr/FpScannerTerminateTask", new { wAction = 0 })[0]["data"]);

            var drivers = Call("/jxOcr/GetScannerDriversTask", new
            {
                ScannerDriver = new[]
                {
                    new { nCompanyCode = 1, nScannerCode = 1, fid = "A", fname = "A", fmode = "1", fconfigfile = "drvA.ds", fscanmode = "1" },
                    new { nCompanyCode = 2, nScannerCode = 5, fid = "B", fname = "B", fmode = "1", fconfigfile = "x.ds;drvB.ds", fscanmode = "1" },
                }
            })[0];
            Assert.Equal("B", (string)drivers["data"].Single()["fid"]);

            // the Simple.cfg shipped in out/ (this is the test's own copy of it)
            Assert.Equal(0, (int)Call("/jxOcr/ModifySimpleCfgTask", new { cfgNode = "Scanner", cfgKey = "Dpi", cfgValue = "3 00" })[0]["code"]);
            string cfg = File.ReadAllText(Path.Combine(App, "Simple.cfg")).Replace(" ", "");
            Assert.Contains("Dpi=300", cfg);
            Assert.DoesNotContain("Dpi=200", cfg);

            Directory.Delete(ScanDir, true);   // unplugged
            // With the scan folder gone, the same version call answers "-1".
            Assert.Equal("-1", (string)Call("/jxOcr/FpGetVersionTask", new { nCompanyCode = 1, nScannerCode = 2 })[0]["data"]);
        }

        [Fact]
        public void TwainScan_SendsEachPageThenScanDone()
        {
            File.WriteAllBytes(Path.Combine(TwainDir, "01.png"), Red);
            File.WriteAllBytes(Path.Combine(TwainDir, "02.png"), Blue);
            Start();
            // This test creates NewScan.txt before the call and expects one reply per page, unlike
            // the single array reply in the OCR test.
            File.WriteAllText(Path.Combine(App, "NewScan.txt"), "");
            Directory.CreateDirectory(Path.Combine(App, "C:", "FpImage"));   // C:\FpImage, from galriRio's current folder
            var replies = Call("/jxOcr/FpScanNewPageTask2", new { isBarCode = 0, multistream = 0 }, 3);
            // Each page comes with fragment 1, and the last reply has fragment 0 and "扫描完成".
            Assert.Equal(new[] { 1, 1, 0 }, replies.Select(r => (int)r["fragment"]));
            Assert.All(replies.Take(2), r => Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String((string)r["data"]).Take(2)));   // jpg
            Assert.Equal("扫描完成", (string)replies[2]["msg"]);
        }

        [Fact]
        public void ReadDevice_TaxUKeyFillsPortRecordAndNoDiskClearsTheTaxId()
        {
            string certInfo = Environment.GetEnvironmentVariable("DALVORA_CERTINFO");
            // The test needs DALVORA_CERTINFO and writes the certificate data to the file it
            // names, deleting it afterwards.
            Assert.False(string.IsNullOrEmpty(certInfo), "DALVORA_CERTINFO (tools/services.sh) names the certificate service's key file");
            // the tax UKey driver as installed: its uninstall key (Mono keeps the registry under $HOME) and SWUKey\Version.ini
            string key = Path.Combine(_dir, "home", ".mono", "registry", "CurrentUser", "software", "wow6432node", "microsoft", "windows",
                "currentversion", "uninstall", "增值税发票开票软件（税务ukey版）_is1");
            Directory.CreateDirectory(key);
            // InstallLocation points at kp/bin in the test folder. Version.ini sits in kp/SWUKey
            // beside it.
            File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"InstallLocation\" type=\"string\">{_dir}/kp/bin/</value></values>");
            Directory.CreateDirectory(Path.Combine(_dir, "kp", "SWUKey"));
            File.WriteAllText(Path.Combine(_dir, "kp", "SWUKey", "Version.ini"), "[Version]\nVersion=2.1.0.8\n");
            File.WriteAllText(TaxDisk, "type=3\ncount=001\n");
            File.WriteAllText(certInfo, "71=91330100MA2B0DEV02\n27=杭州测试税务有限公司\n70=TX-6610-0123-4567-8901\n");
            try
            {
                // CheckTime 500 makes readings frequent. The loop then waits up to 100 × 100 ms
                // for portRecord.json to show the tax id.
                Start(500, Backend());
                string rec = Path.Combine(App, "portRecord.json");
                JObject o = null;
                for (int i = 0; i < 100 && (string)o?["TaxpayerId"] != "91330100MA2B0DEV02"; i++) { Thread.Sleep(100); o = JObject.Parse(ReadShared(rec)); }
                Assert.Equal("91330100MA2B0DEV02", (string)o["TaxpayerId"]);
                Assert.Equal("杭州测试税务有限公司", (string)o["OrgName"]);
                Assert.Equal("012345678901", (string)o["TaxNo"]);   // "TX" dropped, hyphens removed, last 12 kept
                Assert.Equal(1, (int)o["isDriverInstalled"]);
                Assert.Contains("Nsrsbh=91330100MA2B0DEV02&", UpdateQuery());

                File.Delete(TaxDisk);   // unplugged: the next reading clears the tax id the update check sends
                // This waits before the next update check so a reading without the disk file can
                // take place.
                Thread.Sleep(1500);
                Assert.DoesNotContain("Nsrsbh=91330100MA2B0DEV02&", UpdateQuery());
            }
            finally { File.Delete(certInfo); }
        }

        /// <summary>The query of the update check /forceUpdate makes, as the test's backend receives it.</summary>
        private string UpdateQuery()
        {
            // The count is taken before the call, so only the check this call triggers is
            // returned.
            int n;
            lock (_queries) n = _queries.Count;
            Call("/forceUpdate", new { });
            for (int i = 0; i < 100; i++)
            {
                lock (_queries) if (_queries.Count > n) return _queries[n];
                Thread.Sleep(100);
            }
            throw new Exception("no update check");
        }

        /// <summary>A backend answering "no newer version" and recording the update checks' queries.</summary>
        private string Backend()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so HttpListener can
            // take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            _backend = new HttpListener();
            _backend.Prefixes.Add(url);
            _backend.Start();
            new Thread(() =>
            {
                while (_backend.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose stops the listener, which ends this thread.
                    try { c = _backend.GetContext(); } catch (Exception) { return; }
                    // Only update-check queries are recorded. Every request gets the same code 0
                    // reply.
                    if (c.Request.Url.AbsolutePath.EndsWith("getjxplusHelperInfo")) lock (_queries) _queries.Add(c.Request.Url.Query);
                    byte[] b = Encoding.UTF8.GetBytes("{\"code\":0,\"status\":\"200\",\"data\":{}}");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }
    }
}
