/*
 * Wraps System.IO file and folder calls in one pattern. Each method clears m_strError, catches any
 * exception, logs it through KHelper.fnCaptureLogsToModuleFile under "DBFileManager", stores the
 * message and returns a fallback of false, "" or null. Callers check the return value and then
 * read m_strError for the reason. The instance has no other shared state, but one instance used
 * from several threads would overwrite one error field, so each call's message can be lost.
 */
using System;
using System.IO;

namespace KHelperFunctions
{
    public class DBFileManager
    {
        private string m_strConnectionString = "";
        /// <summary>
        /// This is cleared at the start of every call and set to the exception message on failure,
        /// so it describes only the latest call. It is the only way to tell a failed read returning
        /// "" from an empty file.
        /// </summary>
        public string m_strError = "";

        public DBFileManager()
        {
            this.m_strError = "";
        }

        public string ReadAllText(string strFilename, string strMailDataFolder, string strIdentity)
        {
            string strFileContent = "";
            m_strError = "";
            try
            {
                strFileContent = File.ReadAllText(strFilename);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllText of file " + strFilename + ", Exception : " + ex.Message, "DBFileManager");
                m_strError = ex.Message;
                strFileContent = "";
            }
            return strFileContent;
        }

        public byte[] ReadAllBytes(string strFilename, string strMailDataFolder, string strIdentity)
        {
            byte[] arrTarget = null;
            m_strError = "";
            try
            {
                arrTarget = File.ReadAllBytes(strFilename);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllBytes of file " + strFilename + ", Exception : " + ex.Message, "DBFileManager");
                m_strError = ex.Message;
                // Failure gives null, while an empty file gives an empty array, so callers can
                // test for null.
                arrTarget = null;
            }
            return arrTarget;
        }

        public bool WriteAllText(string strFilename, string strMailDataFolder, string strIdentity, string strText)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                // GetDirectoryName yields null for a root path and "" for a bare file name. In
                // those cases no folder is created and the file is written relative to the working
                // directory. An existing file is overwritten.
                string strFilePath = System.IO.Path.GetDirectoryName(strFilename);
                if (!string.IsNullOrEmpty(strFilePath) && !Directory.Exists(strFilePath))
                    Directory.CreateDirectory(strFilePath);
                File.WriteAllText(strFilename, strText);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("WriteAllText, Exception : " + ex.Message + ", File : " + strFilename, "DBFileManager");
                bRet = false;
            }
            return bRet;
        }

        public bool WriteAllBytes(string strFilename, string strMailDataFolder, string strIdentity, byte[] arrBytes)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                // Creates the folder the same way as WriteAllText, so a nested path of missing
                // folders is created in one step.
                string strFilePath = System.IO.Path.GetDirectoryName(strFilename);
                if (!string.IsNullOrEmpty(strFilePath) && !Directory.Exists(strFilePath))
                    Directory.CreateDirectory(strFilePath);
                File.WriteAllBytes(strFilename, arrBytes);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to WriteAllBytes : " + strFilename + " , Exception : " + ex.Message, "DBFileManager");
                m_strError = ex.Message;
                bRet = false;
            }
            return bRet;
        }

        public bool FileExists(string strFilename, string strMailDataFolder, string strIdentity)
        {
            bool bRet = false;
            m_strError = "";
            try
            {
                // File.Exists reports false for bad or inaccessible paths instead of throwing, so
                // the catch is rarely reached.
                bRet = File.Exists(strFilename);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                bRet = false;
                KHelper.fnCaptureLogsToModuleFile("WriteAllExists : " + strFilename + ", Exception :" + ex.Message, "DBFileManager");
            }
            return bRet;
        }

        public bool FileDelete(string strFilename, string strMailDataFolder, string strIdentity)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                // File.Delete does not treat a missing file as an error, so that case returns
                // true. A missing folder in the path or a locked file returns false.
                File.Delete(strFilename);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("FileDelete : " + strFilename + ", Exception : " + ex.Message, "DBFileManager");
                bRet = false;
            }
            return bRet;
        }
        public bool DirectoryExists(string strDirectoryName, string strMailDataFolder, string strIdentity)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                bRet = Directory.Exists(strDirectoryName);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("DirectoryExists : " + strDirectoryName + ", Exception : " + ex.Message, "DBFileManager");
                bRet = false;
            }
            return bRet;
        }
        public bool DirectoryCreate(string strDirectoryName, string strMailDataFolder, string strIdentity)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                // Creates every missing folder on the path and succeeds when the folder already
                // exists.
                Directory.CreateDirectory(strDirectoryName);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("DirectoryCreate : " + strDirectoryName + ", Exception : " + ex.Message, "DBFileManager");
                bRet = false;
            }
            return bRet;
        }
        public bool DirectoryDelete(string strDirectoryName, string strMailDataFolder, string strIdentity)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                // The delete is recursive, so all files and subfolders go with the folder; a
                // missing folder throws and returns false.
                Directory.Delete(strDirectoryName, true);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("DirectoryExists : " + strDirectoryName + ", Exception : " + ex.Message, "DBFileManager");
                bRet = false;
            }
            return bRet;
        }
        public bool DeleteEmail(string strMailDataFolder, string strIdentity)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                // Removes the identity's whole folder under the mail data folder, with everything
                // inside it; for example, folder M and identity X remove M\X.
                Directory.Delete(Path.Combine(strMailDataFolder, strIdentity), true);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("DeleteEmail : " + strIdentity + ", Exception : " + ex.Message, "DBFileManager");
                bRet = false;
            }
            return bRet;
        }
        public bool FileRename(string strFilename, string strMailDataFolder, string strIdentity, string strDestinationFilename)
        {
            bool bRet = true;
            m_strError = "";
            try
            {
                // File.Move fails when the destination already exists or the source is missing,
                // and this then returns false.
                File.Move(strFilename, strDestinationFilename);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("FileDelete : " + strFilename + ", Exception : " + ex.Message, "DBFileManager");
                bRet = false;
            }
            return bRet;
        }
    }
}
