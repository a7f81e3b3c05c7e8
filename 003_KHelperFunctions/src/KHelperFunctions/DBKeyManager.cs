/*
 * Manages timestamped key files and their table rows. The constructor reads a connection string
 * and a key base folder from configuration. The file methods wrap System.IO with the same clear,
 * catch, log and fallback pattern as DBFileManager, logging under "DBKeyManager". LatestFile picks
 * the newest matching decrypt file in a folder by the time written into its name. DeleteEmail
 * removes an email's rows from the MySQL keyfiles table.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO;
using System.Linq;

namespace KHelperFunctions
{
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
            // The base folder is lowercased and made to end with a backslash, so a file name can
            // be appended directly; an empty setting becomes a lone backslash.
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
				// Unlike DBFileManager.WriteAllText, this creates no folder, so a missing folder
				// makes it return false.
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
				// Without the overwrite flag, File.Copy throws when the destination exists, so
				// this returns false.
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

		public string LatestFile(string strLoginId, string strKeyBasePath, int nType = 0)
		{
			string strLatestFile = "";
			m_strError = "";
			try
			{
				DirectoryInfo objDRInfo = new DirectoryInfo(strKeyBasePath);
				// Matches names of the form <login>_DECRYPT_YYYY_MM_DD_HH_mm_ss.txt, ignoring
				// case. The login is escaped so that characters such as '.' or '+' in it match
				// literally.
				var regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(strLoginId) + "_DECRYPT_[0-9]{4}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}.txt$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				// GetFiles throws for a missing folder, and the catch turns that into an empty
				// result.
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
							// The time in the name, not the file's write time, decides which file
							// is newest. An impossible time such as month 13 makes ParseExact
							// throw, and the catch then returns "" for the whole search.
							DateTime dtNew = DateTime.ParseExact(strYYYYMMDD, "yyyy_MM_dd_HH_mm_ss", null);

							// Strict greater-than keeps the first file found when two names carry
							// the same time; with no matching file the result stays "".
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
			// This is logged on every call, success or failure, through the general info log
			// rather than the module file.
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
						// The email is passed as a parameter rather than spliced into the SQL
						// text. Deleting zero rows still counts as success.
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

        public DateTime GetLastModified(string strFileName)
        {
			DateTime dtLastModified = DateTime.MinValue;
			try
            {
                // A missing file, or any failure, gives DateTime.MinValue; the time returned is in
                // UTC.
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
