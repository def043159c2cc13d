using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// rendaVio.exe started from a temp copy of out/ with a tax id on its command line, so it registers and
    /// connects to mosquitto as the program does; events are published with tools/send_event.py and ask for
    /// URLs of a local HttpListener; the replies are read from the backend stand-in's /records.
    /// </summary>
    public class RendaVioFixture : IDisposable
    {
        public const string Backend = "http://127.0.0.1:18080/";
        public const string TaxId = "91110000RVTEST01X";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "rendaVioTest" + Guid.NewGuid().ToString("N"));
        public readonly string ListenerUrl;
        public readonly string TerminalId;
        public readonly JObject Registration;
        /// <summary>Requests the listener got: "METHOD path|X-Test header|body".</summary>
        public readonly ConcurrentQueue<string> Hits = new ConcurrentQueue<string>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Process _program;
        private int _slowCalls;

        public RendaVioFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ListenerUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(ListenerUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            GalriRioFixture.CopyOut(Dir);
            int before = Records().Count;
            var psi = new ProcessStartInfo("mono", "rendaVio.exe \"#(" + TaxId + ")#\"")
            { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _program = Process.Start(psi);
            _program.BeginOutputReadLine();
            _program.BeginErrorReadLine();

            Registration = WaitFor(() => Records().Skip(before).Select(r => (JObject)r)
                .FirstOrDefault(r => (string)r["path"] == "/api/dalvora/base/transport/mqttConnect"), "mqttConnect");
            TerminalId = (string)JObject.Parse((string)Registration["body"])["terminalId"];
            string log = Path.Combine(Dir, "Logs", "info.log");
            WaitFor(() => File.Exists(log) && ReadShared(log).Contains("MQTT连接成功") ? "" : null, "MQTT connection");
            Thread.Sleep(1000); // the subscription follows the connection
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => { try { Answer(ctx); } catch (Exception) { } });   // also after the listener closed
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            string path = ctx.Request.Url.AbsolutePath;
            Hits.Enqueue(ctx.Request.HttpMethod + " " + path + "|" + ctx.Request.Headers["X-Test"] + "|" + body);
            if (path.StartsWith("/always-slow"))
                Thread.Sleep(3000);
            else if (path == "/slow" && Interlocked.Increment(ref _slowCalls) == 1)
                Thread.Sleep(5000);
            ctx.Response.StatusCode = path == "/echo" ? 201 : 200;
            byte[] answer = Encoding.UTF8.GetBytes("echo:" + body);
            ctx.Response.OutputStream.Write(answer, 0, answer.Length);
            ctx.Response.Close();
        }

        public static JArray Records()
        {
            using var web = new WebClient { Encoding = Encoding.UTF8 };
            return JArray.Parse(web.DownloadString(Backend + "records"));
        }

        /// <summary>The eventReply bodies the backend stand-in recorded for this message id.</summary>
        public static JObject[] Replies(string id) => Records()
            .Where(r => (string)r["path"] == "/api/dalvora/base/transport/eventReply")
            .Select(r => JObject.Parse((string)r["body"])).Where(b => (string)b["id"] == id).ToArray();

        public static T WaitFor<T>(Func<T> probe, string what, int seconds = 20) where T : class
        {
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            {
                T value = probe();
                if (value != null) return value;
            }
            throw new TimeoutException("waited in vain for " + what);
        }

        private static string ReadShared(string path)
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(s).ReadToEnd();
        }

        public void Publish(string id, string url, string options = "")
        {
            string args = "tools/send_event.py --terminal " + TerminalId + " --id " + id + " --url " + url + " " + options;
            var p = Process.Start(new ProcessStartInfo("python3", args) { WorkingDirectory = GalriRioFixture.Root, UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        public void Dispose()
        {
            try { _program.Kill(); } catch (Exception) { }
            _listener.Close();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    public class RendaVioTests : IClassFixture<RendaVioFixture>
    {
        private readonly RendaVioFixture _f;

        public RendaVioTests(RendaVioFixture fixture) => _f = fixture;

        private static string NewId() => "t" + Guid.NewGuid().ToString("N");

        [Fact]
        public void ProxyRequest_RunsOnThisMachineAndRepliesToTheBackend()
        {
            Assert.Equal(RendaVioFixture.TaxId, (string)JObject.Parse((string)_f.Registration["body"])["nsrsbh"]);
            string id = NewId();
            _f.Publish(id, _f.ListenerUrl + "echo", "--gzip --method POST --header X-Test:42 --body a=1");
            JObject reply = RendaVioFixture.WaitFor(() => RendaVioFixture.Replies(id).FirstOrDefault(), "the reply");
            Assert.Equal(201, (int)reply["status"]);
            Assert.Equal("echo:a=1", (string)reply["body"]);
            Assert.Contains("POST /echo|42|a=1", _f.Hits);
        }

        [Fact]
        public void ProxyRequest_ToAClosedPort_RepliesStatusZero()
        {
            string id = NewId();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _f.Publish(id, "http://127.0.0.1:" + port + "/");
            JObject reply = RendaVioFixture.WaitFor(() => RendaVioFixture.Replies(id).FirstOrDefault(), "the reply");
            Assert.Equal(0, (int)reply["status"]);
            Assert.False(string.IsNullOrEmpty((string)reply["body"]));
        }

        [Fact]
        public void SameMessageIdTwice_RunsOnce()
        {
            string id = NewId(), marker = NewId();
            _f.Publish(id, _f.ListenerUrl + "once/" + id);
            RendaVioFixture.WaitFor(() => RendaVioFixture.Replies(id).FirstOrDefault(), "the reply");
            _f.Publish(id, _f.ListenerUrl + "once/" + id);
            _f.Publish(marker, _f.ListenerUrl + "once/" + marker);
            RendaVioFixture.WaitFor(() => RendaVioFixture.Replies(marker).FirstOrDefault(), "the marker's reply");
            Thread.Sleep(500);
            Assert.Single(_f.Hits, h => h.StartsWith("GET /once/" + id + "|"));
            Assert.Single(RendaVioFixture.Replies(id));
        }

        [Fact]
        public void RetryStrategy_RunsTheActionAgainAfterATimeoutUpToTheRetryLimit()
        {
            string id = NewId();
            _f.Publish(id, _f.ListenerUrl + "slow", "--strategy retry --retry 1 --timeout 1500 --retry-interval 100 --retry-strategy fixed");
            JObject[] replies = RendaVioFixture.WaitFor(() => RendaVioFixture.Replies(id).Length >= 2 ? RendaVioFixture.Replies(id) : null, "both runs' replies");
            Thread.Sleep(1000);
            Assert.Equal(2, _f.Hits.Count(h => h.StartsWith("GET /slow|")));
            Assert.All(replies, r => Assert.Equal(200, (int)r["status"]));

            // Every run times out: one retry, then no more.
            string always = NewId();
            _f.Publish(always, _f.ListenerUrl + "always-slow/" + always, "--strategy retry --retry 1 --timeout 300 --retry-interval 100 --retry-strategy fixed");
            RendaVioFixture.WaitFor(() => RendaVioFixture.Replies(always).Length >= 2 ? "" : null, "both runs' replies");
            Thread.Sleep(2000);
            Assert.Equal(2, _f.Hits.Count(h => h.StartsWith("GET /always-slow/" + always + "|")));
        }
    }
}
