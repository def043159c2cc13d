using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DalvoRaHelperUpdate;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The updater ends with Environment.Exit inside Frm_Upd's constructor, so its install and download paths run
    /// as the real DalvoRaHelperUpdate.exe from a temp copy of out/ with its own portRecord.json.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "updtest-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _started = new List<Process>();
        private string App => Path.Combine(_dir, "app");

        public void Dispose()
        {
            foreach (var p in _started) { try { p.Kill(); p.WaitForExit(); } catch (Exception) { } }
            Directory.Delete(_dir, true);
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Zip of (name, text) entries; a name ending in "/" is a directory entry.</summary>
        private static byte[] Zip(params string[] namesAndTexts)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipOutputStream(ms))
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                    byte[] b = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                    zip.Write(b, 0, b.Length);
                }
            }
            return ms.ToArray();
        }

        /// <summary>Copy of out/ (without the programs it would start) at Version 1.0.0.0 and an old UpdateVersion.</summary>
        private void CopyApp(string updateUrl)
        {
            Directory.CreateDirectory(App);
            foreach (string f in Directory.GetFiles(Path.Combine(GalriRioFixture.Root, "out")))
                if (!f.EndsWith("galriRio.exe") && !f.EndsWith("rendaVio.exe"))
                    File.Copy(f, Path.Combine(App, Path.GetFileName(f)));
            var rec = JObject.Parse(File.ReadAllText(Path.Combine(App, "portRecord.json")));
            rec["Version"] = "1.0.0.0";
            rec["UpdateVersion"] = "0.9.0.0";
            rec["UpdateUrl"] = updateUrl;
            File.WriteAllText(Path.Combine(App, "portRecord.json"), rec.ToString());
            File.WriteAllText(Path.Combine(App, "changed.txt"), "old");
        }

        private int RunUpdater(string args)
        {
            var p = Process.Start(new ProcessStartInfo("mono", "DalvoRaHelperUpdate.exe " + args)
            { WorkingDirectory = App, UseShellExecute = false });
            _started.Add(p);
            Assert.True(p.WaitForExit(60000), "updater did not exit");
            return p.ExitCode;
        }

        private string Backend(string dir)
        {
            int port = FreePort();
            _started.Add(Process.Start(new ProcessStartInfo("python3", $"\"{GalriRioFixture.Root}/stubs/backend/backend.py\" --port {port} --dir \"{dir}\"")
            { UseShellExecute = false }));
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return "http://127.0.0.1:" + port + "/"; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new Exception("backend stand-in did not start");
        }

        private static List<string> Actions(string recordsJson) =>
            JArray.Parse(recordsJson).Select(r => (string)JObject.Parse((string)JObject.Parse((string)r["body"])["userAction"])["action"]).ToList();

        [Fact]
        public void Install_UpdateZipFolderIsCopiedIntoAppFolderAndCleanedUp()
        {
            CopyApp("http://127.0.0.1:1/");
            File.WriteAllBytes(Path.Combine(App, "Update.zip"),
                Zip("pkg/", "", "pkg/changed.txt", "new", "pkg/sub/b.txt", "b", "top.txt", "root level"));

            Assert.Equal(0, RunUpdater("1.0.0.0 0"));

            Assert.Equal("new", File.ReadAllText(Path.Combine(App, "changed.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(App, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(App, "top.txt")));      // only the package's folders are installed
            Assert.False(Directory.Exists(Path.Combine(App, "pkg")));     // a folder's contents land in the app folder
            Assert.False(File.Exists(Path.Combine(App, "Update.zip")));
            Assert.False(Directory.Exists(Path.Combine(App, "UnZipTmp")));
            string asmVersion = AssemblyName.GetAssemblyName(Path.Combine(App, "DalvoRaHelperUpdate.exe")).Version.ToString();
            Assert.Equal(asmVersion, (string)JObject.Parse(File.ReadAllText(Path.Combine(App, "portRecord.json")))["UpdateVersion"]);
        }

        [Fact]
        public void Install_AFailedExtractionOrCopyIsNotReportedInstalled()
        {
            CopyApp("http://127.0.0.1:1/");
            string rec = Path.Combine(App, "portRecord.json"), update = Path.Combine(App, "Update.zip");

            // An archive cut short after its first entry: nothing of it is installed.
            byte[] zip = Zip("pkg/changed.txt", "new", "pkg/big.txt", string.Concat(Enumerable.Range(0, 4000).Select(_ => Guid.NewGuid().ToString())));
            File.WriteAllBytes(update, zip.Take(zip.Length / 2).ToArray());
            Assert.Equal(0, RunUpdater("1.0.0.0 0"));
            Assert.Equal("old", File.ReadAllText(Path.Combine(App, "changed.txt")));
            Assert.True(File.Exists(update));
            Assert.Equal("0.9.0.0", (string)JObject.Parse(File.ReadAllText(rec))["UpdateVersion"]);

            // A package folder where the app folder holds a file of that name: the copy fails, the update is kept.
            Directory.Delete(Path.Combine(App, "UnZipTmp"), true);
            File.WriteAllText(Path.Combine(App, "sub"), "a file");
            File.WriteAllBytes(update, Zip("pkg/sub/b.txt", "b"));
            Assert.Equal(0, RunUpdater("1.0.0.0 0"));
            Assert.True(File.Exists(update));
            Assert.Equal("0.9.0.0", (string)JObject.Parse(File.ReadAllText(rec))["UpdateVersion"]);
        }

        [Fact]
        public void Unzip_CreatesDirectoryEntriesAndSkipsEntriesLeavingTheTarget()
        {
            string target = Path.Combine(_dir, "t");
            Directory.CreateDirectory(_dir);
            string zip = Path.Combine(_dir, "u.zip");
            File.WriteAllBytes(zip, Zip("d/empty/", "", "d/a.txt", "A", "../escape.txt", "x", "../t2/x.txt", "x", "d/../../escape2.txt", "x", "root.txt", "R"));

            new UnzipHelper().Unzip(zip, target);

            Assert.True(Directory.Exists(Path.Combine(target, "d", "empty")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(target, "d", "empty")));
            Assert.Equal("A", File.ReadAllText(Path.Combine(target, "d", "a.txt")));
            Assert.Equal("R", File.ReadAllText(Path.Combine(target, "root.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "escape.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "escape2.txt")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "t2")));      // a sibling whose name starts like the target
        }

        [Fact]
        public void CompensationDownload_InstallsAVerifiedPackageAndDeletesAMismatch()
        {
            string d = Path.Combine(_dir, "backend");
            Directory.CreateDirectory(Path.Combine(d, "packages"));
            File.WriteAllBytes(Path.Combine(d, "packages", "1.0.1.0.zip"), Zip("pkg/changed.txt", "new"));
            string backend = Backend(d);

            // Good package: listed by the stand-in, downloaded, sha1 checked, installed.
            CopyApp(backend);
            Assert.Equal(0, RunUpdater(""));
            Assert.Equal("new", File.ReadAllText(Path.Combine(App, "changed.txt")));
            Assert.False(File.Exists(Path.Combine(App, "Update.zip")));
            Assert.Equal(new[] { "开始", "检查新版本", "补偿成功" }, Actions(new WebClient().DownloadString(backend + "records")));

            // Listing whose sha1 is not the file's: the download is deleted and nothing is installed.
            Directory.Delete(App, true);
            var listener = new HttpListener();
            string listed = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(listed);
            listener.Start();
            var actions = new List<string>();
            listener.BeginGetContext(Answer, null);
            void Answer(IAsyncResult ar)
            {
                HttpListenerContext ctx;
                try { ctx = listener.EndGetContext(ar); } catch (Exception) { return; }
                listener.BeginGetContext(Answer, null);
                string reply = "{\"code\":0}";
                if (ctx.Request.HttpMethod == "POST")
                    lock (actions) actions.Add(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                else
                    reply = "{\"status\":\"200\",\"code\":\"0\",\"data\":{\"url\":\"" + backend + "packages/1.0.1.0.zip\",\"sha1\":\"" + new string('0', 40) + "\"}}";
                byte[] b = Encoding.UTF8.GetBytes(reply);
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
            try
            {
                CopyApp(listed);
                Assert.Equal(0, RunUpdater(""));
            }
            finally { listener.Close(); }
            Assert.Equal("old", File.ReadAllText(Path.Combine(App, "changed.txt")));
            Assert.False(File.Exists(Path.Combine(App, "Update.zip")));
            Assert.Equal("0.9.0.0", (string)JObject.Parse(File.ReadAllText(Path.Combine(App, "portRecord.json")))["UpdateVersion"]);
            lock (actions) Assert.Equal(new[] { "开始", "检查新版本", "升级文件校验失败" },
                Actions(new JArray(actions.Select(a => new JObject { ["body"] = a })).ToString()));
        }
    }
}
