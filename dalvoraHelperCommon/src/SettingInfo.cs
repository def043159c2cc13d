/*
 * Holds the program's persisted settings as a lazily created singleton backed by setting.json
 * under the common application data folder. The first access loads the file or creates it. A
 * missing device id is generated once through EnvHelper.GetDeviceId and saved, which keeps the id
 * stable across runs. The Change methods update the in-memory Settings and, except for
 * ChangeTaxNo, rewrite the whole file through InitFile.
 */
using System;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Security.AccessControl;

namespace dalvoraHelperCommon
{
    public class SettingInfo
    {
        /// <summary>
        /// Lazy's default mode runs the constructor once even under concurrent access. If the
        /// constructor throws, every later access to Instance rethrows the same exception.
        /// </summary>
        private static readonly Lazy<SettingInfo> _instance =
            new Lazy<SettingInfo>(() => new SettingInfo());

        private readonly Settings _settings;
        private readonly string programDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static SettingInfo Instance
        {
            get => _instance.Value;
        }

        public string DeviceId
        {
            get => _settings.DeviceId;
        }

        public string Nsrsbh
        {
            get => _settings.Nsrsbh;
        }

        public int SetupCount
        {
            get => _settings.SetupCountNew;
        }

        private readonly string settingFolder;
        private readonly string settingPath;

        private SettingInfo()
        {
            settingFolder = Path.Combine(programDataFolderPath, "DalvoRaHelper");
            settingPath = Path.Combine(settingFolder, "setting.json");

            try
            {
                Directory.CreateDirectory(settingFolder);

                if (File.Exists(settingPath))
                {
                    // FileShare.ReadWrite lets the file be read while another process holds it
                    // open.
                    using (var fs = new FileStream(settingPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string json = sr.ReadToEnd();
                        _settings = JsonConvert.DeserializeObject<Settings>(json);
                        // JSON that deserializes to null is replaced by default settings rather
                        // than failing.
                        if (_settings == null)
                        {
                            _settings = new Settings();
                        }
                        if (string.IsNullOrEmpty(_settings.DeviceId))
                        {
                            _settings.DeviceId = InitDeviceId();
                            // The read handle must be released before InitFile, because
                            // File.Create opens the same path for writing.
                            sr.Close();
                            InitFile();
                        }
                    }
                }
                else
                {
                    _settings = new Settings();
                    _settings.DeviceId = InitDeviceId();
                    _settings.Nsrsbh = string.Empty;
                    _settings.SetupCountNew = 0;
                    InitFile();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void InitFile()
        {

            string json = JsonConvert.SerializeObject(_settings);
            // File.Create truncates and rewrites the whole file, and WriteThrough asks for the
            // write to reach the disk before returning.
            using (Stream s = File.Create(settingPath, 64 * 1024, FileOptions.WriteThrough)) //64k
            using (TextWriter tw = new StreamWriter(s, Encoding.UTF8))
            {
                tw.Write(json);
            }

            try
            {
                FileInfo fileInfo = new FileInfo(settingPath);
                FileSecurity fileSecurity = fileInfo.GetAccessControl();
                // Grants full control to the Everyone and Users groups so other accounts on the
                // machine can rewrite the file. A failure here is only logged, and the JSON
                // already written stays.
                fileSecurity.AddAccessRule(new FileSystemAccessRule("Everyone", FileSystemRights.FullControl, AccessControlType.Allow));
                fileSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));
                fileInfo.SetAccessControl(fileSecurity);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog($"设置setting.json文件权限异常", ex);
            }

        }

        public void ChangeSetupCount(int SetupCount)
        {
            // Only counts of 5 or less are stored and saved. Larger values are ignored without
            // notice.
            if (SetupCount <= 5)
            {
                _settings.SetupCountNew = SetupCount;
                InitFile();
            }
        }

        /// <summary>
        /// 修改nsrsbh
        /// </summary>
        /// <param name="nsrsbh"></param>
        public void ChangeNsrsbh(string nsrsbh)
        {
            // Empty values and values equal to the current one are ignored, which avoids needless
            // file rewrites.
            if (!string.IsNullOrEmpty(nsrsbh) && nsrsbh != _settings.Nsrsbh)
            {
                _settings.Nsrsbh = nsrsbh;
                InitFile();
            }
        }

        private string InitDeviceId()
        {
            EnvHelper env = new EnvHelper();
            return env.GetDeviceId();
        }

        public void ChangeTaxNo(string taxNo)
        {
            // Changes memory only. The value reaches the file only when a later change calls
            // InitFile.
            _settings.Nsrsbh = taxNo;
        }

        /// <summary>
        /// Json.NET maps the JSON keys to these property names, so the file stores the count under
        /// "SetupCountNew".
        /// </summary>
        private class Settings
        {
            public string DeviceId { get; set; }

            public int SetupCountNew { get; set; }

            public string Nsrsbh { get; set; } = string.Empty;
        }
    }
}
