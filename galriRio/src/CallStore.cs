using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace galriRio
{
    /// <summary>
    /// 本地键值存储：jx-plus目录下的json文件
    /// </summary>
    public class CallStore
    {
        private static readonly object locker = new object();
        /// <summary>
        /// The file lives under the roaming AppData folder as jx-plus\dalvora-store.json. The path
        /// uses backslash separators.
        /// </summary>
        private static string StorePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "jx-plus" + "\\" + "dalvora-store.json";

        public ResultModel.Result<string> getStoreTask(StoreData a)
        {
            try
            {
                string value;
                // A missing key leaves value null, which is returned with code 0. A null key
                // throws and ends in the catch.
                ReadStore().TryGetValue(a.key, out value);
                return new ResultModel.Result<string>(0, value, "获取成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "获取异常");
            }
        }

        public ResultModel.Result<string> setStoreTask(StoreData a)
        {
            try
            {
                // The lock serializes read-modify-write between setters in this process only.
                // getStoreTask does not take it.
                lock (locker)
                {
                    Dictionary<string, string> store = ReadStore();
                    store[a.key] = a.value;
                    // This creates the jx-plus folder on the first write and does nothing if the
                    // folder exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                    // The whole map is rewritten on every set.
                    File.WriteAllText(StorePath, JsonConvert.SerializeObject(store));
                }
                return new ResultModel.Result<string>(0, "", "设置成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "设置异常");
            }
        }

        private Dictionary<string, string> ReadStore()
        {
            // A missing file reads as an empty store.
            return File.Exists(StorePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath)) : new Dictionary<string, string>();
        }
    }
}
