using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using dalvoraHelperCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        /// <summary>
        /// The MD5 is given as uppercase hex without dashes, the form the sign is compared in.
        /// </summary>
        private static string Md5Upper(string text) =>
            BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");

        [Fact]
        public void GetSign_SignsTimestampFirstThenSortedKeysWithoutNulls()
        {
            // Expected sign: the MD5 of "timestamp=<ts>" first, then the other keys sorted, joined
            // with '&', for example "timestamp=ts&a=1&b=2". The null-valued c is left out of the
            // signed text but stays in the output.
            var signed = JObject.Parse(EnvHelper.getSign("{\"b\":\"2\",\"a\":1,\"c\":null}"));
            string ts = (string)signed["timestamp"];
            Assert.Equal(Md5Upper("timestamp=" + ts + "&a=1&b=2"), (string)signed["sign"]);
            Assert.True(signed.ContainsKey("c"));
            // Empty input signs the timestamp alone.
            var empty = JObject.Parse(EnvHelper.getSign(""));
            Assert.Equal(Md5Upper("timestamp=" + (string)empty["timestamp"]), (string)empty["sign"]);
            // A body that already has a timestamp must throw an ArgumentException or a subclass of
            // it.
            Assert.ThrowsAny<ArgumentException>(() => EnvHelper.getSign("{\"timestamp\":\"1\"}"));

            // A system whose decimal separator is a comma still signs whole milliseconds.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // Only digits are allowed, because under de-DE a fractional millisecond count would be
            // written with a comma.
            try { Assert.Matches("^[0-9]+$", (string)JObject.Parse(EnvHelper.getSign(""))["timestamp"]); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void HashData_KnowsFourAlgorithmsAndRejectsOthers()
        {
            byte[] abc = Encoding.ASCII.GetBytes("abc");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", HashHelper.HashData(abc, "MD5"));
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", HashHelper.HashData(abc, "sha1"));
            Assert.StartsWith("BA7816BF", HashHelper.HashData(abc, "sha256"));
            Assert.StartsWith("DDAF35A1", HashHelper.HashData(abc, "Sha512"));
            // Throws matches the exact type: an unknown algorithm gives a plain Exception, and a
            // null name gives ArgumentNullException.
            Assert.Throws<Exception>(() => HashHelper.HashData(abc, "crc32"));
            Assert.Throws<ArgumentNullException>(() => HashHelper.HashData(abc, null));
        }

        [Fact]
        public void SettingInfo_KeepsDeviceIdAndIgnoresBadChanges()
        {
            var settings = SettingInfo.Instance;
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoRaHelper", "setting.json");
            Assert.Matches("^[0-9a-f]{32}$", settings.DeviceId);
            Assert.Equal(settings.DeviceId, (string)JObject.Parse(File.ReadAllText(file))["DeviceId"]);

            settings.ChangeSetupCount(3);
            // The second change is expected to be ignored, so 3 stays both in memory and under
            // "SetupCountNew" in the file.
            settings.ChangeSetupCount(6);
            Assert.Equal(3, settings.SetupCount);
            Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(file))["SetupCountNew"]);

            settings.ChangeNsrsbh("91110000TEST0001X");
            // An empty tax id must not replace the saved one.
            settings.ChangeNsrsbh("");
            Assert.Equal("91110000TEST0001X", settings.Nsrsbh);
            string saved = File.ReadAllText(file);
            // Setting the same tax id again must not rewrite the file, so the "{}" written here
            // has to survive.
            File.WriteAllText(file, "{}");
            settings.ChangeNsrsbh("91110000TEST0001X");
            Assert.Equal("{}", File.ReadAllText(file));

            // A file without a device id gets one, saved, on first use (a new AppDomain is a first use).
            AppDomain fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                fresh.DoCallBack(() => AppDomain.CurrentDomain.SetData("id", SettingInfo.Instance.DeviceId));
                Assert.Matches("^[0-9a-f]{32}$", (string)fresh.GetData("id"));
                Assert.Equal((string)fresh.GetData("id"), (string)JObject.Parse(File.ReadAllText(file))["DeviceId"]);
            }
            finally
            {
                AppDomain.Unload(fresh);
                File.WriteAllText(file, saved);
            }
        }

        [Fact]
        public void GetPort_SkipsAPortInUse()
        {
            var env = new EnvHelper();
            int first = env.GetPort();
            // The first free port is expected in 13661..13664.
            Assert.InRange(first, 13661, 13664);
            var listener = new TcpListener(IPAddress.Loopback, first);
            listener.Start();
            try
            {
                int next = env.GetPort();   // another program may hold the ports after the first
                Assert.True(next > first && !env.PortInUse(next));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void GetOperatingSystem_ReadsThisMachine()
        {
            string release = File.ReadAllText("/etc/os-release");
            string name = new EnvHelper().GetOperatingSystem();
            Assert.False(string.IsNullOrEmpty(name));
            Assert.Contains("PRETTY_NAME=\"" + name + "\"", release);
        }
    }
}
