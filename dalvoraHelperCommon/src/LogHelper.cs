/*
 * Writes log messages through log4net, using two named loggers: "loginfo" for information and
 * "logerror" for errors with exceptions. Both entry points load log4net.config from the
 * application's base directory on first use.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using log4net;
using log4net.Config;

namespace dalvoraHelperCommon
{
    /// <summary>
    /// 日志类
    /// </summary>
    public class LogHelper
    {
        private static bool _isInit;

        static void InitConfig()
        {

            // _isInit makes configuration happen once per process. Later calls reuse the
            // configuration already loaded.
            if (_isInit)
            {
                return;

            }
            XmlConfigurator.Configure(new FileInfo(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "log4net.config"));
            _isInit = true;

        }
        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="info"></param>
        public static void WriteLog(string info)
        {
            InitConfig();
            ILog log = LogManager.GetLogger("loginfo");

            // The message is written only when the configuration enables that level for the
            // logger.
            if (log.IsInfoEnabled)
            {
                log.Info(info);
            }

        }

        public static void ErrorLog(string info, Exception ex)
        {
            InitConfig();
            ILog log = LogManager.GetLogger("logerror");

            if (log.IsErrorEnabled)
            {
                log.Error(info, ex);
            }

        }

    }
}
