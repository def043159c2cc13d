using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using galriRio;

namespace dalvoraClass
{
    /// <summary>
    /// 查询开票软件的SQLite数据库
    /// </summary>
    public class CallEqjsDb
    {
        /// <summary>
        /// 在data.path的数据库上执行data.sql，各行以json数组返回
        /// </summary>
        public ResultModel.Result<string> queryDb(DbData data)
        {
            try
            {
                var rows = new List<Dictionary<string, object>>();
                // FailIfMissing makes Open throw for a nonexistent file instead of creating an
                // empty database there.
                using (var conn = new SqliteConnection("Data Source=" + data.path + ";FailIfMissing=True"))
                {
                    conn.Open();
                    // data.sql is executed exactly as given.
                    using (var cmd = new SqliteCommand(data.sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Columns with the same name overwrite earlier ones in the row.
                                // Database NULL becomes JSON null.
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }
                            rows.Add(row);
                        }
                    }
                }
                return new ResultModel.Result<string>(0, JsonConvert.SerializeObject(rows), "查询成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "查询异常");
            }
        }
    }
}
