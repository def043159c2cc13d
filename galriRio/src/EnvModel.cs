/*
 * Holds a client's environment details as settable string properties plus an integer network
 * status, which defaults to 0 until assigned.
 */
namespace galriRio
{
    public class EnvModel
    {
        public string ip { get; set; }       
        public string clientVersion { get; set; }
        public string appId { get; set; }
        public string resolution { get; set; }
        public string operatingSystem { get; set; }
        public string deviceId { get; set; }
        public string helperVersion { get; set; }
        public int NetStatus { get; set; }

    }
}
