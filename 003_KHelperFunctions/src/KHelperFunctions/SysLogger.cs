using log4net;
using log4net.Config;
using System;
using System.IO;
namespace KHelperFunctions
{
	//! A class to log syslog messages. Uses log4net
	public class SysLogger
	{
		private static ILog logger = LogManager.GetLogger("Quatefen");
		private static bool bInitialized = false;
		//! A static function to initialize the logger
		public static void fnInitialize()
		{
			string strDir = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
			if (!string.IsNullOrEmpty(strDir))
			{
				if (!strDir.EndsWith(@"\")) strDir = strDir + @"\";
				string strLog4NetFile = strDir + @"Log4Net.config.xml";
				FileInfo fi = new FileInfo(strLog4NetFile);
				if (fi.Exists)
				{
					// ConfigureAndWatch reloads the settings whenever this file changes.
					XmlConfigurator.ConfigureAndWatch(fi);
					FileLog.fnLogToFile("Syslog Initialized From File:" + strLog4NetFile, FileLog.INFO, "");
				}
				else
				{
					XmlConfigurator.Configure();
					FileLog.fnLogToFile("Syslog Initialized", FileLog.INFO, "");
				}
			}
			else
			{
				XmlConfigurator.Configure();
			}
			bInitialized = true;
		}
		//! A static function to log syslog messages
		/*!
		\param strMessage IN - the string to log
		\param nSeverity IN - the severity of the string to log
		*/
		public static void fnLog(string strMessage, int nSeverity = 4, bool bIsAudit = false)
		{
			fnSysLog(strMessage, nSeverity);
			if (bIsAudit)
			{
				//type is Audit always
				log4net.Appender.RemoteSyslogAppender rapSyslog = (log4net.Appender.RemoteSyslogAppender)logger.Logger.Repository.GetAppenders()[0];
				log4net.Appender.RemoteSyslogAppender.SyslogFacility currentFac = rapSyslog.Facility;
				rapSyslog.Facility = log4net.Appender.RemoteSyslogAppender.SyslogFacility.Audit;

				// The message goes out a second time, now under the audit facility, after the
				// normal send above.
				fnSysLog(strMessage, nSeverity);

				// Restore the saved facility so later messages keep their usual category.
				rapSyslog.Facility = currentFac;
			}
		}

		private static void fnSysLog(string strFinalMessage, int nSeverity = 4)
		{
			// Initialization runs lazily on the first send if fnInitialize was not called.
			if (!bInitialized)
			{
				fnInitialize();
			}
			// Only 1 (error), 2 (warn) and 4 (info) are logged; any other severity is silently
			// dropped.
			switch (nSeverity)
			{
				case 1:
					logger.Error(strFinalMessage);
					break;
				case 2:
					logger.Warn(strFinalMessage);
					break;
				case 4:
					logger.Info(strFinalMessage);
					break;
				default:
					break;
			}
		}
	}
}
