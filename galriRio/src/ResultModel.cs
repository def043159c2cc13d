using System.Collections.Generic;

namespace ResultModel
{
    /// <summary>
    /// 接口返回结果
    /// </summary>
    public class Result<T>
    {
        public int code;
        public T data;
        public string msg;
        public string uuid;
        public string url;
        public int fragment;

        public Result(int code, T data, string msg)
        {
            this.code = code;
            this.data = data;
            this.msg = msg;
        }
    }

    /// <summary>
    /// 税盘驱动安装情况
    /// </summary>
    public class DriverModel
    {
        public int Jsp;
        public int Skp;
        public string Ukey;
        public string WatchData;
        public int bunDriver;

        public DriverModel(int driverTaxAdv, int driverInvSub, string driverTaxAdvHasInstalledVersion, string driverInvSubHasInstalledVersion, int bunDriver)
        {
            Jsp = driverTaxAdv;
            Skp = driverInvSub;
            Ukey = driverTaxAdvHasInstalledVersion;
            WatchData = driverInvSubHasInstalledVersion;
            this.bunDriver = bunDriver;
        }
    }

    /// <summary>
    /// 扫描仪驱动
    /// </summary>
    public class ScannerModel
    {
        public int nCompanyCode { get; set; }
        public int nScannerCode { get; set; }
        public string fid { get; set; }
        public string fname { get; set; }
        public string fmode { get; set; }
        public string fconfigfile { get; set; }
        public string fscanmode { get; set; }
    }

    /// <summary>
    /// 税务证书平台版本
    /// </summary>
    public class ClientCodeModel
    {
        public string version { get; set; }
    }
}
