/*
 * Turns a raw cookie string, from a captured Set-Cookie header or from document.cookie, into a
 * list of cookie models. Commas in weekday names are first masked so that splitting on commas
 * separates cookies without cutting an Expires date. Each comma-separated segment is split on
 * semicolons into name/value pairs and attribute flags. ChangeCookieWeek masks the commas in one
 * direction and restores them in the other.
 */
using dalvoraHelperCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galriRio
{
    /// <summary>
    /// 从字符串里面解析出cookie
    /// 1 从抓包工具中解析出cookie
    /// 2 从页面的document.cookie中读取cookie
    /// </summary>
    public class CookieHelper
    {

        /// <summary>
        /// Returns null, not an empty list, when the input is empty, has no '=', or parsing throws.
        /// Otherwise it returns one model per named cookie found.
        /// </summary>
        public List<BgBrowserRetCookieModelEx> GetCookieModelFromString(string strCookies)
        {
            if (string.IsNullOrEmpty(strCookies) || strCookies.Contains('=') == false)
            {
                //不是有效的字符串，直接返回
                return null;
            }

            List<BgBrowserRetCookieModelEx> ret = new List<BgBrowserRetCookieModelEx>();


            try
            {
                //处理cookie的时候，每个cookie之间有一个分割，分割用的是一个逗号，
                //-对于日期里面的逗号，会导致cookie被分割错误，因此，需要先将日期里面的逗号进行替换
                string cookieText = strCookies.Replace("\r", "").Replace("\n", "");
                // Must run before the comma split. For "a=1; Expires=Wed, …, b=2", "Wed," becomes
                // "Wed▓", so the split yields exactly two segments instead of three.
                cookieText = ChangeCookieWeek(cookieText, true);

                //先分解各个cookie
                string[] lists = cookieText.Split(',');

                //对每个cookie进行遍历
                foreach (string v in lists)
                {
                    //分割为key1=value1 ; key2=value2 ; key3=value3 ; key4=value4 ;
                    string[] kvList = v.Split(';');

                    //cookie的一个结构体
                    BgBrowserRetCookieModelEx oneCookie = new BgBrowserRetCookieModelEx();
                    // Pairs are applied in order to whichever cookie is current, so an attribute
                    // belongs to the nearest name before it in the segment.
                    foreach (string eachKv in kvList)
                    {
                        // Trimming allows exact matching of flags written as "; Secure" with a
                        // leading space. The match is case-sensitive, so "secure" falls through
                        // and is ignored.
                        string one = eachKv.Trim();

                        //判断是不是特殊的标记
                        if (one == "Secure")
                        {
                            oneCookie.Secure = true;
                        }
                        else if (one == "HttpOnly")
                        {
                            oneCookie.HttpOnly = true;
                        }
                        else if (one.Contains('='))
                        {
                            //一对key-value
                            // Only the first '=' splits, so a value that itself holds '=' (such
                            // as base64 padding) stays whole.
                            string[] keyValue = one.Split(new[] { '=' }, 2);
                            if (keyValue.Length == 2)
                            {
                                //对key进行判断，判断是不是一些特殊的字符
                                string key = keyValue[0].ToUpper();//get到大写的 不用区分大小写
                                // Keys are upper-cased only for these comparisons, so "path" and
                                // "Path" both match. A cookie name keeps its original case.
                                if (key == "PATH")
                                {
                                    oneCookie.path = keyValue[1];
                                }
                                else if (key == "EXPIRES")
                                {
                                    //星期有一些特殊的，需要进行替换
                                    oneCookie.expires = ChangeCookieWeek(keyValue[1], false);
                                }
                                else if (key == "DOMAIN")
                                {
                                    oneCookie.Domain = keyValue[1];
                                }
                                else if (key != "MAX-AGE" && key != "SAMESITE" && string.IsNullOrEmpty(keyValue[0]) == false)
                                {
                                    //对一个空的节点进行过滤
                                    //Max-Age、SameSite是属性；document.cookie的一段可含多个cookie，已有名字时另起一个
                                    if (string.IsNullOrEmpty(oneCookie.name) == false)
                                    {
                                        // A second name in one segment, as in document.cookie
                                        // "a=1; b=2", saves the finished cookie and starts a fresh
                                        // model for "b".
                                        ret.Add(oneCookie);
                                        oneCookie = new BgBrowserRetCookieModelEx();
                                    }
                                    oneCookie.name = keyValue[0];
                                    oneCookie.value = keyValue[1];
                                }
                            }
                        }
                    }

                    // A segment that holds only attributes, with no name, adds nothing.
                    if (string.IsNullOrEmpty(oneCookie.name) == false)
                    {
                        ret.Add(oneCookie);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception discards cookies already parsed from the whole string, not just
                // the failing segment.
                LogHelper.ErrorLog("GetCookieModelFromString", ex);
                return null;
            }

            return ret;
        }
        
        /// <summary>
        /// 星期的特殊符号替换
        /// cookie里面带有逗号，需要进行替换
        /// </summary>
        /// <param name="str"></param>
        /// <param name="fromDot">true 从带点的转换为不带点的；false从不带点的转换为带点的</param>
        /// <returns></returns>
        public string ChangeCookieWeek(string str,bool fromDot)
        {
            //需要特殊替换的字符： SUN▓  SUN ▓
            //从标准的逗号转换为另外一个字符
            if (fromDot)
            {
                // Only these exact-case three-letter names followed directly by a comma are
                // masked. "Monday," and "mon," pass through unchanged.
                return str.Replace("Mon,", "Mon▓").
                    Replace("Tue,", "Tue▓").
                    Replace("Wed,", "Wed▓").
                    Replace("Thu,", "Thu▓").
                    Replace("Fri,", "Fri▓").
                    Replace("Sat,", "Sat▓").
                    Replace("Sun,", "Sun▓");
            }
            //从一个特殊的字符转换为一个标准的逗号
            return str.Replace("Mon▓", "Mon,").
                    Replace("Tue▓", "Tue,").
                    Replace("Wed▓", "Wed,").
                    Replace("Thu▓", "Thu,").
                    Replace("Fri▓", "Fri,").
                    Replace("Sat▓", "Sat,").
                    Replace("Sun▓", "Sun,");
        }

    }
}
