using dalvoraHelperCommon;

namespace rendaVio
{
    /// <summary>
    /// 通讯中心：登记税号，连接Mqtt
    /// </summary>
    public class TransportCenter
    {
        private static readonly TransportCenter _instance = new TransportCenter();

        public static TransportCenter Instance => _instance;

        private readonly object _lock = new object();

        private bool _started;

        /// <summary>
        /// 当前税号
        /// </summary>
        public string Nsrsbh { get; private set; } = string.Empty;

        private TransportCenter()
        {
        }

        /// <summary>
        /// 登记税号(空税号保留已登记的税号)，有税号后连接Mqtt
        /// </summary>
        public void ClientRegister(string nsrsbh)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(nsrsbh))
                {
                    Nsrsbh = nsrsbh;
                    SettingInfo.Instance.ChangeNsrsbh(nsrsbh);
                }
                // The Mqtt connection is started at most once per process. A later call with a new
                // tax id only updates Nsrsbh and the settings, and an empty id keeps the one
                // already registered.
                if (string.IsNullOrEmpty(Nsrsbh) || _started)
                {
                    return;
                }
                _started = true;
            }
            // This runs outside the lock so other callers are not held during the connect.
            // _started is already true, so they return early.
            Mqtt_Client.Instance.Connect();
        }

        /// <summary>
        /// 断开Mqtt
        /// </summary>
        public void CloseClient()
        {
            Mqtt_Client.Instance.DisConnect();
        }
    }
}
