/*
 * Writes one message to a log file named by the caller through KEventLogger, using the ERROR,
 * WARNING and INFO values below as severities. Both methods do the same work and differ only in
 * access and argument order. An empty path skips logging, and any exception is swallowed, so
 * callers get no signal of failure.
 */
using System;
using GalaxkeyCore;

namespace KHelperFunctions
{
    internal class FileLog
    {
        public static int ERROR = 1;
        public static int WARNING = 2;
        public static int INFO = 4;

        /// <summary>
        /// The default severity of 4 equals INFO.
        /// </summary>
        public static void fnLogToSpecificFile(string strMessage, string strFileName, int nSeverity = 4)
        {
            try
            {
                if (!string.IsNullOrEmpty(strFileName))
                {
                    KEventLogger KlogObj = new KEventLogger(strFileName);
                    // These size and backup settings are applied to each new logger before the
                    // message is written.
                    KlogObj.FileSizeInKb = 2048;
                    KlogObj.NoOfBackups = 100;
                    KlogObj.fnLogMsg(strMessage, nSeverity);
                }
            }
            catch(Exception)
            {
                
            }
        }

        internal static void fnLogToFile(string strMessage, int nSeverity = 4, string strLogFilePath = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(strLogFilePath))
                {
                    KEventLogger KlogObj = new KEventLogger(strLogFilePath);
                    KlogObj.FileSizeInKb = 2048;
                    KlogObj.NoOfBackups = 100;
                    KlogObj.fnLogMsg(strMessage, nSeverity);
                }
            }
            catch (Exception)
            {
                
            }
        }

    }
}
