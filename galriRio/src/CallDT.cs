/*
 * Reports which tax-device hardware and driver software are present on the machine. Native exports
 * from GetSKSB.dll return counts, serial lists and HID device lists as ANSI strings, and the Task
 * methods wrap these in ResultModel results with code 0, rethrowing any exception.
 * GetSKSBDriverTask combines the native driver flags with installed-version strings found through
 * uninstall registry keys and Version.ini files. GetTaxDiskType classifies the attached devices
 * from a three-digit count string and counts HID entries when that string reports no disk.
 */
namespace galriRio
{
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using dalvoraHelperCommon;

    public class CallDT
    {
        /// <summary>
        /// The IntPtr returns point to null-terminated ANSI text read with Marshal.PtrToStringAnsi;
        /// a null pointer gives a null string, and the Task methods' ToString calls then throw.
        /// </summary>
        [DllImport("GetSKSB.dll")]
        public static extern int GetSKSBType();
        [DllImport("GetSKSB.dll")]
        public static extern IntPtr GetSKSBSN(int type);
        [DllImport("GetSKSB.dll")]
        public static extern int GetSKSBDriver();
        [DllImport("GetSKSB.dll")]
        public static extern IntPtr GetSKSBCount();
        [DllImport("GetSKSB.dll")]
        public static extern IntPtr GetHIDDevices();
        [DllImport("kernel32")]
        private static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);


