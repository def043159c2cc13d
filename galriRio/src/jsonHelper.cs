using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace galriRio
{
    /// <summary>
    /// 修改portRecord.json
    /// </summary>
    public class jsonHelper
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 把给定的键值合并写入portRecord.json，其余键保持不变
        /// </summary>
        public void WriteJson(Dictionary<string, object> values)
        {
            lock (locker)
            {
                string path = Application.StartupPath + "/portRecord.json";
                JObject o = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                foreach (var item in values)
                {
                    o[item.Key] = item.Value == null ? JValue.CreateNull() : JToken.FromObject(item.Value);
                }
                File.WriteAllText(path, o.ToString(Formatting.Indented));
            }
        }
    }
}
