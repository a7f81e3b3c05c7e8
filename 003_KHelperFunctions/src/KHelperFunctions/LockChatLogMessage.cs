/*
 * Builds one log line. A message is made through a factory or setters, and it captures the thread
 * ID and local time when constructed. ToString then renders, in order, the thread, timestamp,
 * level, message, exception chain, additional data, site, class and function. The site name is cut
 * down to its last backslash segment as it is set. ToString catches any error, so a failure yields
 * a partial line rather than a thrown exception.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace KHelperFunctions
{
    public class LockChatLogMessage
    {
        /// <summary>
        /// Captured once in the constructor, so ToString reports the thread and time the message
        /// was created on, not when it is written.
        /// </summary>
        private readonly int m_nThreadID;                                   // Thread ID
        private readonly DateTime m_dtTimestamp;                            // Timestamp

        private string m_strMessage;                                        // Log message (if the function was called with a log message)
        private EventLogEntryType m_objEventLogEntryType;                   // Information, Error, Warning? 
        private Exception m_objException;                                   // If the function was called with an exception, this will be set
        private string m_strSiteName;                                       // Site name
        private string m_strClassName;                                      // Class name
        private string m_strFunctionName;                                   // Function name
        private string m_strAdditionalData;                                 // Additional data for the log message

        public string Message { get => m_strMessage; set => m_strMessage = value; }
        public EventLogEntryType EventLogEntryType { get => m_objEventLogEntryType; set => m_objEventLogEntryType = value; }
        public Exception Exception { get => m_objException; set => m_objException = value; }
        /// <summary>
        /// Every assignment runs through fnSetSiteName, which keeps only the text after the last
        /// backslash.
        /// </summary>
        public string SiteName { get => m_strSiteName; set => m_strSiteName = fnSetSiteName(value); }
        public string ClassName { get => m_strClassName; set => m_strClassName = value; }
        public string FunctionName { get => m_strFunctionName; set => m_strFunctionName = value; }
        public string AdditionalData { get => m_strAdditionalData; set => m_strAdditionalData = value; }

        // Constructor
        public LockChatLogMessage()
        {
            m_nThreadID = Thread.CurrentThread.ManagedThreadId;
            m_dtTimestamp = DateTime.Now;
            // m_strSiteName is not set here, so it stays null unless SiteName is assigned; the
            // factories always assign it, with "" as the default.
            m_strMessage = "";
            m_objEventLogEntryType = EventLogEntryType.Information;
            m_objException = null;
            m_strClassName = "";
            m_strFunctionName = "";
            m_strAdditionalData = "";
        }

        // Cleans the site name to remove the path
        private static string fnSetSiteName(string strSiteBasePath)
        {
            // Starts as the input, so the unsplit value is returned if splitting fails.
            string strLogSiteName = strSiteBasePath;

            try
            {
                // Example: D:\Sites\Portal becomes "Portal". Text with no backslash comes back
                // whole, and a trailing backslash gives an empty string. A null input throws
                // inside Split, is caught, and null is returned.
                strLogSiteName = strSiteBasePath.Split('\\').LastOrDefault();
            }
            catch (Exception)
            {
                // Do nothing
            }

            return strLogSiteName;
        }

        // Creates an Informational log message
        public static LockChatLogMessage InfoWithMessage(string strMessage, string strSiteName = "")
        {
            // Information level. Class and function stay empty, so the line carries no class or
            // function suffix.
            return new LockChatLogMessage
            {
                Message = strMessage,                
                EventLogEntryType = EventLogEntryType.Information,
                SiteName = strSiteName
            };
        }

        // Creates a Warning log message
        public static LockChatLogMessage WarningWithMessage(string strMessage, string strSiteName = "")
        {
            return new LockChatLogMessage
            {
                Message = strMessage,
                EventLogEntryType = EventLogEntryType.Warning,
                SiteName = strSiteName
            };
        }

        // Creates an Exception log message 
        public static LockChatLogMessage ExceptionWithClassAndFunction(Exception ex, string strClassName, string strFunctionName, string strSiteName = "")
        {
            // Error level with no message, so the line goes straight from the level to the
            // exception text.
            return new LockChatLogMessage
            {
                EventLogEntryType = EventLogEntryType.Error,
                ClassName = strClassName,
                FunctionName = strFunctionName,
                Exception = ex,
                SiteName = strSiteName
            };
        }
        
        /// <summary>
        /// Error level carrying both text and an exception; the message is printed before the
        /// exception.
        /// </summary>
        public static LockChatLogMessage ExceptionWithClassAndFunctionAndMessage(Exception ex, string strClassName, string strFunctionName, string strMessage, string strSiteName = "")
        {
            return new LockChatLogMessage
            {
                EventLogEntryType = EventLogEntryType.Error,
                ClassName = strClassName,
                FunctionName = strFunctionName,
                Exception = ex,
                Message = strMessage,
                SiteName = strSiteName
            };
        }

        // Returns a log message 
        public override string ToString()
        {
            StringBuilder strLogMessage = new StringBuilder();

            try
            {              
                // Thread ID (right aligned)
                strLogMessage.Append(string.Format("{0,3} ", m_nThreadID));

                // The millisecond is padded to three digits, so 7 ms prints as :007 after the
                // seconds.
                string strTimeStamp = m_dtTimestamp.ToString("yyyy-MM-dd HH:mm:ss") + ":" + m_dtTimestamp.Millisecond.ToString().PadLeft(3, '0') + " ";                
                strLogMessage.Append(strTimeStamp);

                // Log event type
                string strEventType = "Info";               
                // Only Error and Warning get their own labels; Information and any other
                // EventLogEntryType value print as Info.
                if (m_objEventLogEntryType == EventLogEntryType.Error)
                {
                    strEventType = "Error";
                }
                else if (m_objEventLogEntryType == EventLogEntryType.Warning)
                {
                    strEventType = "Warn";
                }

                // Padding to the length of "Error" (5) keeps the columns aligned as "Info ", "Warn
                // " and "Error", each followed by a space.
                strLogMessage.Append(strEventType.PadRight("Error".Length) + " ");

                // Log message, if available
                if (false == string.IsNullOrEmpty(m_strMessage))
                {
                    strLogMessage.Append(m_strMessage);
                    strLogMessage.Append(' ');
                }

                // Exception, if available
                string strException = "";
                if (null != m_objException)
                {
                    // Each exception's ToString text is prefixed with a space.
                    strException += string.Format(" {0}", m_objException);
                    try
                    {
                        // Dump the inner exceptions
                        Exception ex = m_objException;
                        // Walks the InnerException links to the end of the chain and appends each
                        // one. The surrounding try keeps a failure here from losing the outer
                        // exception text already collected.
                        while (null != ex.InnerException)
                        {
                            strException += string.Format(" {0}", ex.InnerException);
                            ex = ex.InnerException;
                        }
                    }
                    catch (Exception) { }

                    strLogMessage.Append(strException);
                    strLogMessage.Append(' ');
                }

                // Additional data, if available
                if (false == string.IsNullOrEmpty(m_strAdditionalData))
                {
                    strLogMessage.Append("Additional Data: " + m_strAdditionalData);
                    strLogMessage.Append(' ');
                }

                // Site name
                if (false == string.IsNullOrEmpty(m_strSiteName))
                {
                    // The site and class each get a leading space and the function a colon. So
                    // site Portal, class Chat and function Send end the line as " Portal
                    // Chat:Send".
                    strLogMessage.Append(" " + m_strSiteName);
                }

                // Class name
                if (false == string.IsNullOrEmpty(m_strClassName))
                {
                    strLogMessage.Append(" " + m_strClassName);
                }

                // Function name
                if (false == string.IsNullOrEmpty(m_strFunctionName))
                {
                    // Printed even without a class name, leaving ":Send" on its own.
                    strLogMessage.Append(":" + m_strFunctionName);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }

            // Appended outside the try, so even a line cut short by an error ends with a newline.
            strLogMessage.Append(Environment.NewLine);
            return strLogMessage.ToString();
        }
    }
}
