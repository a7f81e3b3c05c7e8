using KConfigManager;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace KHelperFunctions
{
	/// <summary>
	/// Bit flags held in one long; each enum value is a single bit.
	/// </summary>
	[Serializable]
	public class Attributes
	{
		public enum ATTRIBUTES : long
		{
			PREVENT_PROFILE_CHANGE = 0x0001,
			HIDE_ADD_ROLES_BUTTON = 0x0002,
			RIGHTS_ALLOW_PORTAL_ACCESS = 0x0004,
			RIGHTS_ALLOW_RESET_ADMIN_PASSWORD = (0x0008),
			RIGHTS_ALLOW_MANAGE_IDENTITY = (0x0010),
			RIGHTS_ALLOW_MANAGE_DOMAINS = (0x0020),
			RIGHTS_ALLOW_MANAGE_CONFIGURATION = (0x0040),
			USER_LOGGED_IN_AS_ROLE_CORPORATE_ADMIN = (0x0080),
			INDIVIDUAL_GEO_FENCE_AVAILABLE = (0x0100),
			CORPORATE_USER_ADDONS_ALLOW_DIGITAL_SIGNATURE = (0x0200),
			CORPORATE_USER_ADDONS_ALLOW_CHANGE_OF_INVITE_MODEL = (0x0400),
			CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_ONLY_MARK_FOR_ENCRYPTION = (0x0800),
			CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_REVIEW_ATTACHMENTS_WITH_SECONDARY_PASSWORD = (0x1000),
			CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_VALID_FROM_FUNCTIONALITY = (0x2000),
			CORPORATE_USER_ADDONS_ALLOW_REVOKE_CAPABILITY = (0x4000),
			CORPORATE_USER_ADDONS_ALLOW_SECURE_SIGN_CAPABILITY = (0x8000),
			CORPORATE_USER_ADDONS_ALLOW_ADDITIONAL_AUTHENTICATION_OPTION = (0x10000),
			CORPORATE_ADMIN_RESTRICTIVE = (0x20000),
			IS_RETAIL_USER = (0x40000)
		}

		private long m_attribute;
		public long AttributeValue
		{
			get
			{
				return m_attribute;
			}
			set
			{
				m_attribute = value;
			}
		}
		public Attributes(ATTRIBUTES attribute)
		{
			m_attribute = Convert.ToInt64(attribute);
		}
		public Attributes(long attribute)
		{
			m_attribute = attribute;
		}

		public void fnSetAttribute(ATTRIBUTES attribute)
		{
			long nAttribute = Convert.ToInt64(attribute);
			// OR sets the bit and keeps the others.
			m_attribute = m_attribute | nAttribute;
		}

		public void fnResetAttribute(ATTRIBUTES attribute)
		{
			long nAttribute = Convert.ToInt64(attribute);
			// Inverting the mask clears only the given bits.
			nAttribute = ~nAttribute;
			m_attribute = m_attribute & nAttribute;
		}

		public bool fnGetAttribute(ATTRIBUTES attribute)
		{
			bool bRet = false;

			long nAttribute = Convert.ToInt64(attribute);
			// True only when every bit of the mask is set, which matters for combined values.
			if ((m_attribute & nAttribute) == nAttribute)
			{
				bRet = true;
			}
			else
			{
				bRet = false;
			}
			return bRet;
		}
	}

    /// <summary>
    /// File and folder operations that log failures and keep the last message in m_strError,
    /// cleared at each call; the folder and identity arguments are ignored except in DeleteEmail.
    /// </summary>
    public class DBFileManager
    {
        private string m_strConnectionString = "";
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
                // Creates the parent folder first so writing into a new folder succeeds.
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
                // Recursive delete removes the folder with all its contents.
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
                // Deletes the identity's whole folder under the mail data folder.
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

    /// <summary>
    /// Key-file storage helper; the base path is lower-cased and always ends with a backslash.
    /// </summary>
    public class DBKeyManager
	{
		private string m_strConnectionString = "";
		public string m_strError = "";
        public string m_strKeyBasePath = "";

        public DBKeyManager()
		{
			m_strError = "";
            m_strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb");
            m_strKeyBasePath = ConfigReader.ConfigReader.fnReadWebConfigData("keysbasefolder", "");
            m_strKeyBasePath = m_strKeyBasePath.ToLower();
            if (!m_strKeyBasePath.EndsWith("\\"))
            {
                m_strKeyBasePath += "\\";
            }
        }

		public string ReadAllText(string strFilename)
		{
			string strFileContent = "";
			m_strError = "";
			try
			{
				strFileContent = File.ReadAllText(strFilename);
			}
			catch (Exception ex)
			{
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllText of file " + strFilename + ", Exception : " + ex.Message, "DBKeyManager");
                m_strError = ex.Message;
				strFileContent = "";
			}
			return strFileContent;
		}

		public byte[] ReadAllBytes(string strFilename)
		{
			byte[] arrTarget = null;
			m_strError = "";
			try
			{
				arrTarget = File.ReadAllBytes(strFilename);
			}
			catch (Exception ex)
			{
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllBytes of file " + strFilename + ", Exception : " + ex.Message, "DBKeyManager");
                m_strError = ex.Message;
				arrTarget = null;
			}
			return arrTarget;
		}

		public bool WriteAllText(string strFilename, string strText)
		{
			bool bRet = true;
			m_strError = "";
			try
			{
				File.WriteAllText(strFilename, strText);
			}
			catch (Exception ex)
			{
				m_strError = ex.Message;
				KHelper.fnCaptureLogsToModuleFile("WriteAllText, Exception : " + ex.Message + ", File : " + strFilename, "DBKeyManager");
				bRet = false;
			}
			return bRet;
		}

		public bool WriteAllBytes(string strFilename, byte[] arrBytes)
		{
			bool bRet = true;
			m_strError = "";
			try
			{
				File.WriteAllBytes(strFilename, arrBytes);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureLogsToModuleFile("Failed to WriteAllBytes : " + strFilename + " , Exception : " + ex.Message, "DBKeyManager");
				m_strError = ex.Message;
				bRet = false;
			}
			return bRet;
		}
		
		public bool FileExists(string strFilename)
		{
			bool bRet = false;
			m_strError = "";
			try
			{
				bRet = File.Exists(strFilename);
			}
			catch(Exception ex)
			{
				m_strError = ex.Message;
				bRet = false;
				KHelper.fnCaptureLogsToModuleFile("FileExists : " + strFilename + ", Exception :" + ex.Message, "DBKeyManager");
			}
			return bRet;
		}

		public bool FileDelete(string strFilename)
		{
			bool bRet = true;
			m_strError = "";
			try
			{
				File.Delete(strFilename);
			}
			catch(Exception ex)
			{
				m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("FileDelete : " + strFilename + ", Exception : " + ex.Message, "DBKeyManager");
                bRet = false;
			}
			return bRet;
		}

		public bool FileMove(string strSrcFilename, string strDestFilename)
		{
			bool bRet = true;
			m_strError = "";
			try
			{
				File.Move(strSrcFilename, strDestFilename);
			}
			catch(Exception ex)
			{
				m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("FileMove : " + strSrcFilename + ", Exception : " + ex.Message, "DBKeyManager");
                bRet = false;
			}
			return bRet;
		}

		public bool FileCopy(string strSrcFilename, string strDestFilename)
		{
			bool bRet = true;
			m_strError = "";
			try
			{
				File.Copy(strSrcFilename, strDestFilename);
			}
			catch (Exception ex)
			{
				m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("FileCopy : " + strSrcFilename + ", Exception : " + ex.Message, "DBKeyManager");
                bRet = false;
			}
			return bRet;
		}

		/// <summary>
		/// Returns the full path of the newest LOGIN_DECRYPT_yyyy_MM_dd_HH_mm_ss.txt file, ordered
		/// by the timestamp in the name rather than file times; an empty string if none match or on
		/// error.
		/// </summary>
		public string LatestFile(string strLoginId, string strKeyBasePath, int nType = 0)
		{
			string strLatestFile = "";
			m_strError = "";
			try
			{
				DirectoryInfo objDRInfo = new DirectoryInfo(strKeyBasePath);
				var regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(strLoginId) + "_DECRYPT_[0-9]{4}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}.txt$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				var objFileInfo = objDRInfo.GetFiles("*.txt").Where(path => regex.IsMatch(path.Name)).ToList();
				DateTime dtLatestLastModified = DateTime.MinValue;
				foreach (System.IO.FileInfo objFI in objFileInfo)
				{
					string input = objFI.Name;
					System.Text.RegularExpressions.Regex objRegEx = new System.Text.RegularExpressions.Regex(@"[0-9]{4}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}");
					System.Text.RegularExpressions.Match objMatch = objRegEx.Match(input);
					if (objMatch != null && objMatch.Value != null)
					{
						string strYYYYMMDD = objMatch.Value.ToString();

						if (!String.IsNullOrEmpty(strYYYYMMDD))
						{
							DateTime dtNew = DateTime.ParseExact(strYYYYMMDD, "yyyy_MM_dd_HH_mm_ss", null);

							// Strictly greater, so of two equal timestamps the first one listed
							// wins.
							if (dtNew > dtLatestLastModified)
							{
								strLatestFile = objFI.FullName;
								dtLatestLastModified = dtNew;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				m_strError = ex.Message;
				strLatestFile = "";
				KHelper.fnCaptureLogsToModuleFile("LatestFile : " + strLoginId + ", Exception :" + ex.Message, "DBKeyManager");
			}
			KHelper.fnCaptureInfoToLogs("LatestFile : Before return finel strLatestFile = " + strLatestFile, false, "");
			return strLatestFile;
		}

		public bool DeleteEmail(string strEmail)
		{
			bool bRet = true;
			m_strError = "";
			try
			{
				using (MySqlConnection objConnection = new MySqlConnection(m_strConnectionString))
				{
					objConnection.Open();
					using (MySqlCommand objCommand = new MySqlCommand())
					{
						string strSQL = "delete from keyfiles where email=@email";
						objCommand.Parameters.AddWithValue("@email", strEmail);
						objCommand.Connection = objConnection;
						objCommand.CommandText = strSQL;
						objCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				m_strError = ex.Message;
				KHelper.fnCaptureLogsToModuleFile("DeleteEmail : " + strEmail + ", Exception : " + ex.Message, "DBKeyManager");
				bRet = false;
			}
			return bRet;
		}

        /// <summary>
        /// Returns the UTC last write time, or DateTime.MinValue when the file is missing or cannot
        /// be read.
        /// </summary>
        public DateTime GetLastModified(string strFileName)
        {
			DateTime dtLastModified = DateTime.MinValue;
			try
            {
                if(File.Exists(strFileName))
                {
					FileInfo objFileInfo = new FileInfo(strFileName);
					dtLastModified = objFileInfo.LastWriteTimeUtc;
                }
            }
            catch(Exception ex)
            {
				m_strError = ex.Message;
				KHelper.fnCaptureLogsToModuleFile("GetLastModified : " + strFileName + ", Exception : " + ex.Message, "DBKeyManager");
            }
			return dtLastModified;
        }
    }
}
