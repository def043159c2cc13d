using System.Collections.Generic;
using ResultModel;

namespace galriRio
{
    /// <summary>
    /// 浏览器消息：{"url":"/route","uuid":"..","data":{..}}
    /// </summary>
    public class BaseParas
    {
        public string url { get; set; }
        public string uuid { get; set; }
    }

    public class CaParas : BaseParas { public CaData data { get; set; } }
    public class CaData
    {
        public string caPassword { get; set; }
        public string serverCert { get; set; }
        public string serverRandom { get; set; }
        public string serverPacket { get; set; }
    }

    public class DtParas : BaseParas { public DtData data { get; set; } }
    public class DtData
    {
        public int type { get; set; }
    }

    public class OcrParas : BaseParas { public OcrData data { get; set; } }
    public class OcrData
    {
        public int nCompanyCode { get; set; }
        public int nScannerCode { get; set; }
        public int isBarCode { get; set; }
        public int multistream { get; set; }
        public int wAction { get; set; }
        public string lpszImageFileName { get; set; }
        public List<ScannerModel> ScannerDriver { get; set; }
        public string cfgNode { get; set; }
        public string cfgKey { get; set; }
        public string cfgValue { get; set; }
    }

    public class DbParas : BaseParas { public DbData data { get; set; } }
    public class DbData
    {
        public string path { get; set; }
        public string sql { get; set; }
    }

    public class ElectronHttpParas : BaseParas { public ElectronHttpData data { get; set; } }
    public class ElectronHttpData
    {
        public string url { get; set; }
        public ElectronHttpConfig config { get; set; }
        public object data { get; set; }
    }
    public class ElectronHttpConfig
    {
        public object headers { get; set; }
    }

    public class DriverParas : BaseParas { public DriverData data { get; set; } }
    public class DriverData
    {
        public string url { get; set; }
        public string path { get; set; }
        public string args { get; set; }
    }

    public class JxDbParas : BaseParas { public JxDbData data { get; set; } }
    public class JxDbData
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class JxDbBatchParas : BaseParas { public List<JxDbBatchModel> data { get; set; } }
    public class JxDbBatchModel
    {
        public string key { get; set; }
        public string value { get; set; }
        public string type { get; set; }
    }

    public class StoreParas : BaseParas { public StoreData data { get; set; } }
    public class StoreData
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class SysParas : BaseParas { public SysData data { get; set; } }
    public class SysData
    {
        public string path { get; set; }
        public string args { get; set; }
        public string name { get; set; }
        public string token { get; set; }
        public string url { get; set; }
    }

    public class DlfwParas : BaseParas { public DlfwData data { get; set; } }
    public class DlfwData
    {
        public string nsrsbh { get; set; }
        public string areaCode { get; set; }
        public string sysName { get; set; }
    }
}