        public ResultModel.Result<string> GetSKSBTypeTask(object input)
        {
            try
            {
                int SKSBType = GetSKSBType();

                return new ResultModel.Result<string>(0, SKSBType.ToString(), "成功");

            }
            catch (COMException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public ResultModel.Result<string> GetSKSBSNTask(object input)
        {
            try
            {
                dynamic inputData = input;
                // The input needs a member named type that can bind to an int argument; a missing
                // member throws at run time and is rethrown.
                string  strSNList = Marshal.PtrToStringAnsi((IntPtr)GetSKSBSN(inputData.type));
                return new ResultModel.Result<string>(0, strSNList.ToString(), "成功");

            }
            catch (COMException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public ResultModel.Result<ResultModel.DriverModel> GetSKSBDriverTask(object input)
        {
            try
            {
                int driverTaxAdv = 0;
                int driverInvSub = 0;

                int bunDriver=0;
                var driver = GetSKSBDriver();
                // The driver value is treated as two bits: 1 sets driverTaxAdv, 2 sets
                // driverInvSub and 3 sets both. Any value outside 0–3 leaves both at 0.
                switch (driver.ToString())
                {

                    case "0":
                        driverTaxAdv = 0;
                        driverInvSub = 0;
                        break;
                    case "1":
                        driverTaxAdv = 1;
                        driverInvSub = 0;
                        break;
                    case "2":
                        driverTaxAdv = 0;
                        driverInvSub = 1;
                        break;
                    case "3":
                        driverTaxAdv = 1;
                        driverInvSub = 1;
                        break;
                }
                // The uninstall key is looked up under HKCU first and then at the same path under
                // HKLM; on 64-bit systems the Wow6432Node path is used.
                var keyString  = (Environment.Is64BitOperatingSystem
                    ? @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\增值税发票开票软件（税务UKey版）_is1"
                    : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\增值税发票开票软件（税务UKey版）_is1");
                var key = Registry.CurrentUser.OpenSubKey(keyString, false);
                if (key == null)
                {
                    keyString  = (Environment.Is64BitOperatingSystem
                        ? @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\增值税发票开票软件（税务UKey版）_is1"
                        : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\增值税发票开票软件（税务UKey版）_is1");
                    key = Registry.LocalMachine.OpenSubKey(keyString, false);
                }
                string driverTaxAdvHasInstalledVersion;
                if (key != null)
                {
                    var installPath = (string)key.GetValue("InstallLocation");
                    // Version.ini is expected in an SWUKey folder beside the install folder; for
                    // an InstallLocation of C:\A\App\, the path normalizes to
                    // C:\A\SWUKey\Version.ini.
                    var versionPath = new DirectoryInfo(installPath + @"..\").FullName + @"SWUKey\Version.ini";
                    if (File.Exists(versionPath))
                    {
                        var result = new StringBuilder(1024);
                        GetPrivateProfileString("Version", "Version", "0.0.0.0", result, 1024, versionPath);
                        driverTaxAdvHasInstalledVersion = result.ToString();
                    }
                    else
                    {
                        // Falls back to the fixed Program Files location when no Version.ini sits
                        // beside the install folder.
                        versionPath = (Environment.Is64BitOperatingSystem
                            ? @"C:\Program Files (x86)\SWUKey\Version.ini"
                            : @"C:\Program Files\SWUKey\Version.ini");
                        if (File.Exists(versionPath))
                        {
                            var result = new StringBuilder(1024);
                            GetPrivateProfileString("Version", "Version", "0.0.0.0", result, 1024, versionPath);
                            driverTaxAdvHasInstalledVersion = result.ToString();
                        }
                        else
                        {
                            // "0" means no version file was found.
                            driverTaxAdvHasInstalledVersion = "0";
                        }
                    }
                }
                else
                {
                    // When neither hive has the first uninstall entry, a second uninstall key in
                    // HKLM is tried; without it, only the fixed Program Files path is checked.
                    keyString = (Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\SWUKey_SafeToolkit" : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SWUKey_SafeToolkit");
                    key = Registry.LocalMachine.OpenSubKey(keyString, false);
                    if (key == null)
                    {
                        var versionPath = (Environment.Is64BitOperatingSystem
                            ? @"C:\Program Files (x86)\SWUKey\Version.ini"
                            : @"C:\Program Files\SWUKey\Version.ini");
                        if (File.Exists(versionPath))
                        {
                            var result = new StringBuilder(1024);
                            GetPrivateProfileString("Version", "Version", "0.0.0.0", result, 1024, versionPath);
                            driverTaxAdvHasInstalledVersion = result.ToString();
                        }
                        else
                        {
                            driverTaxAdvHasInstalledVersion = "0";
                        }
                    }
                    else if (File.Exists((string) key.GetValue("DisplayIcon")))
                    {
                        var retVal = (string) key.GetValue("DisplayIcon");
                        // Takes the folder by cutting at the last backslash; for example,
                        // C:\T\tool.exe gives C:\T\Version.ini.
                        var iniPath = retVal.Substring(0, retVal.LastIndexOf(@"\")) + @"\Version.ini";

                        if (File.Exists(iniPath))
                        {
                            var result = new StringBuilder(1024);
                            GetPrivateProfileString("Version", "Version", "0.0.0.0", result, 1024, iniPath);
                            driverTaxAdvHasInstalledVersion = result.ToString();
                        }
                        else
                        {
                            driverTaxAdvHasInstalledVersion = "0";
                        }
                    }
                    else
                    {
                        driverTaxAdvHasInstalledVersion = "0";
                    }
                }


                string driverInvSubHasInstalledVersion;
                var watchDataKeyString = (Environment.Is64BitOperatingSystem
                    ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{35B56177-72D0-4939-8842-5CEC331DFB32}"
                    : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{35B56177-72D0-4939-8842-5CEC331DFB32}");
                var watchDataKey = Registry.LocalMachine.OpenSubKey(watchDataKeyString, false);
                if (watchDataKey != null)
                {
                    // The version is used only when DisplayName contains the expected tool name; a
                    // missing DisplayName or DisplayVersion value makes ToString throw, and that
                    // exception is rethrown.
                    if (watchDataKey.GetValue("DisplayName").ToString().Contains("握奇UKey用户工具"))//握奇UKey用户工具
                        driverInvSubHasInstalledVersion = watchDataKey.GetValue("DisplayVersion").ToString();//版本号
                    else
                        driverInvSubHasInstalledVersion = "0";
                }
                else
                {
                    driverInvSubHasInstalledVersion = "0";
                }
             
                var bunDriverKeyString = (Environment.Is64BitOperatingSystem
                    ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{4A4CA7ED-3ECD-4267-9922-BAC9B40447BB}_is1"
                    : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{4A4CA7ED-3ECD-4267-9922-BAC9B40447BB}_is1");
                // Only the presence of this key matters: its existence sets bunDriver to 1, and
                // none of its values are read.
                var bunDriverKey = Registry.LocalMachine.OpenSubKey(bunDriverKeyString);
                if (bunDriverKey != null)
                {
                    bunDriver = 1;
                }
                else
                {
                    bunDriver = 0;
                }
                // The null-conditional calls skip lookups that found no key.
                key?.Close();
                watchDataKey?.Close();
                bunDriverKey?.Close();
              
                // Arguments are the two native flags, then the two version strings, then the
                // bunDriver presence flag.
                ResultModel.DriverModel model = new ResultModel.DriverModel(driverTaxAdv, driverInvSub, driverTaxAdvHasInstalledVersion,
                    driverInvSubHasInstalledVersion, bunDriver);
                return new ResultModel.Result<ResultModel.DriverModel>(0, model, "成功");

            }
            catch (COMException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public ResultModel.Result<string> GetSKSBCountTask(object input)
        {
            try
            {
                string  strSKSBCount = Marshal.PtrToStringAnsi(GetSKSBCount());

                return new ResultModel.Result<string>(0, strSKSBCount.ToString(), "成功");

            }
            catch (COMException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public ResultModel.Result<string> GetHIDDevicesTask(object input)
        {
            try
            {
                string  strHIDList = Marshal.PtrToStringAnsi(GetHIDDevices());

                return new ResultModel.Result<string>(0, strHIDList.ToString(), "成功");

            }
            catch (COMException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public ResultModel.Result<string> GetTaxDiskTypeTask(object input)
        {
           // Returns the classification from GetTaxDiskType as text, with code 0 for every
           // outcome, including "no device".
           var type= GetTaxDiskType();
            return new ResultModel.Result<string>(0, type.ToString(), "成功");

        }

        public ResultModel.Result<string> GetPcDeviceIDTask(object a)
        {
            // Returns the device ID held by SettingInfo.Instance with code 0.
            string  id = SettingInfo.Instance.DeviceId;
            return new ResultModel.Result<string>(0, id.ToString(), "成功");
        }
        /// <summary>
        /// 判断插入的是什么税控盘
        /// </summary>
        /// <returns></returns>
        public  int GetTaxDiskType()
        {
            // 0 未插盘
            //（-1）
            //      多个税控盘（个数大于1）或有协议UKey插入
            //1			单个认证开票盘
            //2			单个认证盘和协议UKey的情况
            //3			单个报税盘
            //4			单个认证盘和协议UKey的情况
            //6			单个协议UKey的情况
            string result;
            int taxType = 0;
            // The count string must begin with three digit characters, which are read below into
            // rzp, kpp and bb in that order.
            string typeInfo = Marshal.PtrToStringAnsi(CallDT.GetSKSBCount());
            // A null string or one shorter than three characters returns 0.
            if (typeInfo == null || typeInfo.Length < 3)
            {
                taxType = 0;
                return taxType;
            }
            string diskRZKPInfo = typeInfo.Substring(0, 1);
            string diskprotocolUKeyInfo = typeInfo.Substring(1, 1);
            string diskBBPInfo = typeInfo.Substring(2, 1);

            int rzp;
            int kpp;
            int bb;
            // A non-digit in any of the three positions also returns 0.
            if (!int.TryParse(diskRZKPInfo,out rzp)||!int.TryParse(diskprotocolUKeyInfo, out kpp) || !int.TryParse(diskBBPInfo,out bb))
            {
                return taxType;
            }

            // Each position is a single digit from 0 to 9, so a sum of 1 means exactly one
            // position is 1. For example, "001" gives bb = 1 and type 3, while "110" sums to 2 and
            // gives -1.
            int sum = rzp + kpp + bb;
            if (sum == 0)
            {
                //0 未插盘 1 单个认证开票盘 2 单个认证盘和协议UKey的情况 3 单个报税盘 4 单个认证盘和协议UKey的情况 6 单个协议UKey的情况 -
                //1 多个税控盘（个数大于1）或有协议UKey插入
                var ukeyCount = GetProtocolUKeyCount();
                // With no count reported, HID entries decide: none gives 0, one gives 6 and more
                // than one gives -1.
                if (ukeyCount == 0) //没插盘或数组为空
                {
                    return taxType = 0;
                }
                if (ukeyCount == 1)
                {
                    return taxType = 6;
                }
                else
                    return taxType = -1; //多个个税控盘

            }
            if (sum > 1)
            {
                return taxType = -1; //多个税控盘（个数大于1）或有协议UKey插入

            }
            // Only one of these three branches can run, because sum is exactly 1 at this point.
            if (rzp == 1)
            {
                taxType = 1; //单个认证开票盘
            }
            if (bb == 1)
            {
                taxType = 3; //单个报税盘
            }
            if (kpp == 1)
            {
                // For the kpp case, the serial query with type 2 decides: a numeric 0 gives 4, and
                // any other number or unparsable text, including null, gives 2.
                result= CallDT.GetSKSBSNString(2);
                int val = -1;
                if (int.TryParse(result, out val))
                {
                    if (val == 0)
                    {
                        taxType = 4;
                    }
                    else
                    {
                        taxType = 2;
                    }
                }
                else
                {
                    taxType = 2;

                }
            }


            return taxType;
        }
        /// <summary>
        /// 协议UKey个数
        /// </summary>
        /// <returns></returns>
        static int GetProtocolUKeyCount()
        {
           var devices= GetHIDDevicesString();
            //        每行返回结果如下：
            //        USB\VID_20A0&PID_4185&MI_00\7&B5C5A9F&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}
            //        USB\VID_20A0&PID_4185&MI_00\7&37168AC0&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}
            //        USB\VID_10C4&PID_820F\001C4C69C0CC
            //        VID是硬件供应商厂商ID
            //        pid 0620 软件开发商id pid(0617/0618 201红色,0620(自定义):正常的协议UKey)
                if (string.IsNullOrEmpty(devices))
                {
                    return 0;
                }
                // Normalizes CRLF to LF and then counts lines containing "pid_0620" in any letter
                // case; the three sample lines above contain other PIDs, so they would count 0.
                return devices.Replace("\r\n", "\n").Split('\n').Count(s => s != null && s.IndexOf("pid_0620", StringComparison.OrdinalIgnoreCase) >= 0);
                        
            }
        /// <summary>
        /// Reads a native result as ANSI text; a null pointer returns null, which GetTaxDiskType
        /// treats as unparsable.
        /// </summary>
        internal static string GetSKSBSNString(int type)
        {
            return Marshal.PtrToStringAnsi(CallDT.GetSKSBSN(type));
        }

        /// <summary>
        /// Returns the raw HID device list as ANSI text, with one device per line, which
        /// GetProtocolUKeyCount splits and counts.
        /// </summary>
        internal static string GetHIDDevicesString()
        {
            return Marshal.PtrToStringAnsi(CallDT.GetHIDDevices());
        }
    }
}
