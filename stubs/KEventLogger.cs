// Stand-in for the outside GalaxkeyCore logger: appends each message to a file and rolls the file
// over to numbered backups (.1 newest) once it reaches FileSizeInKb.
using System;
using System.IO;

namespace GalaxkeyCore
{
    public class KEventLogger
    {
        private readonly string m_strFile;
        public int FileSizeInKb { get; set; } = 1024;
        public int NoOfBackups { get; set; } = 1;

        public KEventLogger(string strFile)
        {
            m_strFile = strFile;
        }

        public void fnLogMsg(string strMessage, int nSeverity)
        {
            fnWrite(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + nSeverity + "] " + strMessage + Environment.NewLine);
        }

        /// <summary>Without bAddTimestamp the message is written as given (it carries its own time and line end).</summary>
        public void fnLogForLockChat(string strMessage, int nSeverity, bool bAddTimestamp)
        {
            if (bAddTimestamp)
                fnLogMsg(strMessage, nSeverity);
            else
                fnWrite(strMessage);
        }

        private void fnWrite(string strLine)
        {
            lock (typeof(KEventLogger))
            {
                string strFolder = Path.GetDirectoryName(Path.GetFullPath(m_strFile));
                Directory.CreateDirectory(strFolder);
                FileInfo objFile = new FileInfo(m_strFile);
                if (objFile.Exists && objFile.Length >= FileSizeInKb * 1024L)
                {
                    File.Delete(m_strFile + "." + NoOfBackups);
                    for (int i = NoOfBackups - 1; i >= 1; i--)
                        if (File.Exists(m_strFile + "." + i))
                            File.Move(m_strFile + "." + i, m_strFile + "." + (i + 1));
                    if (NoOfBackups > 0)
                        File.Move(m_strFile, m_strFile + ".1");
                    else
                        File.Delete(m_strFile);
                }
                File.AppendAllText(m_strFile, strLine);
            }
        }
    }
}
