using System;
using System.IO;
using System.Windows.Forms;
using dalvoraHelperCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dalvoraHelperCommon
{
    public class SystemInfo
    {
        /// <summary>
        /// Lazy's default mode runs the constructor once on first access. If it throws, for example
        /// because portRecord.json is missing, the exception is cached and every later Instance
        /// access rethrows it.
        /// </summary>
        private static readonly System.Lazy<SystemInfo> _instance = new System.Lazy<SystemInfo>(() => new SystemInfo());
        public static SystemInfo Instance => _instance.Value;


        private SystemInfo()
        {
            // There is no catch here, unlike the updater's readers; a missing or malformed file
            // fails construction.
            using (var file = File.OpenText(Application.StartupPath + "/portRecord.json"))
            {
                var o = (JObject)JToken.ReadFrom(new JsonTextReader(file));
                // Keys are matched case-sensitively and differ from the property names
                // ("mainport", "isDriverInstalled", "GetUSBDevice"); an absent key gives 0 or an
                // empty string.
                MainPort = o.ContainsKey("mainport") ? o["mainport"].ToObject<int>() : 0;
                UpdateUrl = o.ContainsKey("UpdateUrl") ? o["UpdateUrl"].ToObject<string>() : string.Empty;
                jxHelperVersion = o.ContainsKey("Version") ? o["Version"].ToObject<string>() : string.Empty;
                UpdateVersion = o.ContainsKey("UpdateVersion") ? o["UpdateVersion"].ToObject<string>() : string.Empty;
                CheckTime = o.ContainsKey("CheckTime") ? o["CheckTime"].ToObject<int>() : 0;
                UpdateTime = o.ContainsKey("UpdateTime") ? o["UpdateTime"].ToObject<int>() : 0;

                Restart = o.ContainsKey("Restart") ? o["Restart"].ToObject<int>() : 0;
                EditReg = o.ContainsKey("EditReg") ? o["EditReg"].ToObject<int>() : 0;
                TaxpayerId = o.ContainsKey("TaxpayerId") ? o["TaxpayerId"].ToObject<string>() : string.Empty;
                TaxNo = o.ContainsKey("TaxNo") ? o["TaxNo"].ToObject<string>() : string.Empty;
                OrgName = o.ContainsKey("OrgName") ? o["OrgName"].ToObject<string>() : string.Empty;
                DriverInstalled = o.ContainsKey("isDriverInstalled") ? o["isDriverInstalled"].ToObject<int>() : 0;
                USBDevice = o.ContainsKey("GetUSBDevice") ? o["GetUSBDevice"].ToObject<int>() : 0;

                ExplorerUrl = o.ContainsKey("explorerUrl") ? o["explorerUrl"].ToObject<string>() : string.Empty;
                ExeDownloadUrl = o.ContainsKey("exeDownloadUrl") ? o["exeDownloadUrl"].ToObject<string>() : string.Empty;
                NetDownloadUrl = o.ContainsKey("NetDownloadUrl") ? o["NetDownloadUrl"].ToObject<string>() : string.Empty;
            }

            // These values are captured once at construction and never refreshed.
            var h = new EnvHelper();
            LocalIP = h.GetLocalIP();
            CPUID = h.GetCPUID();
            UUID = h.GetUUID();
            Resolution = h.GetResolution();
            SystemOperating = h.GetOperatingSystem();

            // This matches the path Frm_Upd checks for Update.zip when both run from the same
            // directory.
            ZipPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "Update.zip";
            UpdZipPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "UpdUpdate.zip";

            NetStatus = 0;
        }

        public int MainPort { get; private set; }
        public string jxHelperVersion { get; private set; }
        public string UpdateUrl { get; private set; }
        public string UpdateVersion { get; private set; }
        /// <summary>
        /// Public setters change only the in-memory value; nothing here writes back to
        /// portRecord.json.
        /// </summary>
        public int CheckTime { get; set; }
        private int UpdateTime { get; set; }
        public int Restart { get; set; }

        private int EditReg { get; set; }
        public string TaxpayerId { get; set; }
        public string TaxNo { get; set; }
        public string OrgName { get; set; }
        public int DriverInstalled { get; set; }
        public int USBDevice { get; set; }
        public string ExplorerUrl { get; private set; }
        private string ExeDownloadUrl { get; set; }
        public string NetDownloadUrl { get; private set; }

        public string ZipPath { get; set; }
        public string UpdZipPath { get; set; }

        public string LocalIP { get; private set; }
        public string CPUID { get; private set; }
        public string UUID { get; private set; }
        public string Resolution { get; private set; }
        public string SystemOperating { get; private set; }

        /// <summary>
        /// 终端标识：本机保存的设备号
        /// </summary>
        public string TerminalId => SettingInfo.Instance.DeviceId;

        public int NetStatus { get; set; }
        /// <summary>
        /// This stays null until assigned elsewhere.
        /// </summary>
        public Version NetVersion { get; set; }
    }
}
