/*
 * Exposes a key-value store, held in a jxdbHelper, through handlers that take a dynamic argument
 * and return a ResultModel.Result<string>. Status 0 means success; the handlers with a try block
 * return -1 and the exception text on any exception. Get, put, delete, clear and batch all share
 * one helper field. The batch handler checks every entry before it applies any, then applies puts
 * and deletes in list order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using WebSocketSharp;
using System;
using System.Collections.Generic;
using galriRio;
namespace galriRio
{
    public class CallJxDb
    {
        /// <summary>
        /// One helper per CallJxDb instance; every handler that touches storage goes through it.
        /// </summary>
        jxdbHelper jxdbHelper = new jxdbHelper();
        /// <summary>
        /// 获取value
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ResultModel.Result<string> getjxDb(dynamic a)
        {
            try
            {
                // The key member is bound at runtime, so an argument without it throws and ends in
                // the catch below.
                string value = jxdbHelper.GetValueWithKey(a.key);
                return new ResultModel.Result<string>(0, value, "获取value成功");
            }
            catch (Exception ex)
            {
                // On failure the full exception text goes in the data slot, not the message.
                return new ResultModel.Result<string>(-1, ex.ToString(), "获取value异常");
            }
        }
        /// <summary>
        /// 设置Value
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ResultModel.Result<string> putjxDb(dynamic a)
        {
            try
            {
                jxdbHelper.WriteData(a.key, a.value);
                return new ResultModel.Result<string>(0, "", "设置value成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "设置value失败");
            }
        }
        /// <summary>
        /// 删除Value
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ResultModel.Result<string> deljxDb(dynamic a)
        {
            try
            {
                jxdbHelper.DelDataWithKey(a.key);
                return new ResultModel.Result<string>(0, "", "删除value成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "删除value失败");
            }
        }
        /// <summary>
        /// 清除本地Value缓存
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ResultModel.Result<string> clearjxDb(dynamic a)
        {
            try
            {
                jxdbHelper.ClearValue();
                return new ResultModel.Result<string>(0, "", "清理成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "清理异常");
            }
        }
        /// <summary>
        /// 监听前端调用打开数据库
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ResultModel.Result<string> getjxDbisOpen(dynamic a)
        {
            // Reports success with empty data and message, without calling the helper.
            return new ResultModel.Result<string>(0, "", "");
        }
        /// <summary>
        /// 监听前端调用关闭数据库
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ResultModel.Result<string> getjxDbisClosed(dynamic a)
        {
            return new ResultModel.Result<string>(0, "", "");
        }
        /// <summary>
        /// 批量处理value
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ResultModel.Result<string> batchjxDb(dynamic a)
        {
            try
            {
                // An argument that cannot convert to this list type, or is null, throws and falls
                // to the catch at the end.
                List<JxDbBatchModel> list = a;
                // This check pass runs first so a bad entry blocks the whole batch: with three
                // entries and an empty key in the third, the first two are not written. Delete
                // entries also need a non-null value to pass.
                foreach (var item in list)
                {
                    if (string.IsNullOrEmpty(item.key) || item.value == null)
                    {
                        return new ResultModel.Result<string>(-1, "", "批量处理value失败：存在空键值");
                    }
                }
                for (int i = 0; i < list.Count; i++)
                {
                    // Any type other than exactly "put" or "del" is skipped without error; a put
                    // then a del of the same key leaves it deleted.
                    if(list[i].type == "put")
                    {
                        jxdbHelper.WriteData(list[i].key, list[i].value);
                    }
                    else if(list[i].type == "del")
                    {
                        jxdbHelper.DelDataWithKey(list[i].key);
                    }
                }
                // An empty list reaches here and reports success; entries applied before a
                // mid-loop exception are not undone by this method.
                return new ResultModel.Result<string>(0, "", "批量处理value成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "批量处理value异常");
            }
        }
    }
}
