/*
 * Wraps a COM certificate-client object, created from a fixed class ID, and exposes its login,
 * retry-count, export, sign, verify and certificate-info calls, plus date checks built on them.
 * One instance is configured once in the constructor, and every method then uses it. GetCertID and
 * GetCertInfo both read the user list. GetCertInfo returns its outcome as text and a numeric code
 * joined by CallCA.Splitchar, and CallCA parses that string.
 */
namespace galriRio {
    using System;
    using System.Linq;
    using XTXAppCOMLib;

    public class CAHelper
    {
        /// <summary>
        /// Created and configured in the constructor before any method can run, and every
        /// certificate call goes through it.
        /// </summary>
        private XTXApp _xtxApp;

        public CAHelper()
        {
            
             // Type.GetTypeFromCLSID looks up the registered COM class, and creation throws if
             // that class is not registered; CallCA reads the exception message text to report a
             // missing driver.
             this._xtxApp = (XTXApp)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("3F367B74-92D9-4C5E-AB93-234F8A91D5E6")));
            // Applies the "SM2" user setting once, before any signing or verifying call uses the
            // object.
            this._xtxApp.SetUserConfig(16, "SM2");
        }

        //验证签名数据
        public bool VerifySignedData(string strCert, string strInData, string strSignValue)
        {
            return this._xtxApp.SOF_VerifySignedData(strCert, strInData, strSignValue);
        }

        /// <summary>
        /// 校验个人证书密码
        /// </summary>
        /// <param name="strCertID"></param>
        /// <param name="strPin"></param>
        /// <returns></returns>
        public bool VerifyUserPIN(string strCertID, string strPin)
        {
            return this._xtxApp.SOF_Login(strCertID, strPin);
        }

        public int GetUserPINRetryCount(string strCertID)
        {
            return this._xtxApp.SOF_GetRetryCount(strCertID);
        }

        //导出用户签名证书
        public string ExportUserSignCert(string strCertID)
        {
            string strCert = this._xtxApp.SOF_ExportUserCert(strCertID);
            string strCert2 = this._xtxApp.SOF_ExportExChangeUserCert(strCertID);
            // When the sign export and the exchange export are the same string, an empty string is
            // returned instead of the certificate.
            return strCert == strCert2 ? "" : strCert;
        }

        //获取证书信息
        public string GetCertBasicinfo(string strCert, short type)
        {
            return this._xtxApp.SOF_GetCertInfo(strCert, type);
        }

        //获取证书的有效期截至时间
        public string GetCertValidYear(string strCertValid)
        {
            // Expects a yyyyMMdd-style prefix: characters 0–3 are the year, 4–5 the month and 6–7
            // the day; input shorter than the slice taken makes Substring throw
            // ArgumentOutOfRangeException.
            return strCertValid.Substring(0, 4);
        }

        public string GetCertValidMonth(string strCertValid)
        {
            return strCertValid.Substring(4, 2);
        }

        public string GetCertValidDay(string strCertValid)
        {
            return strCertValid.Substring(6, 2);
        }

        public string GetDeviceType(string strCertID)
        {
            return this._xtxApp.GetDeviceInfo(strCertID, 7);
        }

        /// <summary>
        /// 用指定证书签名数据
        /// </summary>
        /// <param name="strCertID"></param>
        /// <param name="strInData"></param>
        /// <returns></returns>
        public string SignedData(string strCertID, string strInData)
        {
            return this._xtxApp.SOF_SignData(strCertID, strInData);
        }

        //验证证书
        public bool CheckValid(string strUserCert)
        {
            // Reads the value for info type 11 and rebuilds its first eight characters as
            // yyyy/MM/dd so Convert.ToDateTime can parse it, dropping any time of day.
            string strCert = this.GetCertBasicinfo(strUserCert, 11);
            string year = this.GetCertValidYear(strCert);
            string month = this.GetCertValidMonth(strCert);
            string day = this.GetCertValidDay(strCert);
            string validDate = year + "/" + month + "/" + day;
            // Today is formatted and parsed back so both sides are whole dates and the day
            // difference is not changed by the current time.
            string currentTime = DateTime.Now.ToString("yyyy/MM/dd");
            DateTime d1 = Convert.ToDateTime(validDate);
            DateTime d2 = Convert.ToDateTime(currentTime);
            int timeSpan = (d1 - d2).Days;
            // Rejects the certificate if this first date is still in the future; for example, a
            // date one day ahead gives timeSpan 1.
            if (timeSpan > 0)
            {
                return false;
            }
            string str = this.GetCertBasicinfo(strUserCert, 12);
            year = this.GetCertValidYear(str);
            month = this.GetCertValidMonth(str);
            day = this.GetCertValidDay(str);
            validDate = year + "/" + month + "/" + day;
            d1 = Convert.ToDateTime(validDate);
            timeSpan = (d1 - d2).Days;
            // The date for info type 12 is compared with today using a 45-day allowance: 44 days
            // in the past gives -44 and passes, while 45 days gives -45 and fails.
            if (timeSpan <= -45)
            {
                return false;
            }
            return true;
        }

        public string GetCertID()
        {
            string strCertList = this._xtxApp.SOF_GetUserList();
            if (!string.IsNullOrEmpty(strCertList))
            {
                // Collapses each "||" into "|" before splitting, so the second element is the
                // field after the first separator; for example, "A||B&" becomes ["A","B&"] and "B"
                // is returned. An empty list or text with no separator gives "".
                strCertList = strCertList.Replace("||", "|");
                string[] a = strCertList.Split('|');
                if (a.Count() > 1)
                {
                    return a[1].Replace("&", "");
                }
            }
            return "";
        }

        public string GetCertInfo()
        {
            try
            {
                var certId = GetCertID();
                // Failures are encoded as message, Splitchar, code, while success starts with
                // Splitchar, so CallCA can tell the two apart.
                if (string.IsNullOrEmpty(certId)) return "请插入CA证书" + CallCA.Splitchar + 402;
                string strCertList = this._xtxApp.SOF_GetUserList();
                if (!string.IsNullOrEmpty(strCertList) && strCertList != "")
                {
                    // Takes the text before the first '/' and returns its first non-empty "||"
                    // segment; for example, "X||Y/Z" yields Splitchar followed by "X". Text
                    // without '/' falls through to code 400.
                    string[] a = strCertList.Split('/');
                    if (a.Count() > 1)
                    {
                        return CallCA.Splitchar + a[0].Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    }
                }

                return "获取纳税人信息失败" + CallCA.Splitchar + 400;
            }
            catch (Exception)
            {
                // Any exception from the COM calls inside the try, including those in GetCertID,
                // becomes code 401; the constructor runs before this method, so a failure there is
                // not converted here.
                return "未安装CA驱动" + CallCA.Splitchar + 401;
            }
         }
    }
}
