/*
 * Wraps a LevelDB database under the user's roaming application data folder as a string key-value
 * store. Reads, writes and deletes each open the database into the shared levelDB field, do one
 * operation and dispose it, so the field holds a live handle only during a call. ClearValue
 * deletes the whole database directory from disk, and the next open builds a fresh one because
 * CreateIfMissing is set.
 */
using LevelDB;
using System;
using System.IO;

namespace galriRio
{
    public class jxdbHelper
    {
        private DB levelDB;
        /// <summary>
        /// Joined with backslash separators, so the path follows Windows conventions.
        /// </summary>
        private static string JxDbPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "jx-plus" + "\\" + "dalvora-db";
        private void openDB()
        {
            var options = new Options { CreateIfMissing = true };
            this.levelDB = new DB(options, jxdbHelper.JxDbPath);
        }

        public void WriteData(String key, String value)
        {
            openDB();
            this.levelDB.Put(key, value, new WriteOptions());
            // Each operation opens and closes the store, so no open store keeps its lock between calls.
            closeDB();
        }

        public void DelDataWithKey(String key)
        {
            openDB();
            this.levelDB.Delete(key, new WriteOptions());
            closeDB();
        }

        public String GetValueWithKey(String key)
        {
            openDB();
            String json = this.levelDB.Get(key);
            closeDB();
            return json;
        }
        public void ClearValue()
        {
            DeleteDirectory(JxDbPath);
        }
        public void closeDB()
        {
            this.levelDB.Dispose();
        }
        public void DeleteDirectory(String path)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            // A missing directory is skipped, so clearing an already cleared store does nothing.
            if (di.Exists)
            {
                foreach(DirectoryInfo info in di.GetDirectories())
                {
                    info.Delete(true);
                }
                di.Delete(true);
            }
        }
    }
}
