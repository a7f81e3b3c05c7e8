/*
 * Keeps company metadata for each email in the MySQL table gdpr_user_company_info and finds or
 * creates a GDPR folder under the configured gss folder. Saving first looks the email up, then
 * inserts or updates the row. Reading joins the metadata of every matching row. Both database
 * methods open the connection they are given and close it in finally, so it must arrive closed.
 * Errors come back through strError instead of being thrown.
 */
using ConfigReader;
using DaldeRen;
using KConfigManager;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;

namespace KHelperFunctions
{
    public class GDPRConsentsFunctions
    {
        /// <summary>
        /// On failure strError is set, and the returned value is whatever path had been built so
        /// far. It is empty if the failure happened before the combine.
        /// </summary>
        public static string fnGetFolderPathForGDPR(out string strError)
        {
            string path = "";
            strError = "";
            try
            {
                string strAppliancePath = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
                // A trailing backslash is ensured so the file name joins correctly: C:\App becomes
                // C:\App\GalaxkeyConfig.xml.
                if (!strAppliancePath.EndsWith("\\"))
                    strAppliancePath += "\\";
                string strGalileoConfigFile = strAppliancePath + "GalaxkeyConfig.xml";
                KConfigMgr objKConfigMgr = new KConfigMgr(strGalileoConfigFile, true);
                string gdprFolderName = "GDPR";
                string gssFolder = objKConfigMgr.fnGetStringValue("gss", "gssfolderpath", "");

                // If gssfolderpath is unset, the empty default makes this the relative path GDPR.
                path = Path.Combine(gssFolder, gdprFolderName);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                strError = "Exception occured while getting path of folder for GDPR.";
                KHelper.fnCaptureInfoToLogs("ERROR: " + ex.Message, false, "");
            }
            return path;
        }
        public static bool fnSaveGDPRCompanyInfo(string email, string info, MySqlConnection connection, out string strError, out string strResult)
        {
            bool bResult = false;
            strError = string.Empty;
            MySqlDataReader dataReader = null;
            MySqlCommand cmdObj = null;
            string strQuery = string.Empty;
            strResult = string.Empty;
            try
            {
                bool insertOperation = false;
                connection.Open();
                strQuery = "SELECT gdpr_user_company_info_id FROM gdpr_user_company_info WHERE Lower(email)=@email";
                cmdObj = new MySqlCommand(strQuery, connection);
                // The lookup ignores case because the column is lowered in SQL and the argument is
                // lowered here, so Bob@x and bob@x match the same row.
                cmdObj.Parameters.Add("@email", MySqlDbType.VarChar).Value = email.ToLower();
                dataReader = cmdObj.ExecuteReader();
                if (!dataReader.HasRows)
                {
                    insertOperation = true;
                }
                // The reader must be closed before the next command runs on the same connection,
                // because MySQL Connector allows only one open reader per connection.
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }
                // The timestamp is UTC and uses the invariant culture, so its text does not depend
                // on the server's locale settings.
                string strCurDate = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                if (insertOperation)
                {
                    strQuery = "INSERT INTO gdpr_user_company_info (email, metadata, modified) VALUES (@email, @metadata, @modified)";
                }
                else
                {
                    strQuery = "UPDATE gdpr_user_company_info SET metadata=@metadata, modified=@modified WHERE Lower(email)=@lowerEmail";
                }

                cmdObj = null;
                cmdObj = new MySqlCommand(strQuery, connection);
                // Both email parameters are added whichever statement was chosen. The insert keeps
                // the caller's original casing, while the update matches on the lowered form and
                // changes every matching row.
                cmdObj.Parameters.AddWithValue("@email", email);
                cmdObj.Parameters.AddWithValue("@lowerEmail", email.ToLower());
                cmdObj.Parameters.AddWithValue("@metadata", info);
                cmdObj.Parameters.AddWithValue("@modified", strCurDate);
                bResult = (cmdObj.ExecuteNonQuery() > 0);
                // strResult starts empty, so it ends up as the text True or False.
                strResult = strResult + bResult.ToString();
            }
            catch (Exception ex)
            {
                strError = ex.Message;

            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return bResult;
        }

        /// <summary>
        /// Returns true whenever the query runs, even when no row matches, in which case strResult
        /// stays empty. The metadata of multiple matching rows is joined with no separator.
        /// </summary>
        public static bool fnGetGDPRCompanyInfo(string sEmail, MySqlConnection connection, out string strError, out string strResult)
        {
            bool bResult = false;
            strError = string.Empty;
            MySqlDataReader dataReader = null;
            strResult = string.Empty;
            try
            {
                connection.Open();
                MySqlCommand objCommand = new MySqlCommand("SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=@email", connection);
                objCommand.Parameters.Add("@email", MySqlDbType.VarChar).Value = sEmail.ToLower();
                dataReader = objCommand.ExecuteReader();
                if (dataReader.HasRows)  // Checking if any record exists
                {
                    while (dataReader.Read())
                    {
                        string info = "";
                        object val = dataReader["metadata"];
                        if (val != null && val != DBNull.Value)
                        {
                            // The value is cast to bytes and decoded as UTF-8. A value of any
                            // other type throws InvalidCastException, which is reported through
                            // strError.
                            byte[] infoAsBytes = (byte[])val;
                            if (infoAsBytes != null && infoAsBytes.Length > 0)
                                info = Encoding.UTF8.GetString(infoAsBytes);
                        }

                        strResult = strResult + info;
                    }
                }
                bResult = true;
            }
            catch (Exception ex) //Return Error
            {
                strError = ex.Message;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return bResult;
        }
    }
}
