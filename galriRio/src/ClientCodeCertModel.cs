/*
 * Plain data holder of three settable strings: code, msg and certInfo.
 */
using System.Windows.Forms;

namespace galriRio
{
    public class ClientCodeCertModel
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string certInfo { get; set; }
    }
}
