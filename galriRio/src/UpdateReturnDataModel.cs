/*
 * Wraps status, message and code strings around an UpdateModel payload, whose fields are all plain
 * strings.
 */
using System.Windows.Forms;

namespace galriRio
{
    public class UpdateReturnDataModel
    {
        public string status { get; set; }
        public string message { get; set; }
        public string code { get; set; }
        /// <summary>
        /// data stays null until it is assigned.
        /// </summary>
        public UpdateModel data { get; set; }
    }

    public class UpdateModel
    {
        public string url { get; set; }
        public string version { get; set; }
        public string upgradeType { get; set; }
        public string upgradeDescribe { get; set; }
        public string createTime { get; set; }
        public string targetVersion { get; set; }
        /// <summary>
        /// sha1 is only stored here; nothing in this class computes it or compares it.
        /// </summary>
        public string sha1 { get; set; }
    }
}
