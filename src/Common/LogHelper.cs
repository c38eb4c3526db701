/*
 * Writes messages at Info level through one shared log4net logger named LogHelper.
 */
using log4net;

namespace NorvoRo.Common
{
    public class LogHelper
    {
        private static readonly ILog logger = LogManager.GetLogger("LogHelper");

        public static void WriteLog(string msg)
        {
            logger.Info(msg);
        }
    }
}
