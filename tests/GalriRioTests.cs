using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using dalvoraHelperCommon;
using galriRio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// galriRio.exe started from a temp copy of out/ (own HOME, own backend stand-in with a block list), reached as
    /// the web page reaches it: a WebSocket on 127.0.0.1 at the port the program picks.
    /// </summary>
    public class GalriRioFixture : IDisposable
    {
        /// <summary>
        /// Root is two folders above the test binaries; out/ and stubs/ are taken from there.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public const string Blocked = "91110000BLOCKED01X";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "galritest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public int Port, BackendPort;
        public Process Galri;
        readonly List<Process> started = new List<Process>();
        readonly string settingFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoRaHelper", "setting.json");
        string settingSaved;
        public string App => Path.Combine(Dir, "app");

        public GalriRioFixture()
        {
            // xUnit does not call Dispose on a fixture whose constructor threw, so a failed Setup
            // cleans up here: it kills whatever was started and restores the setting file.
            try { Setup(); }
            catch (Exception) { Dispose(); throw; }
        }

        void Setup()
        {
            // setting.json lies in the machine-wide CommonApplicationData folder, outside Dir, so
            // galriRio changes the real file; Dispose writes this copy back, but only when the
            // file existed beforehand.
            settingSaved = File.Exists(settingFile) ? File.ReadAllText(settingFile) : null;
            CopyOut(App);
            Directory.CreateDirectory(Path.Combine(Dir, "backend"));
            File.WriteAllText(Path.Combine(Dir, "backend", "blocklist.txt"), Blocked + "\n");
            BackendPort = FreePort();
            // exec replaces the shell with python3, so Kill on the started Process stops the
            // backend itself rather than only the sh wrapper; the same holds for mono at startup.
            Start($"exec python3 '{Root}/stubs/backend/backend.py' --port {BackendPort} --dir '{Dir}/backend' >backend.log 2>&1");
            var rec = JObject.Parse(File.ReadAllText(Path.Combine(App, "portRecord.json")));
            rec["UpdateUrl"] = $"http://127.0.0.1:{BackendPort}/";
            File.WriteAllText(Path.Combine(App, "portRecord.json"), rec.ToString());
            // The backend must accept connections before galriRio starts, or its first uploads
            // have nowhere to go.
            WaitFor(() => Connectable(BackendPort), "backend stand-in");
            // This is the same port galriRio will choose, computed by the shared EnvHelper.
            Port = new EnvHelper().GetPort();
            Galri = Start($"cd app && HOME='{Dir}/home' XDG_CONFIG_HOME='{Dir}/home/.config' MONO_IOMAP=all exec mono galriRio.exe >../galriRio.log 2>&1");
            // Checking HasExited ends the wait at once when galriRio dies at startup, instead of
            // polling for the full 30 seconds.
            WaitFor(() => Galri.HasExited || Connectable(Port), "galriRio");
            Assert.False(Galri.HasExited, "galriRio exited at start (another galriRio running?)");
        }

        /// <summary>The built program folder out/, copied to <paramref name="to"/>.</summary>
        public static void CopyOut(string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(Path.Combine(Root, "out")))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        }

        Process Start(string shell)
        {
            // The whole command is wrapped in double quotes for sh -c, so commands here quote
            // paths with single quotes only. Dir as working directory is what the relative log
            // paths and "cd app" resolve against.
            var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + shell + "\"") { WorkingDirectory = Dir, UseShellExecute = false });
            started.Add(p);
            return p;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Connectable(int port)
        {
            // The probe connection is closed at once; only whether it connects matters.
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        public static void WaitFor(Func<bool> done, string what, int seconds = 30)
        {
            // seconds * 10 checks, 100 ms apart: the default 30 seconds gives 300 checks.
            for (int i = 0; i < seconds * 10; i++)
            {
                if (done()) return;
                Thread.Sleep(100);
            }
            throw new Exception("timed out waiting for " + what);
        }

        public ClientWebSocket Connect()
        {
            var ws = new ClientWebSocket();
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + Port + "/"), CancellationToken.None).Wait();
            return ws;
        }

        public static void Send(ClientWebSocket ws, string text) =>
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        public static async Task<string> Receive(ClientWebSocket ws, CancellationToken token = default)
        {
            var ms = new MemoryStream();
            var buf = new byte[65536];
            WebSocketReceiveResult r;
            // A message can arrive in several frames, so reading goes on until EndOfMessage. The
            // 64 KiB buffer is only the per-read chunk size.
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), token);
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>One message on its own connection, as {"url","uuid","data"}; the reply parsed.</summary>
        public JObject Ask(string url, object data = null)
        {
            // Each Ask uses a fresh connection and a fresh uuid, so a reply cannot be mistaken for
            // another request's; the uuid check proves the reply is the one asked for.
            using (var ws = Connect())
            {
                string uuid = Guid.NewGuid().ToString("N");
                Send(ws, JsonConvert.SerializeObject(new { url, uuid, data }));
                var t = Receive(ws);
                Assert.True(t.Wait(30000), "no reply to " + url);
                var reply = JObject.Parse(t.Result);
                Assert.Equal(uuid, (string)reply["uuid"]);
                return reply;
            }
        }

        public JArray Records() => JArray.Parse(new WebClient().DownloadString($"http://127.0.0.1:{BackendPort}/records"));

        public void Dispose()
        {
            // Kill throws for processes that already exited; that is ignored so cleanup goes on.
            foreach (var p in started) { try { p.Kill(); p.WaitForExit(); } catch (Exception) { } }
            // What the programs started from the copy (Mono names them mono-sgen): found by command line.
            foreach (var p in Process.GetProcesses())
            {
                // /proc/<pid>/cmdline holds the arguments separated by NUL bytes; the match is on
                // the whole text, so any argument under Dir counts. This catches rendaVio,
                // dvsleeper and other children that the Kill above does not reach.
                try { if (File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(Dir)) p.Kill(); }
                catch (Exception) { }
            }
            if (settingSaved != null) File.WriteAllText(settingFile, settingSaved);
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    /// <summary>Local HTTP server: /echo answers 201 with a header and two cookies, /file a body, /slow waits for Release.</summary>
    public sealed class LocalHttp : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
        public readonly List<string> Seen = new List<string>();

        public LocalHttp()
        {
            Url = "http://127.0.0.1:" + GalriRioFixture.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Once the listener is closed, GetContext throws and the accept thread ends.
                    try { ctx = listener.GetContext(); } catch (Exception) { return; }
                    // Each request runs on the thread pool, so a /slow request held on Release
                    // does not block /file or /echo.
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream).ReadToEnd();
            // Handlers run concurrently, so Seen is locked. The line format is what the Contains
            // and StartsWith assertions match against.
            lock (Seen) Seen.Add(req.HttpMethod + " " + req.Url.PathAndQuery + " X-Req=" + req.Headers["X-Req"] + " CT=" + req.ContentType + " " + body);
            var res = ctx.Response;
            byte[] bytes;
            switch (req.Url.AbsolutePath)
            {
                case "/echo":
                    res.StatusCode = 201;
                    res.AppendHeader("X-Test", "yes");
                    // Two separate Set-Cookie headers, so the parser sees two cookies, one with a
                    // comma inside its expires date.
                    res.AppendHeader("Set-Cookie", "sid=abc; Path=/; HttpOnly");
                    res.AppendHeader("Set-Cookie", "lang=zh; expires=Wed, 09 Jun 2027 10:18:14 GMT; Secure");
                    bytes = Encoding.UTF8.GetBytes("hello " + req.HttpMethod + " " + body);
                    break;
                case "/file":
                case "/slow":
                    // /slow is held for at most 30 seconds even if Release is never set.
                    if (req.Url.AbsolutePath == "/slow") Release.Wait(30000);
                    bytes = Encoding.UTF8.GetBytes("driver-bytes");
                    break;
                default:
                    res.StatusCode = 404;
                    bytes = Encoding.UTF8.GetBytes("missing");
                    break;
            }
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        public void Dispose()
        {
            // Release is set before closing, so a /slow handler still held finishes instead of
            // waiting out its 30 seconds.
            Release.Set();
            listener.Close();
        }
    }

    public class GalriRioTests : IClassFixture<GalriRioFixture>
    {
        readonly GalriRioFixture g;
        public GalriRioTests(GalriRioFixture fixture) { g = fixture; }

        [Fact]
        public void Routing_HealthVersionUnknownAndNonJson()
        {
            using (var ws = g.Connect())
            {
                GalriRioFixture.Send(ws, "{\"url\":\"/health\"}");
                // /health replies with a bare string, not the JSON envelope.
                Assert.Equal("zxtok", GalriRioFixture.Receive(ws).Result);

                // A message that isn't JSON gets no reply; the same connection keeps answering.
                var pending = GalriRioFixture.Receive(ws);
                GalriRioFixture.Send(ws, "this is not json");
                Assert.False(pending.Wait(1500));
                GalriRioFixture.Send(ws, "{\"url\":\"/health\"}");
                Assert.True(pending.Wait(10000));
                Assert.Equal("zxtok", pending.Result);
            }
            var version = g.Ask("/Version");
            Assert.Equal(0, (int)version["code"]);
            Assert.Equal("1.0.0.0", (string)version["data"]);
            Assert.Equal("/Version", (string)version["url"]);

            var unknown = g.Ask("/no/such/route");
            Assert.Equal(-2, (int)unknown["code"]);

            // Every message and reply is uploaded to the backend in the background.
            GalriRioFixture.WaitFor(() => g.Records().Any(r => (string)r["path"] == "/api/dalvora/base/help/uploadLog"
                && ((string)r["body"]).Contains("/no/such/route")), "uploaded log line", 10);
        }

        [Fact]
        public void JxDatabase_PutGetDelBatchClear()
        {
            Assert.Equal(0, (int)g.Ask("/jxDatabase/put", new { key = "k1", value = "v1" })["code"]);
            Assert.Equal(0, (int)g.Ask("/jxDatabase/put", new { key = "k2", value = "值2" })["code"]);
            Assert.Equal("值2", (string)g.Ask("/jxDatabase/get", new { key = "k2" })["data"]);
            Assert.Equal(0, (int)g.Ask("/jxDatabase/del", new { key = "k1" })["code"]);
            var gone = g.Ask("/jxDatabase/get", new { key = "k1" });
            Assert.Equal(0, (int)gone["code"]);
            Assert.Equal(JTokenType.Null, gone["data"].Type);

            // Entries run in order: a put, and a del of an existing key.
            var batch = g.Ask("/jxDatabase/batch", new[] { new { key = "k3", value = "3", type = "put" }, new { key = "k2", value = "", type = "del" } });
            Assert.Equal(0, (int)batch["code"]);
            Assert.Equal("3", (string)g.Ask("/jxDatabase/get", new { key = "k3" })["data"]);
            Assert.Equal(JTokenType.Null, g.Ask("/jxDatabase/get", new { key = "k2" })["data"].Type);

            // One entry with an empty key rejects the whole batch: nothing is written.
            var rejected = g.Ask("/jxDatabase/batch", new[] { new { key = "k4", value = "4", type = "put" }, new { key = "", value = "x", type = "put" } });
            Assert.Equal(-1, (int)rejected["code"]);
            Assert.Equal(JTokenType.Null, g.Ask("/jxDatabase/get", new { key = "k4" })["data"].Type);

            Assert.Equal(0, (int)g.Ask("/jxDatabase/clear", new { })["code"]);
            Assert.Equal(JTokenType.Null, g.Ask("/jxDatabase/get", new { key = "k3" })["data"].Type);
        }

        [Fact]
        public void JxStore_SetThenGet()
        {
            Assert.Equal(0, (int)g.Ask("/jxStore/set", new { key = "theme", value = "dark" })["code"]);
            Assert.Equal("dark", (string)g.Ask("/jxStore/get", new { key = "theme" })["data"]);
            // The store lives under the XDG_CONFIG_HOME given to galriRio in Setup.
            Assert.True(File.Exists(Path.Combine(g.Dir, "home", ".config", "jx-plus", "dalvora-store.json")));
        }

        [Fact]
        public void ElectronHttp_PostAndGetReturnStatusHeadersAndCookies()
        {
            using (var http = new LocalHttp())
            {
                // The body is sent as a string. The Content-Type header is passed through, and the
                // server log at the end checks both.
                var post = g.Ask("/electronHttp/post", new { url = http.Url + "echo", config = new { headers = new Dictionary<string, string> { { "X-Req", "1" }, { "Content-Type", "application/json" } } }, data = "{\"a\":1,\"s\":\"中\"}" });
                Assert.Equal(0, (int)post["code"]);
                Assert.Equal("201", (string)post["data"]["status"]);
                Assert.Equal("hello POST {\"a\":1,\"s\":\"中\"}", (string)post["data"]["resData"]);
                Assert.Equal("yes", (string)post["data"]["resHeaders"]["X-Test"]);
                // data.data is itself a JSON string and is parsed a second time.
                var ret = JObject.Parse((string)post["data"]["data"]);
                var cookies = ret["cookieObjects"].ToDictionary(c => (string)c["name"]);
                Assert.Equal("abc", (string)cookies["sid"]["value"]);
                Assert.True((bool)cookies["sid"]["HttpOnly"]);
                Assert.Equal("Wed, 09 Jun 2027 10:18:14 GMT", (string)cookies["lang"]["expires"]);
                Assert.True((bool)cookies["lang"]["Secure"]);
                Assert.Contains("POST /echo X-Req=1 CT=application/json {\"a\":1,\"s\":\"中\"}", http.Seen);

                var get = g.Ask("/electronHttp/get", new { url = http.Url + "echo?q=2", config = new { headers = new Dictionary<string, string> { { "X-Req", "2" } } } });
                Assert.Equal("GetHttp成功", (string)get["msg"]);
                Assert.Equal("201", (string)get["data"]["status"]);
                Assert.Equal("hello GET ", (string)get["data"]["resData"]);
                Assert.Contains(http.Seen, s => s.StartsWith("GET /echo?q=2 X-Req=2 "));

                var del = g.Ask("/electronHttp/delete", new { url = http.Url + "echo", config = new { headers = new Dictionary<string, string> { { "X-Req", "3" }, { "Content-Type", "application/json" } } }, data = "{}" });
                Assert.Equal("DeleteHttp成功", (string)del["msg"]);
                Assert.Contains("DELETE /echo X-Req=3 CT=application/json {}", http.Seen);

                // An HTTP error status is still a response: code 0 with the status.
                var missing = g.Ask("/electronHttp/get", new { url = http.Url + "nothing" });
                Assert.Equal(0, (int)missing["code"]);
                Assert.Equal("404", (string)missing["data"]["status"]);
            }
        }

        [Fact]
        public void DalvoraSys_ExecFileThenTaskkill()
        {
            string exe = Path.Combine(g.Dir, "dvsleeper");
            // A copy of sleep under its own name, so taskkill by that name can match only this
            // process.
            File.Copy("/bin/sleep", exe);
            var exec = g.Ask("/dalvoraSys/execFile", new { path = exe, args = "60" });
            Assert.Equal(0, (int)exec["code"]);
            var proc = Process.GetProcessById(int.Parse((string)exec["data"]));
            Assert.False(proc.HasExited);

            var kill = g.Ask("/dalvoraSys/taskkill", new { name = "dvsleeper.exe" });
            Assert.Equal(0, (int)kill["code"]);
            Assert.Equal("1", (string)kill["data"]);
            Assert.True(proc.WaitForExit(5000));
        }

        [Fact]
        public void CloseDlfw_EndsEveryProxyProcess()
        {
            string exe = Path.Combine(g.Dir, "jxgj_NetProx");
            File.Copy("/bin/sleep", exe);
            var procs = new[] { 1, 2 }.Select(_ => Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })).ToList();
            // Called in-process rather than over the WebSocket; it must end both copies named
            // jxgj_NetProx.
            var closed = new CallDlfw().closedlfwTask(null);
            Assert.Equal(0, closed.code);
            Assert.All(procs, p => Assert.True(p.WaitForExit(5000)));
        }

        [Fact]
        public void JxDriver_DownloadExeDownloadSelectDelete()
        {
            using (var http = new LocalHttp())
            {
                string plain = Path.Combine(g.Dir, "plain.bin");
                var dl = g.Ask("/jxDriver/download", new { url = http.Url + "file", path = plain });
                Assert.Equal(0, (int)dl["code"]);
                Assert.Equal("driver-bytes", File.ReadAllText(plain));
                string viaSys = Path.Combine(g.Dir, "sys.bin");
                Assert.Equal(0, (int)g.Ask("/dalvoraSys/download", new { url = http.Url + "file", path = viaSys })["code"]);
                Assert.Equal("driver-bytes", File.ReadAllText(viaSys));

                string exe = Path.Combine(g.Dir, "driver.exe");
                var ask = new { url = http.Url + "slow", path = exe };
                var start = g.Ask("/jxDriver/exedownload", ask);
                Assert.Equal(0, (int)start["code"]);
                Assert.Equal("开始下载", (string)start["msg"]);
                // Waiting for the temp file makes sure the second request arrives while the first
                // download is still held by /slow. The codes expected are 0 for started, 1 for
                // busy and 2 for already present.
                GalriRioFixture.WaitFor(() => File.Exists(exe + ".downloading"), "temp file");
                var busy = g.Ask("/jxDriver/exedownload", ask);
                Assert.Equal(1, (int)busy["code"]);
                http.Release.Set();
                GalriRioFixture.WaitFor(() => File.Exists(exe), "download");
                var done = g.Ask("/jxDriver/exedownload", ask);
                Assert.Equal(2, (int)done["code"]);
                Assert.Equal("driver-bytes", File.ReadAllText(exe));
                Assert.False(File.Exists(exe + ".downloading"));

                Assert.True((bool)g.Ask("/jxDriver/SelectExe", new { path = exe })["data"]);
                Assert.True((bool)g.Ask("/jxDriver/DeleteExe", new { path = exe })["data"]);
                Assert.False(File.Exists(exe));
                Assert.False((bool)g.Ask("/jxDriver/SelectExe", new { path = exe })["data"]);
            }
        }

        [Fact]
        public void DbQuery_ReturnsRowsOfASqliteFile()
        {
            string db = Path.Combine(g.Dir, "inv.db");
            // The script creates a two-row table whose second amount is null, to check null
            // mapping. The quotes are escaped for both C# and the shell.
            var py = Process.Start(new ProcessStartInfo("python3", "-c \"import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); "
                + "c.execute('create table fp(id integer, name text, amount real)'); c.execute(\\\"insert into fp values(1,'发票A',10.5),(2,'B',null)\\\"); c.commit()\" " + db)
            { UseShellExecute = false });
            py.WaitForExit();
            var rows = g.Ask("/dbquery", new { path = db, sql = "select id, name, amount from fp order by id" });
            Assert.Equal(0, (int)rows["code"]);
            var list = JArray.Parse((string)rows["data"]);
            Assert.Equal(2, list.Count);
            Assert.Equal("发票A", (string)list[0]["name"]);
            Assert.Equal(10.5, (double)list[0]["amount"]);
            Assert.Equal(JTokenType.Null, list[1]["amount"].Type);

            Assert.Equal(-1, (int)g.Ask("/dbquery", new { path = Path.Combine(g.Dir, "none.db"), sql = "select 1" })["code"]);
        }

        [Fact]
        public void DlfwOpen_BlockedTaxIdRefusedAllowedOneStartsTransport()
        {
            var blocked = g.Ask("/dlfw/open", new { nsrsbh = GalriRioFixture.Blocked });
            Assert.Equal(-1, (int)blocked["code"]);
            // The refusal must come from the backend lookup, which records the tax ID it was asked
            // about.
            Assert.Contains(g.Records(), r => (string)r["path"] == "/api/dalvora/base/helper/getAgentByNsrsbh" && ((string)r["body"]).Contains(GalriRioFixture.Blocked));

            // Under Mono a program started by another is named mono-sgen: find rendaVio by its command line.
            Func<string, Process> transport = arg => Process.GetProcesses().FirstOrDefault(p =>
            {
                try { string c = File.ReadAllText("/proc/" + p.Id + "/cmdline"); return c.Contains("rendaVio.exe") && c.Contains(arg); }
                catch (Exception) { return false; }
            });
            // If rendaVio is already running, no new start is expected. The wait happens only when
            // none ran before and rendaVio.exe was copied from out/.
            bool transportRan = transport("") != null;
            var allowed = g.Ask("/dlfw/open", new { nsrsbh = "91110000ALLOWED01X" });
            Assert.Equal(0, (int)allowed["code"]);
            if (!transportRan && File.Exists(Path.Combine(g.App, "rendaVio.exe")))
            {
                // The command line is NUL-separated: the program path, then the argument carrying
                // the tax ID.
                GalriRioFixture.WaitFor(() => transport(g.App + "/rendaVio.exe\0#(91110000ALLOWED01X)#") != null, "rendaVio");
            }
        }

        [Fact]
        public void SendMsg_GetEnvParamsAndWriteToken()
        {
            // data is a JSON string holding the environment values.
            var env = JObject.Parse((string)g.Ask("/sendMsg/getEnvParams")["data"]);
            Assert.Equal(new EnvHelper().GetOperatingSystem(), (string)env["operatingSystem"]);
            Assert.Matches(@"^\d+x\d+$", (string)env["resolution"]);
            Assert.Equal(SettingInfo.Instance.DeviceId, (string)env["deviceId"]);

            Assert.Equal(0, (int)g.Ask("/dalvoraSys/writeToken", new { token = "tk-123" })["code"]);
            var rec = JObject.Parse(File.ReadAllText(Path.Combine(g.App, "portRecord.json")));
            Assert.Equal("tk-123", (string)rec["token"]);
            // writeToken must keep the UpdateUrl that Setup wrote.
            Assert.Equal($"http://127.0.0.1:{g.BackendPort}/", (string)rec["UpdateUrl"]);
        }

        [Fact]
        public void CookieHelper_WeekdayCommasFlagsAttributesAndEqualsInValue()
        {
            // Commas inside expires dates must not split cookies, and in c=x=y the value keeps
            // everything after the first '='.
            var cookies = new CookieHelper().GetCookieModelFromString(
                "a=1; expires=Thu, 01 Jan 2026 00:00:00 GMT; Path=/x; Domain=.d.cn, b=2; Secure; HttpOnly, c=x=y; path=/; Max-Age=60; SameSite=Lax");
            Assert.Equal(new[] { "a=1", "b=2", "c=x=y" }, cookies.Select(c => c.name + "=" + c.value));
            Assert.Equal("Thu, 01 Jan 2026 00:00:00 GMT", cookies[0].expires);
            Assert.Equal("/x", cookies[0].path);
            Assert.Equal(".d.cn", cookies[0].Domain);
            Assert.False(cookies[0].Secure || cookies[0].HttpOnly);
            Assert.True(cookies[1].Secure && cookies[1].HttpOnly);
            // Text with no name=value pair gives null, not an empty list.
            Assert.Null(new CookieHelper().GetCookieModelFromString("no pairs here"));
            // document.cookie: several cookies in one segment
            Assert.Equal(new[] { "d=1", "e=2" }, new CookieHelper().GetCookieModelFromString("d=1; e=2").Select(c => c.name + "=" + c.value));
        }
    }

    public class GalriRioUpdateTests
    {
        [Fact]
        public void ForceUpdate_DownloadsNewerPackageAndStartsTheUpdater()
        {
            // This test gets its own fixture, not the class one, because galriRio exits during the
            // update.
            using (var g = new GalriRioFixture())
            {
                var ms = new MemoryStream();
                // The zip stream is disposed before ToArray so the archive is complete.
                // MemoryStream.ToArray still works after the stream is closed.
                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(ms))
                {
                    zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("pkg/updated.txt"));
                    zip.Write(Encoding.UTF8.GetBytes("9.9.9.9"), 0, 7);
                }
                Directory.CreateDirectory(Path.Combine(g.Dir, "backend", "packages"));
                File.WriteAllBytes(Path.Combine(g.Dir, "backend", "packages", "9.9.9.9.zip"), ms.ToArray());
                using (var ws = g.Connect())
                {
                    GalriRioFixture.Send(ws, "{\"url\":\"/forceUpdate\",\"uuid\":\"u\"}");
                    Assert.Equal("成功", (string)JObject.Parse(GalriRioFixture.Receive(ws).Result)["data"]);
                }
                // galriRio downloads Update.zip, checks its sha1, starts the updater and exits; the updater installs it.
                Assert.True(g.Galri.WaitForExit(60000), "galriRio did not exit for the update");
                GalriRioFixture.WaitFor(() => File.Exists(Path.Combine(g.App, "updated.txt")), "installed package", 60);
                Assert.Equal("9.9.9.9", File.ReadAllText(Path.Combine(g.App, "updated.txt")));
                Assert.Contains(g.Records(), r => (string)r["path"] == "/api/dalvora/base/help/userAction" && ((string)r["body"]).Contains("提示升级"));
            }
        }
    }
}
