using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MySql.Data.MySqlClient;
using System.Net;
using ConfigReader;
using System.Runtime.CompilerServices;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Security.Cryptography;
using KConfigManager;
using System.IO;
using Newtonsoft.Json;
using KSecure;
using QuatefenCore;
using System.Xml.Linq;
using GXK;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Text;
using System.Security.Claims;
using System.Data;
using GalaxkeyCore;

namespace KHelperFunctions
{
	public sealed class LockChatFunctions
	{
		/// <summary>
		/// Cache used only by fnGetTableNameAsFound. The outer key is the appliance folder and the
		/// inner map goes from a lower-cased table name to the name exactly as information_schema
		/// reports it. Both levels compare case-insensitively, so "ofMucRoom" and "ofmucroom" share
		/// one entry. Entries are added and overwritten but never removed by this class, so the
		/// cache lives for the life of the process.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, string>> m_diOpenfireTableNames = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Separators accepted in configured lists. fnGetFilterList and the file-extension and
		/// domain checks in fnValidateLockChatEnterpriseConfiguration split on these, so "a,b;c|d"
		/// yields four entries.
		/// </summary>
		public static char[] ListSplitCharacters { get; } = new char[] { ',', ';', '|' };

		#region Constants
		/// <summary>
		/// Folder names joined under the gss folder path read from the appliance config. For
		/// example, GetMediaPathForIdentity builds base/LockChat/Media/&lt;identity&gt; and
		/// GetBasePathForTempMessages builds base/LockChat/Messages.
		/// </summary>
		public const string LOCKCHAT_BASE_PATH = "LockChat";
		
		public const string LOCKCHAT_MEDIA_PATH = "Media";
		
		public const string LOCKCHAT_TEMP_MESSAGES_PATH = "Messages";

		/// <summary>
		/// The review folders sit at base/LockChat/Audits/&lt;name&gt;. Active holds the review
		/// request files searched by session token. fnGetPlaybackServiceFolderPath returns the
		/// Processing folder, while fnGetPlaybackProcessingPath returns the Inprogress folder, so
		/// the method names do not map one-to-one onto the folder names.
		/// </summary>
		public const string DATABASE_FOLDER = "Database";
		public const string AUDITS_FOLDER = "Audits";
		public const string ACTIVE_REVIEW_FOLDER = "Active";
		public const string INACTIVE_REVIEW_FOLDER = "Inactive";
		public const string REVIEW_PROCESSING_FOLDER = "Processing";
		public const string INPROGRESS_REVIEW_FOLDER = "Inprogress";

		public const string PLAYBACK_SERVICE_PATH = "LockChatPlaybackService";

		/// <summary>
		/// Folder under the gss path that holds recording key files.
		/// fnGetRecordingKeysPathForHybrid names each file after one of the RECORDING_* key
		/// constants below.
		/// </summary>
		public const string RECORDING_KEYS_BASE_PATH = "LockChatKeys";
		/// <summary>
		/// Unlike DB_DATE_FORMAT, this pattern appends a colon and two fractional digits
		/// (hundredths of a second) after the seconds.
		/// </summary>
		public const string GWP_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss:ff";
		
		/// <summary>
		/// Most dates bound to MySQL in this class are formatted with this pattern, so the stored
		/// values lose fractions of a second and use a 24-hour clock.
		/// </summary>
		public const string DB_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
		
		public const short MAX_AUTHENTICATION_RETRIES = 5;
		
		public const string MANAGER_AUDIT_AGENT = "Quatefen Manager";
		
		public const int DEVICE_NAME_LENGTH = 100;
		
		public const string RECORDING_GXK_USER = "lockchat_compliance_recording";

		public const string OTP_ACCEPTABLE_COUNT = "LOCKCHAT_OTP_ACCEPTABLE_COUNT";
		
		public const string RECORDING_ENABLED = "LOCKCHAT_COMPLIANCE_RECORDING";
		
		public const string RECORDING_ENCRYPTION_ID = "LOCKCHAT_COMPLIANCE_RECORDING_DECRYPTION_KEY_RANDOM_USER";
		
		/// <summary>
		/// Five of these constant values, from RECORDING_ENCRYPTION_KEY through
		/// RECORDING_ENCRYPTION_KEY_SECOND_PART, also serve as file names inside the
		/// RECORDING_KEYS_BASE_PATH folder. Changing a value therefore changes which file
		/// fnGetRecordingKeysPathForHybrid points at.
		/// </summary>
		public const string RECORDING_ENCRYPTION_KEY = "LOCKCHAT_COMPLIANCE_RECORDING_ENCRYPTION_KEY";
		
		public const string RECORDING_DECRYPTION_KEY = "LOCKCHAT_COMPLIANCE_RECORDING_DECRYPTION_KEY";
		
		public const string RECORDING_RANDOM_ENCRYPTION_KEY = "LOCKCHAT_COMPLIANCE_RECORDING_RANDOM_ENCRYPTION_KEY";

		public const string RECORDING_ENCRYPTION_KEY_FIRST_PART = "LOCKCHAT_COMPLIANCE_RECORDING_DECRYPTION_KEY_FIRST_PART";

		public const string RECORDING_ENCRYPTION_KEY_SECOND_PART = "LOCKCHAT_COMPLIANCE_RECORDING_DECRYPTION_KEY_SECOND_PART";
		
		public const string AUTHORISER_INVITATION_EXPIRATION_TIMEOUT = "LOCKCHAT_AUTHORISER_INVITATION_EXPIRATION_TIMEOUT";
		
		public const string RETENTION_FOR_RECORDED_MESSAGES = "LOCKCHAT_RETENTION_FOR_RECORDED_MESSAGES";
	
		public const string RETENTION_FOR_ATTACHMENTS = "LOCKCHAT_RETENTION_FOR_ATTACHMENTS";

		public const string EXPIRATION_FOR_PLAYBACK_INVITE = "LOCKCHAT_EXPIRATION_FOR_PLAYBACK_INVITE";

		/// <summary>
		/// fnUpdateTaskStatus compares the task's failed count against this value after
		/// incrementing it. With a limit of 5, the fifth failure marks the task
		/// FAILED_AFTER_RETRIES and failures one to four leave it FAILED.
		/// </summary>
		public const int TASK_MAX_RETRY_COUNT = 5;
		/// <summary>
		/// Module log file names passed to fnLog and KHelper. Of these, fnAddRecordingMessage uses
		/// RECORDING_LOG_FILE directly.
		/// </summary>
		public const string NOTIFICATION_HANDLER_LOG_FILE = "LockChatNotifications";
		public const string ACKNOWLEDGEMENT_LOG_FILE = "LockChatAckHandler";
		public const string RECORDING_LOG_FILE = "LockChatRecording";
		public const string PLAYBACK_LOG_FILE = "LockChatPlayback";
		#endregion

		#region Public Methods
		/// <summary>
		/// Registers a device and identity pair by storing the SHA512 hash of "deviceid_identity"
		/// in api_token. The method first looks for any row with that hash, including rows marked
		/// deleted, and inserts a new row only when none exists. It returns true when a row was
		/// already present or the insert affected exactly one row, and false on any exception,
		/// including a failure to connect.
		/// </summary>
		public static bool fnGenerateAPIToken(string strDeviceId, string strIdentity)
		{
			bool bSuccess = false;
			try
			{
				// Both parts are lower-cased before hashing, so the hash ignores case: "ABC" and
				// "User@X" hash the string "abc_user@x". fnVerifyAPIToken and fnDeleteAPIToken
				// build the identical string, so all three methods must change together.
				string strDeviceIdHash = KSecure.SimpleHash.ComputeHash(strDeviceId.ToLower() + "_" + strIdentity.ToLower(), "SHA512", false);

				string strCountQuery = "SELECT api_token_id FROM api_token WHERE device_id_hash=@device_id_hash;";

				Dictionary<string, object> diParameters = new Dictionary<string, object>()
				{
					{ "@device_id_hash", strDeviceIdHash }
				};

				using (var connection = fnConnectToDatabase())
				{
					// The reader is closed by its using block before the insert runs on the same
					// connection. MySql.Data allows only one open data reader per connection, so
					// the insert cannot be nested inside the reader block.
					bool bTokenPresent = false;
					using (var command = fnGetCommand(strCountQuery, connection, diParameters))
					{
						using (var reader = command.ExecuteReader())
						{
							if (reader.HasRows)
							{
								bTokenPresent = true;
							}
						}
					}

					if (!bTokenPresent)
					{
						DateTime now = DateTime.UtcNow;
						// The same parameter dictionary is reused, so @device_id_hash stays bound
						// for the insert. Created and modified receive the same UTC instant,
						// formatted with DB_DATE_FORMAT.
						diParameters.Add("@created", now.ToString(LockChatFunctions.DB_DATE_FORMAT));
						diParameters.Add("@modified", now.ToString(LockChatFunctions.DB_DATE_FORMAT));

						string strInsertQuery = "INSERT INTO api_token (`device_id_hash`,`created`, `modified`, `deleted`) VALUES (@device_id_hash, @created, @modified, 0);";

						using (var command = fnGetCommand(strInsertQuery, connection, diParameters))
						{
							bSuccess = command.ExecuteNonQuery() == 1;
						}
					}
					else
					{
						// An existing row counts as success without updating its modified or
						// deleted columns, so a row with deleted=1 stays deleted and
						// fnVerifyAPIToken will still reject it.
						bSuccess = true;
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Decides whether a device may call the API, in three stages. First, if web config
		/// "verify_hash" is present and Base64-decodes to "0", the method returns true without any
		/// lookup. Next, identities in the lc_api_token_filter list pass. Otherwise the result is
		/// true only when a non-deleted api_token row matches the hash. An exception in the first
		/// stage is logged and the later checks still run; an exception in the later stages gives
		/// false.
		/// </summary>
		public static bool fnVerifyAPIToken(string strDeviceId, string strIdentity)
		{
			try
			{
				var verification = ConfigReader.ConfigReader.fnReadWebConfigData("verify_hash","");

				if (!string.IsNullOrEmpty(verification))
				{
					verification = KHelper.fnConvertFromBase64ForUTF8(verification);
					if (verification == "0")
					{
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}

			bool bSuccess = false;

			try
			{
				if (fnIsInFilterList(strIdentity))
				{
					// Do not require API tokens for users in the filter list
					return true;
				}

				string strDeviceIdHash = KSecure.SimpleHash.ComputeHash(strDeviceId.ToLower() + "_" + strIdentity.ToLower(), "SHA512", false);

				// Unlike the lookup in fnGenerateAPIToken, this query filters on deleted=0, so a
				// soft-deleted token fails verification.
				string strQuery = "SELECT device_id_hash FROM api_token WHERE device_id_hash=@device_id_hash AND deleted=0;";

				Dictionary<string, object> diParameters = new Dictionary<string, object>()
				{
					{ "@device_id_hash", strDeviceIdHash }
				};

				using (var connection = fnConnectToDatabase())
				{
					using (var command = fnGetCommand(strQuery, connection, diParameters))
					{
						using (var reader = command.ExecuteReader())
						{
							if (reader.HasRows)
							{
								bSuccess = true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Hard-deletes every api_token row for the pair's hash. The result starts as true and only
		/// an exception sets it to false, so deleting a pair that has no row still returns true.
		/// </summary>
		public static bool fnDeleteAPIToken(string strDeviceId, string strIdentity)
		{
			bool bSuccess = true;
			try
			{
				string strDeviceIdHash = KSecure.SimpleHash.ComputeHash(strDeviceId.ToLower() + "_" + strIdentity.ToLower(), "SHA512", false);

				string strQuery = "DELETE FROM api_token WHERE device_id_hash=@device_id_hash;";

				using (var connection = fnConnectToDatabase())
				{
					Dictionary<string, object> diParameters = new Dictionary<string, object>()
					{
						{ "@device_id_hash", strDeviceIdHash }
					};

					using (var command = fnGetCommand(strQuery, connection, diParameters))
					{
						command.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Writes one audits row on the caller's open connection and returns true when exactly one
		/// row is inserted. When IPLocation is empty it is filled first from
		/// fnGetGeoLocationDetailsForIP, and that change stays on the passed object. AuditAction is
		/// stored as its enum name and Timestamp uses DB_DATE_FORMAT. A null lockChatAudit throws
		/// inside the try and yields false.
		/// </summary>
		public static bool fnAddAudit(LockChatAudit lockChatAudit, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				if (string.IsNullOrEmpty(lockChatAudit.IPLocation))
				{
					lockChatAudit.IPLocation = fnGetGeoLocationDetailsForIP(lockChatAudit.PublicIP);
				}

				// Insert audit in the database
				string strSQL = "INSERT INTO audits (email, action, device, timestamp, public_ip, ip_location, details) VALUES (@email, @action, @device, @timestamp, @public_ip, @ip_location, @details);";

				Dictionary<string, object> diParameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
				{
					{ "@email", lockChatAudit.Email },
					{ "@action", lockChatAudit.AuditAction.ToString() },
					{ "@device", lockChatAudit.Device },
					{ "@timestamp", lockChatAudit.Timestamp.ToString(LockChatFunctions.DB_DATE_FORMAT) },
					{ "@public_ip", lockChatAudit.PublicIP },
					{ "@ip_location", lockChatAudit.IPLocation },
					{ "@details", lockChatAudit.Details }
				};

				using (var command = fnGetCommand(strSQL, connection, diParameters))
				{
					bSuccess = command.ExecuteNonQuery() == 1;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, connection == null ? null : connection.ConnectionString, "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Opens a connection to the audit schema (audits_db_name) for this single insert and
		/// disposes it afterwards. fnConnectToAuditDatabase does not catch its own errors, so a bad
		/// config or an unreachable server is caught here and returns false.
		/// </summary>
		public static bool fnAddAudit(LockChatAudit lockChatAudit)
		{
			bool bSuccess = false;
			try
			{
				using (var connection = fnConnectToAuditDatabase())
				{
					bSuccess = fnAddAudit(lockChatAudit, connection);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}
		
		/// <summary>
		/// Builds base/LockChat/Audits/Active from "gss/gssfolderpath" in the appliance config and
		/// creates the folder if it is missing. When the config file is absent the path stays "",
		/// Directory.CreateDirectory("") throws, and that exception is logged so "" is returned.
		/// Every method that lists review files depends on this path.
		/// </summary>
		public static string fnGetActiveReviewPath(string strApplianceFolder = "")
		{
			string strActiveReviewPath = "";
			try
			{
				string strBasePath;
				if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strBasePath))
				{
					strActiveReviewPath = Path.Combine(strBasePath, LOCKCHAT_BASE_PATH, AUDITS_FOLDER, ACTIVE_REVIEW_FOLDER);
				}

				if (!Directory.Exists(strActiveReviewPath))
				{
					Directory.CreateDirectory(strActiveReviewPath);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strActiveReviewPath;
		}
		
		/// <summary>
		/// Same construction and creation as fnGetActiveReviewPath, but for the Inactive folder. An
		/// empty path is again returned after a logged exception when the config file is absent.
		/// </summary>
		public static string fnGetInactiveReviewPath(string strApplianceFolder = "")
		{
			string strInactiveReviewPath = "";
			try
			{
				string strBasePath;
				if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strBasePath))
				{
					strInactiveReviewPath = Path.Combine(strBasePath, LOCKCHAT_BASE_PATH, AUDITS_FOLDER, INACTIVE_REVIEW_FOLDER);
				}

				if (!Directory.Exists(strInactiveReviewPath))
				{
					Directory.CreateDirectory(strInactiveReviewPath);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strInactiveReviewPath;
		}

		/// <summary>
		/// Returns the Processing folder (REVIEW_PROCESSING_FOLDER), creating it if needed.
		/// fnGetProcessingPlaybackTaskFiles lists this folder.
		/// </summary>
		public static string fnGetPlaybackServiceFolderPath(string strApplianceFolder = "")
		{
			string strProcessingReviewPath = "";
			try
			{
				string strBasePath;
				if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strBasePath))
				{
					strProcessingReviewPath = Path.Combine(strBasePath, LOCKCHAT_BASE_PATH, AUDITS_FOLDER, REVIEW_PROCESSING_FOLDER);
				}

				if (!Directory.Exists(strProcessingReviewPath))
				{
					Directory.CreateDirectory(strProcessingReviewPath);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strProcessingReviewPath;
		}

		/// <summary>
		/// Lists the top-level *.txt files in the Processing folder. The result is null when
		/// listing fails, for example when the folder path came back as "", so callers must check
		/// for null as well as for an empty array.
		/// </summary>
		public static string[] fnGetProcessingPlaybackTaskFiles(string strApplianceFolder = "")
		{
			string[] filesToProcess = null;
			try
			{
				filesToProcess = Directory.GetFiles(fnGetPlaybackServiceFolderPath(strApplianceFolder), "*.txt", SearchOption.TopDirectoryOnly);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return filesToProcess;
		}

		/// <summary>
		/// Lists the top-level *.txt files in the Inactive folder, with the same null-on-failure
		/// contract as fnGetProcessingPlaybackTaskFiles.
		/// </summary>
		public static string[] fnGetInactivePlaybackTaskFiles(string strApplianceFolder = "")
		{
			string[] filesToProcess = null;
			try
			{
				filesToProcess = Directory.GetFiles(fnGetInactiveReviewPath(strApplianceFolder), "*.txt", SearchOption.TopDirectoryOnly);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return filesToProcess;
		}

		/// <summary>
		/// Returns the Inprogress folder (INPROGRESS_REVIEW_FOLDER), creating it if needed. The
		/// return variable's name refers to processing, but the folder is Inprogress.
		/// </summary>
		public static string fnGetPlaybackProcessingPath(string strApplianceFolder = "")
		{
			string strProcessingReviewPath = "";
			try
			{
				string strBasePath;
				if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strBasePath))
				{
					strProcessingReviewPath = Path.Combine(strBasePath, LOCKCHAT_BASE_PATH, AUDITS_FOLDER, INPROGRESS_REVIEW_FOLDER);
				}

				if (!Directory.Exists(strProcessingReviewPath))
				{
					Directory.CreateDirectory(strProcessingReviewPath);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strProcessingReviewPath;
		}

		/// <summary>
		/// Finds an active review request by session token. The result is the first file path in
		/// the Active folder containing "&lt;token&gt;_", for example ".../abc_17.txt" for token
		/// "abc". It returns null when files exist but none match, because FirstOrDefault yields
		/// null, and "" when the folder is empty or cannot be listed.
		/// </summary>
		public static string fnGetReviewRequestPathUsingSessionToken(string strSessionToken, string strApplianceFolder = "")
		{
			string strMatchedRequest = "";
			try
			{
				string[] strFilesInReviewFolder = Directory.GetFiles(fnGetActiveReviewPath(strApplianceFolder), "*.txt", SearchOption.TopDirectoryOnly);
				if (strFilesInReviewFolder != null && strFilesInReviewFolder.Length > 0)
				{
					strMatchedRequest = strFilesInReviewFolder.Where(filePath => filePath.Contains(strSessionToken + "_")).FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strMatchedRequest;
		}

		/// <summary>
		/// Loads and decrypts one review request. nErrorCode starts at 3 and changes only on the
		/// failure branches: 4 for an empty folder, 5 for no matching file, 6 for decryption
		/// yielding empty text. A successful load does not reset it, and neither does an exception
		/// or a JSON result of null, so the code means something only when the method returns null.
		/// </summary>
		public static LockChatPlaybackReviewRequestBackend fnGetReviewRequestForIDUsingSessionToken(string strReviewID, string strSessionToken, string strAppliancePath, out int nErrorCode)
		{
			LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequest = null;
			nErrorCode = 3; // REVIEW_REQUEST_DIRECTORY_NOT_READABLE
			try
			{
				string[] strFilesInReviewFolder = Directory.GetFiles(fnGetActiveReviewPath(strAppliancePath), "*.txt", SearchOption.TopDirectoryOnly); // Get all files in the review folder
				if (strFilesInReviewFolder != null && strFilesInReviewFolder.Length > 0)
				{
					// The match is a substring test on the full path against "<token>_<reviewId>",
					// and the first file listed wins. The review ID must therefore appear right
					// after the token and underscore in the file name.
					string strFoundRequest = strFilesInReviewFolder.Where(fileName => fileName.Contains(strSessionToken + "_" + strReviewID)).FirstOrDefault();
					if (!string.IsNullOrEmpty(strFoundRequest) && File.Exists(strFoundRequest))
					{
						string strReviewData;
						// The file holds text encrypted with the shared Constants.IOSEXCHANGE key.
						// The decrypted text is JSON for LockChatPlaybackReviewRequestBackend.
						SymmIOS.Decrypt(File.ReadAllText(strFoundRequest), Constants.IOSEXCHANGE, out strReviewData);
						if (!string.IsNullOrEmpty(strReviewData))
						{
							lockChatPlaybackReviewRequest = JsonConvert.DeserializeObject<LockChatPlaybackReviewRequestBackend>(strReviewData);
							if (lockChatPlaybackReviewRequest != null)
							{
								// The path of the matched file is stored on the request object,
								// which gives callers the exact file that backs the request.
								lockChatPlaybackReviewRequest.ActiveReviewFilePath = strFoundRequest;
							}
						}
						else
						{
							nErrorCode = 6; // REVIEW_FILE_NOT_DECRYPTED
						}
					}
					else
					{
						nErrorCode = 5; // REVIEW_REQUEST_NOT_FOUND
					}
				}
				else
				{
					nErrorCode = 4; // NO_REVIEW_REQUEST_TO_BE_VIEWED
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return lockChatPlaybackReviewRequest;
		}

		/// <summary>
		/// Returns true when recorded_messages already holds a non-empty message_id equal to the
		/// given ID. An empty ID returns false without running a query, and a query error is logged
		/// and also gives false.
		/// </summary>
		public static bool fnCheckIfRecordingMessageHandled(string strMessageId, MySqlConnection connection)
		{
			bool bMessageHandled = false;
			try
			{
				if (!string.IsNullOrEmpty(strMessageId))
				{
					string strQuery = "SELECT message_id from recorded_messages where message_id=@messageid;";
					
					using (MySqlCommand command = new MySqlCommand(strQuery, connection))
					{
						command.Parameters.AddWithValue("@messageid", strMessageId);
						using (MySqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read() && reader["message_id"] != null && !string.IsNullOrEmpty(reader["message_id"].ToString()))
							{
								bMessageHandled = true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bMessageHandled;
		}

		/// <summary>
		/// Records a message or a later action on it, depending on ActionType. For MESSAGE it
		/// inserts into recorded_messages and then one recorded_messages_group_members row per
		/// member. For any other action type it looks up the original's recorded_message_id and
		/// inserts an action row. It returns false with strError set when the original is missing,
		/// when a group insert gives no positive id, or on any exception.
		/// </summary>
		public static bool fnAddRecordingMessage(LockChatMessageForRecording lcMessageForRecording, MySqlConnection connection, out string strError)
		{
			bool bSuccess = true;
			strError = "";
			try
			{
				if (lcMessageForRecording.ActionType != LockChatTaskType.MESSAGE)
				{
					// The action branch needs the original message to be recorded first. If the
					// action arrives earlier, the lookup leaves the id at -1 and the method
					// reports "not found".
					string strOriginalMessageQuery = "SELECT recorded_message_id FROM recorded_messages WHERE message_id=@message_id;";

					long nRecordedMessageId = -1;
					using (MySqlCommand command = new MySqlCommand(strOriginalMessageQuery, connection))
					{
						command.Parameters.AddWithValue("@message_id", lcMessageForRecording.MessageID);
						using (MySqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								// Only the first matching row is read, and its value is converted
								// through its string form.
								nRecordedMessageId = Convert.ToInt64(reader["recorded_message_id"].ToString());
							}
						}
					}
					if (nRecordedMessageId > 0)
					{
						// Insert recorded message action in the database
						string strSQL = "INSERT IGNORE INTO recorded_messages_actions (recorded_message_id, action_by, action_type, action_data) VALUES (@recorded_message_id, @action_by, @action_type,@action_data);";

						using (var command = new MySqlCommand(strSQL, connection))
						{
							command.Parameters.AddWithValue("@recorded_message_id", nRecordedMessageId);
							command.Parameters.AddWithValue("@action_by", lcMessageForRecording.From);
							command.Parameters.AddWithValue("@action_type", lcMessageForRecording.ActionType);
							command.Parameters.AddWithValue("@action_data", lcMessageForRecording.ActionData);
							command.ExecuteNonQuery();
						}
					}
					else
					{
						bSuccess = false;
						strError = "Original message with ID " + lcMessageForRecording.MessageID + " not found";
						KHelper.fnCaptureLogsToModuleFile("ERROR: Error while adding recorded message action, original message id not found, message id : " + lcMessageForRecording.MessageID, RECORDING_LOG_FILE);
					}
				}
				else
				{
					// Insert recorded messages in the database
					string strSQL = "INSERT IGNORE INTO recorded_messages (corporate_id, message_id, msg_from, msg_to, message, created, is_group_message) VALUES (@corporate_id, @message_id, @msg_from, @msg_to, @message, @created, @is_group_message);";

					long nRecordedMessageID = -1;
					using (var command = new MySqlCommand(strSQL, connection))
					{
						command.Parameters.AddWithValue("@corporate_id", lcMessageForRecording.CorporateID);
						command.Parameters.AddWithValue("@message_id", lcMessageForRecording.MessageID);
						command.Parameters.AddWithValue("@msg_from", lcMessageForRecording.From);
						command.Parameters.AddWithValue("@msg_to", lcMessageForRecording.To);
						command.Parameters.AddWithValue("@message", lcMessageForRecording.Message);
						command.Parameters.AddWithValue("@created", lcMessageForRecording.Created.ToString(DB_DATE_FORMAT));
						// is_group_message is 1 exactly when GroupMembers has at least one entry.
						// GroupMembers must not be null, or Count throws and the exception branch
						// returns false.
						command.Parameters.AddWithValue("@is_group_message", lcMessageForRecording.GroupMembers.Count > 0 ? 1 : 0);
						command.ExecuteNonQuery();
						// LastInsertedId is the new recorded_message_id. The member rows below
						// need a positive value; when the IGNORE insert added no row, this value
						// is not positive and the group branch reports failure instead of
						// inserting members.
						nRecordedMessageID = command.LastInsertedId;
					}

					if (lcMessageForRecording.GroupMembers.Count > 0)
					{
						if (nRecordedMessageID > 0)
						{
							// The member insert is prepared once with placeholder values, and only
							// @member_email changes inside the loop. Every member row therefore
							// shares one created timestamp taken before the loop.
							string strInsertMembersSQL = "INSERT INTO recorded_messages_group_members (recorded_message_id, member_email, created) VALUES (@recorded_message_id, @member_email, @created)";
							using (MySqlCommand commandMem = new MySqlCommand(strInsertMembersSQL, connection))
							{
								commandMem.Parameters.AddWithValue("@recorded_message_id", nRecordedMessageID);
								commandMem.Parameters.AddWithValue("@member_email", "");
								commandMem.Parameters.AddWithValue("@created", DateTime.UtcNow.ToString(DB_DATE_FORMAT));
								commandMem.Prepare();

								foreach (string strMemberEmail in lcMessageForRecording.GroupMembers)
								{
									commandMem.Parameters["@member_email"].Value = strMemberEmail;
									commandMem.ExecuteNonQuery(); // Insert next record
								}
							}
						}
						else
						{
							bSuccess = false;
							strError = "Couldn't get last insert ID for group message";
							KHelper.fnCaptureLogsToModuleFile(string.Format("Need to insert group members, but got last insert id as: {0} for message ID: {1}", nRecordedMessageID, lcMessageForRecording.MessageID), RECORDING_LOG_FILE);
						}
					}
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
				strError = ex.Message;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Builds the playback data for one review. A single UNION query selects the one-to-one
		/// messages between From and To and the group messages whose member list contains either
		/// party, both limited to the inclusive StartDate..EndDate window. Each row is decrypted,
		/// copied into review_recorded_messages and folded into a per-contact summary, and the
		/// summaries are written to review_contact at the end. Rows that fail decryption or
		/// insertion are skipped, and an exception returns whatever was collected so far.
		/// </summary>
		public static List<LockChatPlaybackMessageForChatList> fnGetRecordedMessagesForPlayback(LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequest, MySqlConnection connection, string strApplianceFolder)
		{
			List<LockChatPlaybackMessageForChatList> listDecryptedReviewMessages = new List<LockChatPlaybackMessageForChatList>();
			try
			{
				Dictionary<string, LockChatReviewContact> hashReviewContacts = new Dictionary<string, LockChatReviewContact>(StringComparer.OrdinalIgnoreCase);
				// When To is empty, the one-to-one part keeps only (msg_from=@msg_from AND
				// msg_to=@msg_to) with @msg_to bound to that empty value, and the group part
				// matches only membership of From.
				string strQuery = "SELECT recorded_message_id, msg_from, msg_to, message, recorded_messages.created, is_group_message FROM recorded_messages WHERE ((msg_from = @msg_from AND msg_to = @msg_to)";
				if (!string.IsNullOrEmpty(lockChatPlaybackReviewRequest.To))
				{
					strQuery += " OR (msg_from = @msg_to AND msg_to = @msg_from)";
				}
				strQuery += ") AND is_group_message = 0 AND recorded_messages.created >= @start_date AND recorded_messages.created <= @end_date" +
					" UNION SELECT DISTINCT recorded_messages.recorded_message_id, msg_from, msg_to, message, recorded_messages.created, is_group_message" +
					" FROM recorded_messages INNER JOIN recorded_messages_group_members ON recorded_messages_group_members.recorded_message_id = recorded_messages.recorded_message_id" +
					" AND is_group_message = 1";
				if (!string.IsNullOrEmpty(lockChatPlaybackReviewRequest.To))
				{
					strQuery += " AND member_email IN (@msg_from , @msg_to)";
				}
				else
				{
					strQuery += " AND member_email IN (@msg_from)";
				}
				strQuery += " AND recorded_messages.created >= @start_date AND recorded_messages.created <= @end_date;";

				// Review rows expire at the latest authoriser accept time plus Duration minutes.
				// For example, accept times of 10:00 and 10:20 with Duration 30 give 10:50. An
				// empty authoriser list makes Max throw, which is caught, so the method returns an
				// empty list before any query runs.
				DateTime dtValidTill = lockChatPlaybackReviewRequest.LockChatAuthorisers.Max(authoriser => authoriser.AuthoriserAcceptTime).AddMinutes(lockChatPlaybackReviewRequest.Duration);

				// A second connection is needed because the reader on `connection` stays open
				// while rows are inserted, and MySql.Data allows only one open reader per
				// connection. The contact insert after the loop goes back to `connection`, once
				// its reader is closed.
				using (var connectionlightweight = fnConnectToDatabase(strApplianceFolder))
				{
					using (MySqlCommand command = new MySqlCommand(strQuery, connection))
					{
						command.Parameters.AddWithValue("@msg_from", lockChatPlaybackReviewRequest.From);
						command.Parameters.AddWithValue("@start_date", lockChatPlaybackReviewRequest.StartDate.ToString(DB_DATE_FORMAT));
						command.Parameters.AddWithValue("@end_date", lockChatPlaybackReviewRequest.EndDate.ToString(DB_DATE_FORMAT));
						command.Parameters.AddWithValue("@msg_to", lockChatPlaybackReviewRequest.To);

						using (MySqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								LockChatPlaybackMessageForChatList objLockChatMessageForChatList = LockChatObjectBuilder.LockChatPlaybackMessageForChatListFromDbReader(reader);
								if (objLockChatMessageForChatList != null)
								{
									if (fnDecryptRecordedMessage(lockChatPlaybackReviewRequest, objLockChatMessageForChatList))
									{
										objLockChatMessageForChatList.ReviewID = lockChatPlaybackReviewRequest.RequestID;
										objLockChatMessageForChatList.SessionID = lockChatPlaybackReviewRequest.SessionID;
										if (fnInsertDecryptedMessageInPlaybackReviewTable(objLockChatMessageForChatList, dtValidTill, connectionlightweight))
										{
											// The contact is the other party. Normally that is the
											// recipient, but when the recipient is the reviewed
											// user (From) the sender is used instead. For a group
											// message the recipient value is kept and is later
											// resolved as a room name by fnGetGroupName.
											string strContact = objLockChatMessageForChatList.MessageTo;
											if (objLockChatMessageForChatList.MessageTo.Equals(lockChatPlaybackReviewRequest.From, StringComparison.OrdinalIgnoreCase))
											{
												strContact = objLockChatMessageForChatList.MessageFrom;
											}

											// The first message for a contact creates its summary.
											// Later messages replace the last-message fields only
											// when their Created time is the same or later, so
											// with equal timestamps the row read last wins.
											if (!hashReviewContacts.ContainsKey(strContact))
											{
												LockChatReviewContact objNewReviewContact = new LockChatReviewContact();
												objNewReviewContact.IsGroup = objLockChatMessageForChatList.IsGroup;
												objNewReviewContact.LastMessage = objLockChatMessageForChatList.Message;
												objNewReviewContact.LastMessageDate = objLockChatMessageForChatList.Created;
												objNewReviewContact.LastMessageSender = objLockChatMessageForChatList.MessageFrom;
												objNewReviewContact.ReviewID = lockChatPlaybackReviewRequest.RequestID;
												objNewReviewContact.ContactID = strContact;
												if (objNewReviewContact.IsGroup)
												{
													// Group names are looked up once per new group
													// contact, opening a chat-server connection each
													// time. A failed lookup leaves ContactName as "".
													objNewReviewContact.ContactName = fnGetGroupName(strContact, strApplianceFolder);
												}
												hashReviewContacts[strContact] = objNewReviewContact;
											}
											else
											{
												LockChatReviewContact objReviewContact = hashReviewContacts[strContact];
												if (objLockChatMessageForChatList.Created >= objReviewContact.LastMessageDate)
												{
													objReviewContact.LastMessage = objLockChatMessageForChatList.Message;
													objReviewContact.LastMessageDate = objLockChatMessageForChatList.Created;
													objReviewContact.LastMessageSender = objLockChatMessageForChatList.MessageFrom;
												}
											}

											listDecryptedReviewMessages.Add(objLockChatMessageForChatList);
										}
									}
								}
							}
						}
					}
				}

				// Contacts are inserted only after every message row has been handled, so each
				// summary reflects the latest message of the whole window.
				if (hashReviewContacts.Any())
				{
					fnInsertContactsInPlaybackReviewTable(lockChatPlaybackReviewRequest, hashReviewContacts.Values, dtValidTill, connection);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return listDecryptedReviewMessages;
		}

		/// <summary>
		/// Decrypts one recorded message in place in three layers. The stored Message is an XML
		/// stanza; its body text is decrypted with IOSEXCHANGE into JSON whose "data" field holds a
		/// Base64 GXK, which is then restored with the review's UserDecryptionKey and
		/// RecordingPrivateKey. The result is UTF-32 JSON from which "groupMessage" or "message" is
		/// taken. On false the Message is left unchanged and the caller skips the row.
		/// </summary>
		private static bool fnDecryptRecordedMessage(LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequest, LockChatPlaybackMessageForChatList lockChatPlaybackReviewRecordedMessage)
		{
			bool bSuccess = false;
			try
			{
				XmlDocument docRecordedMessage = new XmlDocument();
				docRecordedMessage.LoadXml(lockChatPlaybackReviewRecordedMessage.Message);
				XmlNamespaceManager namespaceManager = new XmlNamespaceManager(docRecordedMessage.NameTable);
				// The namespace prefix serves only the fallback XPath "//message:body". The plain
				// path "message/body" is tried first, and the prefixed one only when it finds no
				// node.
				namespaceManager.AddNamespace("message", "jabber:client");
				string strMessageData;
				SymmIOS.Decrypt(fnGetParameterSingleValueUsingNamespaceManager<string>(docRecordedMessage, "message/body", namespaceManager, "//message:body"), Constants.IOSEXCHANGE, out strMessageData);
				string strEncryptedMessage = JObject.Parse(strMessageData)["data"].ToString();

				GXKFile gxkEncryptedMessage = new GXKFile();
				gxkEncryptedMessage.InputData = Convert.FromBase64String(strEncryptedMessage);
				if (gxkEncryptedMessage.fnRestoreFromBuffer(lockChatPlaybackReviewRequest.UserDecryptionKey, lockChatPlaybackReviewRequest.RecordingPrivateKey) == 0)
				{
					// The plaintext bytes are read as UTF-32, so whatever produced the recording
					// must have encoded them the same way or the JSON parse fails.
					JObject joMessageData = JObject.Parse(Encoding.UTF32.GetString(gxkEncryptedMessage.OutputData));
					string strMessageToSet = "";
					if (lockChatPlaybackReviewRecordedMessage.IsGroup)
					{
						strMessageToSet = joMessageData["groupMessage"].ToString();
					}
					else
					{
						strMessageToSet = joMessageData["message"].ToString();
					}
					lockChatPlaybackReviewRecordedMessage.Message = strMessageToSet;
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Inserts one review_contact row per summary with a command prepared once. review_id,
		/// session_id and valid_till are bound once and shared, and the other parameters start as
		/// "" placeholders that are overwritten for each contact. An exception stops the loop,
		/// leaving the rows inserted before it in place, and returns false.
		/// </summary>
		private static bool fnInsertContactsInPlaybackReviewTable(LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequest, IEnumerable<LockChatReviewContact> lstLockChatReviewContacts, DateTime dtValidTill, MySqlConnection connection)
		{
			bool bSuccess = true;
			try
			{
				string strSQL = "INSERT INTO review_contact (review_id, session_id, contact_name, contact_id, last_message_date, last_message, last_message_sender, is_group, valid_till) VALUES (@review_id, @session_id, @contact_name, @contact_id, @last_message_date, @last_message, @last_message_sender, @is_group, @valid_till);";
				using (var command = new MySqlCommand(strSQL, connection))
				{
					command.Parameters.AddWithValue("@review_id", lockChatPlaybackReviewRequest.RequestID);
					command.Parameters.AddWithValue("@session_id", lockChatPlaybackReviewRequest.SessionID);
					command.Parameters.AddWithValue("@contact_name", "");
					command.Parameters.AddWithValue("@contact_id", "");
					command.Parameters.AddWithValue("@last_message_date", "");
					command.Parameters.AddWithValue("@last_message", "");
					command.Parameters.AddWithValue("@last_message_sender", "");
					command.Parameters.AddWithValue("@is_group", "");
					command.Parameters.AddWithValue("@valid_till", dtValidTill.ToString(DB_DATE_FORMAT));
					command.Prepare();

					foreach (LockChatReviewContact objReviewContact in lstLockChatReviewContacts)
					{
						command.Parameters["@contact_name"].Value = objReviewContact.ContactName;
						command.Parameters["@contact_id"].Value = objReviewContact.ContactID;
						// last_message_date is stored with DB_DATE_FORMAT, which is the column
						// fnGetReviewContactsForReviewID orders by when reading contacts back.
						command.Parameters["@last_message_date"].Value = objReviewContact.LastMessageDate.ToString(DB_DATE_FORMAT);
						command.Parameters["@last_message"].Value = objReviewContact.LastMessage;
						command.Parameters["@last_message_sender"].Value = objReviewContact.LastMessageSender;
						command.Parameters["@is_group"].Value = objReviewContact.IsGroup ? 1 : 0;
						command.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Copies one decrypted message into review_recorded_messages, stamped with the same
		/// valid_till as the review's contacts. It returns true once the insert runs without
		/// throwing; the affected row count is not checked.
		/// </summary>
		private static bool fnInsertDecryptedMessageInPlaybackReviewTable(LockChatPlaybackMessageForChatList lockChatPlaybackMessageForChatList, DateTime dtValidTill, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				string strSQL = "INSERT INTO review_recorded_messages (recorded_message_id, msg_from, msg_to, message, created, review_id, session_id, is_group, valid_till) VALUES (@recorded_message_id, @msg_from, @msg_to, @message, @created, @review_id, @session_id, @is_group, @valid_till);";
				using (var command = new MySqlCommand(strSQL, connection))
				{
					command.Parameters.AddWithValue("@recorded_message_id", lockChatPlaybackMessageForChatList.RecordedMessageID);
					command.Parameters.AddWithValue("@msg_from", lockChatPlaybackMessageForChatList.MessageFrom);
					command.Parameters.AddWithValue("@msg_to", lockChatPlaybackMessageForChatList.MessageTo);
					command.Parameters.AddWithValue("@created", lockChatPlaybackMessageForChatList.Created.ToString(DB_DATE_FORMAT));
					command.Parameters.AddWithValue("@review_id", lockChatPlaybackMessageForChatList.ReviewID);
					command.Parameters.AddWithValue("@session_id", lockChatPlaybackMessageForChatList.SessionID);
					command.Parameters.AddWithValue("@message", lockChatPlaybackMessageForChatList.Message);
					command.Parameters.AddWithValue("@is_group", lockChatPlaybackMessageForChatList.IsGroup ? 1 : 0);
					command.Parameters.AddWithValue("@valid_till", dtValidTill.ToString(DB_DATE_FORMAT));
					command.ExecuteNonQuery();
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		private static string fnGetGroupName(string strGroupID, string strApplianceFolder)
		{
			string strGroupName = "";
			try
			{
				strGroupID = strGroupID.Split('@')[0];

				string strQuery = $"SELECT naturalName FROM { fnGetTableNameAsFound("ofmucroom", strApplianceFolder)  } WHERE name=@name;";
				using (MySqlConnection connection = fnGetOpenFireConnection(strApplianceFolder))
				{
					using (MySqlCommand command = new MySqlCommand(strQuery, connection))
					{
						command.Parameters.AddWithValue("@name", strGroupID);
						using (MySqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								strGroupName = fnGetValueFromReader<string>(reader, "naturalName");
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strGroupName;
		}
		
		/// <summary>
		/// Reads the review's contacts newest first by last_message_date and drops the entry whose
		/// ContactID equals strFrom, ignoring case. Each kept contact gets its display timestamp
		/// from SetLastMessageTimestamp using the caller's offset string. A null strFrom throws on
		/// the first row, which is caught, and the list built so far (empty at that point) is
		/// returned.
		/// </summary>
		public static List<LockChatReviewContact> fnGetReviewContactsForReviewID(string strReviewID, string strFrom, string strTimezoneOffset, MySqlConnection connection)
		{
			List<LockChatReviewContact> listReviewContacts = new List<LockChatReviewContact>();
			try
			{
				string strQuery = "SELECT * FROM review_contact WHERE review_id=@review_id ORDER BY last_message_date DESC;";

				using (MySqlCommand command = new MySqlCommand(strQuery, connection))
				{
					command.Parameters.AddWithValue("@review_id", strReviewID);
					using (MySqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							LockChatReviewContact objLockChatReviewContact = LockChatObjectBuilder.LockChatReviewContactFromDbReader(reader);
							if (objLockChatReviewContact != null && !strFrom.Equals(objLockChatReviewContact.ContactID, StringComparison.InvariantCultureIgnoreCase) )
							{
								objLockChatReviewContact.SetLastMessageTimestamp(strTimezoneOffset);
								listReviewContacts.Add(objLockChatReviewContact);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return listReviewContacts;
		}
		
		/// <summary>
		/// Returns the messages of one review conversation, each with ContactID set to strFrom. The
		/// one-to-one branch matches the contact as sender or recipient and left-joins the actions,
		/// so a message with no actions still appears. The group branch counts delivery and read
		/// actions and the member rows for each message.
		/// </summary>
		public static List<LockChatPlaybackMessage> fnGetReviewRecordedMessages(string strReviewID, string strContactID, string strFrom, bool bIsGroup, MySqlConnection connection)
		{
			List<LockChatPlaybackMessage> listPlaybackMessages = new List<LockChatPlaybackMessage>();
			try
			{
				if (!bIsGroup)
				{
					// MAX(action_type) keeps the highest numeric action type stored per message.
					// action_data is not aggregated in this query, so with several action rows
					// MySQL returns the value from any one of them.
					string strQuery = "SELECT DISTINCT rm.recorded_message_id, rm.msg_from, rm.msg_to, rm.message, MAX(rma.action_type) AS action_type, rma.action_data, rm.created, is_group FROM review_recorded_messages rm LEFT JOIN recorded_messages_actions rma ON rm.recorded_message_id=rma.recorded_message_id WHERE rm.review_id=@review_id AND (rm.msg_to=@msg_to OR rm.msg_from=@msg_to) AND rm.is_group=0 GROUP BY rm.recorded_message_id;";

					using (MySqlCommand command = new MySqlCommand(strQuery, connection))
					{
						command.Parameters.AddWithValue("review_id", strReviewID);
						command.Parameters.AddWithValue("msg_to", strContactID);
						using (MySqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								LockChatPlaybackMessage objLockChatMessage = LockChatObjectBuilder.LockChatPlaybackMessageFromDbReader(reader);
								if (objLockChatMessage != null)
								{
									objLockChatMessage.ContactID = strFrom;
									listPlaybackMessages.Add(objLockChatMessage);
								}
							}
						}
					}
				}
				else
				{
					// SUM(action_type=@x) counts matching action rows, because each comparison
					// evaluates to 1 or 0. recipients is the joined member count halved and
					// truncated, so 7 gives 3. The grouping also uses
					// recorded_messages_group_members_id, so the counts are taken over each
					// message-and-member group, not over the whole message.
					string strQuery = "SELECT DISTINCT review_recorded_messages.recorded_message_id, msg_from, msg_to, message, SUM(action_type=@delivered_action_type) AS delivered_to, SUM(action_type=@read_action_type) AS read_by, TRUNCATE(COUNT(recorded_messages_group_members_id) / 2, 0) AS recipients, MAX(action_data) AS action_data, review_recorded_messages.created, is_group" +
							" FROM review_recorded_messages" +
							" LEFT JOIN recorded_messages_actions ON review_recorded_messages.recorded_message_id = recorded_messages_actions.recorded_message_id" +
							" INNER JOIN recorded_messages_group_members ON review_recorded_messages.recorded_message_id=recorded_messages_group_members.recorded_message_id" +
							" WHERE is_group=1 AND review_id=@review_id AND msg_to=@msg_to GROUP BY review_recorded_messages.recorded_message_id, recorded_messages_group_members_id;";

					using (MySqlCommand command = new MySqlCommand(strQuery, connection))
					{
						command.Parameters.AddWithValue("delivered_action_type", (int)LockChatTaskType.DELIVERY_STATUS);
						command.Parameters.AddWithValue("read_action_type", (int)LockChatTaskType.READ_STATUS);
						command.Parameters.AddWithValue("review_id", strReviewID);
						command.Parameters.AddWithValue("msg_to", strContactID);
						using (MySqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								LockChatPlaybackMessage objLockChatMessage = LockChatObjectBuilder.LockChatPlaybackMessageFromDbReader(reader);
								if (objLockChatMessage != null)
								{
									objLockChatMessage.ContactID = strFrom;
									listPlaybackMessages.Add(objLockChatMessage);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return listPlaybackMessages;
		}
		
		/// <summary>
		/// Builds a status line such as "Read Yesterday at 9:15 PM". The verb is the enum name up
		/// to its first underscore, lower-cased and then capitalised, so READ_STATUS gives "Read",
		/// and DELIVERY_STATUS is mapped to "Delivered". The timestamp is shifted by minus the
		/// offset in minutes, so "-330" adds 330 minutes, and a non-numeric offset counts as 0. It
		/// is then compared with the server's local date and formatted in the current culture.
		/// </summary>
		public static string fnGetMessageStatusString(LockChatTaskType lockChatTaskType, DateTime dtTimestamp, string strTimezoneOffset)
		{
			string strMessage = "";
			try
			{
				int nUserTimezoneOffset;
				int.TryParse(strTimezoneOffset, out nUserTimezoneOffset);

				string strMessageAction = lockChatTaskType.ToString().Split('_')[0].ToLower();
				//delivery to delivered
				if (lockChatTaskType == LockChatTaskType.DELIVERY_STATUS)
				{
					strMessageAction = "delivered";
				}

				if (strMessageAction.Length > 1)
				{
					strMessageAction = strMessageAction[0].ToString().ToUpper() + strMessageAction.Substring(1);
				}
				else if (strMessageAction.Length == 1)
				{
					strMessageAction = strMessageAction[0].ToString().ToUpper();
				}

				string strDate = "";
				// The offset is subtracted, so a positive offset moves the time earlier: an offset
				// of 60 shifts 14:00 to 13:00.
				DateTime dtReadDate = dtTimestamp.AddMinutes(-1 * nUserTimezoneOffset);
				if (dtReadDate.Date.Equals(DateTime.Now.Date))
				{
					strDate = dtReadDate.ToShortTimeString();
				}
				else if (dtReadDate.Date.Equals(DateTime.Now.Date.AddDays(-1)))
				{
					strDate = $"Yesterday at { dtReadDate.ToShortTimeString() }";
				}
				else
				{
					strDate = $"{ dtReadDate.ToShortDateString() } at { dtReadDate.ToShortTimeString() }";
				}

				strMessage = string.Join(" ", strMessageAction, strDate);

			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strMessage;
		}

		/// <summary>
		/// Removes all contact rows of one review. It returns true whenever the statement runs
		/// without throwing, including when no row matched.
		/// </summary>
		public static bool fnDeleteReviewContactsForReview(string strReviewID, MySqlConnection connectionLC)
		{
			bool bSuccess = false;
			try
			{
				string strSQL = "DELETE FROM review_contact WHERE review_id=@review_id;";

				using (var command = new MySqlCommand(strSQL, connectionLC))
				{
					command.Parameters.AddWithValue("@review_id", strReviewID);
					command.ExecuteNonQuery();
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Removes all copied message rows of one review, with the same success rule as
		/// fnDeleteReviewContactsForReview.
		/// </summary>
		public static bool fnDeleteReviewMessagesForReview(string strReviewID, MySqlConnection connectionLC)
		{
			bool bSuccess = false;
			try
			{
				string strSQL = "DELETE FROM review_recorded_messages WHERE review_id=@review_id;";

				using (var command = new MySqlCommand(strSQL, connectionLC))
				{
					command.Parameters.AddWithValue("@review_id", strReviewID);
					command.ExecuteNonQuery();
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Same as fnDeleteReviewContactsForReview but keyed by session_id, so it clears the
		/// contact rows of every review in that session.
		/// </summary>
		public static bool fnDeleteReviewContactsForSession(string strSessionID, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				string strSQL = "DELETE FROM review_contact WHERE session_id=@session_id;";

				using (var command = new MySqlCommand(strSQL, connection))
				{
					command.Parameters.AddWithValue("@session_id", strSessionID);
					command.ExecuteNonQuery();
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Same as fnDeleteReviewMessagesForReview but keyed by session_id.
		/// </summary>
		public static bool fnDeleteReviewMessagesForSession(string strSessionID, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				string strSQL = "DELETE FROM review_recorded_messages WHERE session_id=@session_id;";

				using (var command = new MySqlCommand(strSQL, connection))
				{
					command.Parameters.AddWithValue("@session_id", strSessionID);
					command.ExecuteNonQuery();
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Reports the stored login failures for a login ID: the failure count and the next allowed
		/// attempt time. When there is no row, a value fails to parse, or an error occurs, it
		/// returns count 0 and DateTime.MinValue. It does not compare against the current time or
		/// MAX_AUTHENTICATION_RETRIES; that decision is left to the caller.
		/// </summary>
		public static LockChatAuthenticationFailure fnCanAuthenticate(string strLoginID, MySqlConnection connection)
		{
			LockChatAuthenticationFailure objLCAuthenticationFailure = new LockChatAuthenticationFailure(0, DateTime.MinValue);
			try
			{
				string strQuery = "SELECT * FROM authenticate_failures WHERE loginid=@loginid;";
				Dictionary<string, object> diParameters = new Dictionary<string, object>() { { "@loginid", strLoginID } };
				using (MySqlCommand command = fnGetCommand(strQuery, connection, diParameters))
				{
					using (MySqlDataReader reader = command.ExecuteReader())
					{
						// Both values must parse. A row with a readable count but an unparsable
						// next_retry_time is treated like no row, so the count stays 0.
						if (reader.Read() && Int16.TryParse(reader["failure_count"].ToString(), out short failureCount) && DateTime.TryParse(reader["next_retry_time"].ToString(), out DateTime nextretrytime))
						{
							objLCAuthenticationFailure.AuthenticationFailureCount = failureCount;
							objLCAuthenticationFailure.NextAuthentication = nextretrytime;
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return objLCAuthenticationFailure;
		}

		/// <summary>
		/// Deletes every failure row for the login ID. It returns true once the statement runs,
		/// regardless of how many rows matched.
		/// </summary>
		public static bool fnDeleteAuthenticateFailuresForUser(string strLoginID, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				string strQuery = "DELETE FROM authenticate_failures WHERE loginid=@loginid;";
				Dictionary<string, object> diParameters = new Dictionary<string, object>() { { "@loginid", strLoginID } };
				using (MySqlCommand command = fnGetCommand(strQuery, connection, diParameters))
				{
					command.ExecuteNonQuery();
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Records one failed login attempt. The first failure inserts a row with count 1; later
		/// failures increment failure_count in SQL. Every failure moves next_retry_time to the
		/// current UTC time plus nLockingPeriod minutes, so with a period of 15, each new attempt
		/// extends the lock to 15 minutes after that attempt. The timestamps are bound as DateTime
		/// values, not as DB_DATE_FORMAT strings.
		/// </summary>
		public static bool fnInsertOrUpdateAuthenticationFailureAttempt(string strLoginID, int nLockingPeriod, MySqlConnection connection)
		{
			bool bSuccess = false;
			long nAuthenticationFailureId = -1;
			try
			{
				string strSelectQuery = "SELECT authenticate_failures_id FROM authenticate_failures WHERE loginid=@loginid;";
				string strInsertQuery = "INSERT INTO authenticate_failures (loginid, failure_count, next_retry_time, last_login_attempt_time) VALUES (@loginid, @failure_count, @next_retry_time, @last_login_attempt_time);";
				string strUpdateQuery = "UPDATE authenticate_failures SET failure_count=failure_count+1, next_retry_time=@next_retry_time, last_login_attempt_time=@last_login_attempt_time WHERE authenticate_failures_id=@authenticate_failures_id;";

				Dictionary<string, object> diSelectParameters = new Dictionary<string, object>() { { "@loginid", strLoginID } };
				Dictionary<string, object> diInsertParameters = new Dictionary<string, object>() {
					{ "@loginid", strLoginID },
					{ "@failure_count", 1 },
					{ "@next_retry_time", DateTime.UtcNow.AddMinutes(nLockingPeriod) },
					{ "@last_login_attempt_time", DateTime.UtcNow }
				};
				Dictionary<string, object> diUpdateParameters = new Dictionary<string, object>() {
					{ "@authenticate_failures_id", nAuthenticationFailureId },
					{ "@next_retry_time", DateTime.UtcNow.AddMinutes(nLockingPeriod) },
					{ "@last_login_attempt_time", DateTime.UtcNow }
				};
				using (MySqlCommand selectCommand = fnGetCommand(strSelectQuery, connection, diSelectParameters))
				{
					using (MySqlDataReader reader = selectCommand.ExecuteReader())
					{
						if (reader.Read())
						{
							long.TryParse(reader["authenticate_failures_id"].ToString(), out nAuthenticationFailureId);
						}
					}
				}
				// -1 means the select found no row or the id did not parse, and either case takes
				// the insert path.
				if (nAuthenticationFailureId == -1)
				{
					using (MySqlCommand insertCommand = fnGetCommand(strInsertQuery, connection, diInsertParameters))
					{
						bSuccess = insertCommand.ExecuteNonQuery() == 1;
					}
				}
				else
				{
					// Replaces the -1 placeholder with the id that was found before the update
					// command is built.
					diUpdateParameters["@authenticate_failures_id"] = nAuthenticationFailureId;
					using (MySqlCommand updateCommand = fnGetCommand(strUpdateQuery, connection, diUpdateParameters))
					{
						bSuccess = updateCommand.ExecuteNonQuery() == 1;
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Inserts one reports row and returns true only when exactly one row is affected.
		/// reported_on uses DB_DATE_FORMAT; the other values are stored as given.
		/// </summary>
		public static bool fnAddReport(string strReportedBy, DateTime dtTimestamp, string strChatReported, string strIdentityReported, string strDeviceIP, string strDeviceResource, string strMessages, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				string strInsertQuery = "INSERT INTO `reports`(`reported_by`, `reported_on`, `chat_reported`, `reported_id`, `device_ip`, `device_resource`, `messages`) VALUES (@reported_by, @reported_on, @chat_reported, @reported_id, @device_ip, @device_resource, @messages);";

				Dictionary<string, object> diInsertParameters = new Dictionary<string, object>() {
					{ "@reported_by", strReportedBy },
					{ "@reported_on", dtTimestamp.ToString(DB_DATE_FORMAT) },
					{ "@chat_reported", strChatReported },
					{ "@reported_id", strIdentityReported },
					{ "@device_ip", strDeviceIP },
					{ "@device_resource", strDeviceResource },
					{ "@messages", strMessages }
				};
				using (MySqlCommand insertCommand = fnGetCommand(strInsertQuery, connection, diInsertParameters))
				{
					bSuccess = insertCommand.ExecuteNonQuery() == 1;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		public static string fnGenerateJidFromEmail(string strEmail)
		{
			return strEmail.Replace("\\", "\\5c").Replace("@", "_").Replace(" ", "\\20").Replace("\"", "\\22").Replace("&", "\\26").Replace("'", "\\27").Replace("/", "\\2f").Replace(":", "\\3a").Replace("<", "\\3c").Replace(">", "\\3e");
		}

		/// <summary>
		/// Reads the first node matching strXPath relative to the given node and returns its
		/// InnerXml or InnerText, optionally trimmed. It then optionally decrypts the value with
		/// strKeyToDecrypt, strips scripts and handler attributes, and by default unescapes five
		/// XML entities and strips again. It returns "" for a null node, an empty path, no match,
		/// or any exception.
		/// </summary>
		public static string fnGetParameterSingleValue(XmlNode xmlNodeOriginal, string strXPath, string strKeyToDecrypt = "", bool bIsValueXML = false, bool bTrim = true, bool nUnnormalise = true)
		{
			string strRetVal = "";
			try
			{
				if (xmlNodeOriginal != null)
				{
					if (!string.IsNullOrEmpty(strXPath))
					{
						XmlNode xmlNode = xmlNodeOriginal.SelectSingleNode(strXPath);
						if (xmlNode != null)
						{
							string strNodeValue = "";
							if (bIsValueXML)
							{
								strNodeValue = xmlNode.InnerXml;
							}
							else
							{
								strNodeValue = xmlNode.InnerText;
							}

							if (bTrim)
							{
								strNodeValue = strNodeValue?.Trim();
							}

							if (!string.IsNullOrEmpty(strKeyToDecrypt))
							{
								// The decrypted text overwrites the input variable, so with a key
								// the rest of the method sees only the decrypted value.
								SymmIOS.Decrypt(strNodeValue, strKeyToDecrypt, out strNodeValue);
								if (bTrim)
								{
									strNodeValue = strNodeValue?.Trim();
								}
							}

							strNodeValue = fnSecureInputByRemovingScripts(strNodeValue);

							strRetVal = strNodeValue;

							// Unnormalise everything back
							if (nUnnormalise)
							{
								// "&amp;" is replaced last, so a double-escaped "&amp;lt;" ends up
								// as "&lt;" and not "<", which undoes exactly one level of
								// escaping.
								StringBuilder sbReplacer = new StringBuilder(strRetVal);
								sbReplacer.Replace("&quot;", "\"");
								sbReplacer.Replace("&apos;", "'");
								sbReplacer.Replace("&lt;", "<");
								sbReplacer.Replace("&gt;", ">");
								sbReplacer.Replace("&amp;", "&");
								// The decoded text can hold markup again, so it is filtered once more.
								strRetVal = fnSecureInputByRemovingScripts(sbReplacer.ToString());
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return strRetVal;
		}

		/// <summary>
		/// Typed wrapper around the string reader. objDefaultValue is converted to T first and
		/// serves as the fallback. The text is then converted with Convert.ChangeType, and any
		/// failure keeps the fallback. For int, "" or "abc" give the fallback (0 when none is
		/// supplied); for string, a missing node gives "", because "" converts without error.
		/// </summary>
		public static T fnGetParameterSingleValue<T>(XmlNode xmlNodeOriginal, string strXPath, string strKeyToDecrypt = "", bool bIsValueXML = false, bool bTrim = true, object objDefaultValue = null)
		{
			T defaultValue = default(T);
			try
			{
				if (objDefaultValue != null)
				{
					defaultValue = (T)Convert.ChangeType(objDefaultValue, typeof(T));
				}
			}
			catch (Exception)
			{
			}

			// Entity unescaping is always on here, because the last parameter of the string
			// overload keeps its default.
			string strValue = fnGetParameterSingleValue(xmlNodeOriginal, strXPath, strKeyToDecrypt, bIsValueXML, bTrim);
			try
			{
				defaultValue = (T)Convert.ChangeType(strValue, typeof(T));
			}
			catch (Exception)
			{
			}
			return defaultValue;
		}

		/// <summary>
		/// Reads a repeated element list. The inner XML of the matched node is wrapped in an
		/// element named after the last XPath segment and reparsed, and each child is converted to
		/// T. For example, "cfg/items" holding "&lt;i&gt;1&lt;/i&gt;&lt;i&gt;2&lt;/i&gt;" gives [1,
		/// 2] for int. A conversion error ends the loop, returning the items converted before it.
		/// </summary>
		public static List<T> fnGetParameterListValue<T>(XmlNode xmlNodeOriginal, string strXPath, string strKeyToDecrypt = "", bool bIsValueXML = false, bool bTrim = true)
		{
			List<T> listValues = new List<T>();
			try
			{
				// The outer read always uses inner XML (true is passed), whatever bIsValueXML
				// says. bIsValueXML only decides how each child is read below.
				string strAllParams = fnGetParameterSingleValue(xmlNodeOriginal, strXPath, strKeyToDecrypt, true, bTrim);
				if (!string.IsNullOrEmpty(strAllParams))
				{
					string[] strParams = strXPath.Split('/');
					string strLastParam = strParams.Last();
					string strXMLWithList = $"<{ strLastParam }>{ strAllParams }</{ strLastParam }>";

					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml(strXMLWithList);
					T tValue = default(T);
					foreach (XmlNode childNode in xmlDocument.FirstChild.ChildNodes)
					{					
						string strNodeValue = "";
						if (bIsValueXML)
						{
							strNodeValue = childNode.InnerXml;
						}
						else
						{
							strNodeValue = childNode.InnerText;
						}

						if (bTrim)
						{
							strNodeValue = strNodeValue.Trim();
						}
						tValue = (T)Convert.ChangeType(strNodeValue, typeof(T));
						listValues.Add(tValue);
					}
				}
			}
			catch (Exception)
			{
			}
			return listValues;
		}

		// Will always return value and will default to default setting for data types not found or not convertible
		public static T fnGetValueFromReader<T>(MySqlDataReader reader, string strKey)
		{
			T tValue = default(T);
			try
			{
				string strValue = "";
				if (!DBNull.Value.Equals(reader[strKey]))
				{
					strValue = reader[strKey].ToString();
					if (!string.IsNullOrEmpty(strValue))
					{
						tValue = (T)Convert.ChangeType(strValue, typeof(T));
					}
				}
			}
			catch (Exception)
			{
			}
			return tValue;
		}

		/// <summary>
		/// Removes each span from "&lt;script" through the next "&lt;/script&gt;", ignoring case,
		/// and then runs fnXSSProtect. For example, "a&lt;script&gt;x&lt;/script&gt;b" becomes
		/// "ab". The loop ends when no complete pair remains; an opening tag without a later
		/// closing tag is left in place. Null or empty input is returned unchanged.
		/// </summary>
		public static string fnSecureInputByRemovingScripts(string strInput)
		{
			string strRetVal = strInput;
			if (!string.IsNullOrEmpty(strInput))
			{
				bool bReturn = false;
				while (!bReturn)
				{
					if (strInput.ToLower().Contains("<script") && strInput.ToLower().Contains("</script>"))
					{
						int nStartIndex = strInput.IndexOf("<script", 0, StringComparison.OrdinalIgnoreCase);
						if (nStartIndex >= 0)
						{
							int nEndIndex = strInput.IndexOf("</script>", nStartIndex, StringComparison.OrdinalIgnoreCase);
							if (nEndIndex > 0)
							{
								string strLeft = strInput.Substring(0, nStartIndex);
								// 9 is the length of "</script>", so the closing tag is removed
								// together with the span.
								string strRight = strInput.Substring(nEndIndex + 9);
								strInput = strLeft + strRight;
							}
							else
							{
								bReturn = true;
							}
						}
						else
						{
							bReturn = true;
						}
					}
					else
					{
						bReturn = true;
					}
				}

				strRetVal = fnXSSProtect(strInput);
			}
			return strRetVal;
		}

		// Added to prevent XSS attacks
		private static string fnXSSProtect(string input)
		{

			// Two regex passes remove event-handler attributes, each repeated until nothing
			// matches. The first keeps the text around a quoted " on...=" attribute, so `<img
			// src=x onerror="y">` becomes `<img src=x>`. The second pattern has no groups, so
			// Groups[1] and Groups[3] are empty and each whole match is deleted: `<a x
			// onclick=go>` becomes "".
			string strNewInput = input != null ? input : string.Empty;
			// high risk of url
			while (Regex.IsMatch(strNewInput, @"(<[\s\S]*?) on.*?\=(['""])[\s\S]*?\2([\s\S]*?>)", RegexOptions.IgnoreCase | RegexOptions.Compiled))
			{ //single and double quotes
				strNewInput = Regex.Replace(strNewInput, @"(<[\s\S]*?) on.*?\=(['""])[\s\S]*?\2([\s\S]*?>)", match => { return match.Groups[1].Value + match.Groups[3].Value; }, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			}

			// Because ".*" is greedy, one match can run from the first '<' on a line to the last
			// '>' after an " on...=" sequence, deleting everything between them.
			while (Regex.IsMatch(strNewInput, @"<.* on.*=.*>", RegexOptions.IgnoreCase | RegexOptions.Compiled))
			{ //normal format, uncertain number of parameters
				strNewInput = Regex.Replace(strNewInput, @"<.* on.*=.*>", match => { return match.Groups[1].Value + match.Groups[3].Value; }, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			}
			return (strNewInput);
		}

		/// <summary>
		/// Get single path from XML Document using Namespaces
		/// </summary>
		public static T fnGetParameterSingleValueUsingNamespaceManager<T>(XmlNode xmlNodeOriginal, string strXPath, XmlNamespaceManager namespaceManager, string strNamespaceXPath)
		{
			// Tries the plain XPath first and falls back to the namespaced XPath with the given
			// manager. The node text is passed through fnSecureInputByRemovingScripts and
			// converted to T. If neither path matches, the null node throws, which is caught, and
			// default(T) is returned.
			T parameterSingleValue = default(T);
			try
			{
				if (xmlNodeOriginal != null && !string.IsNullOrEmpty(strXPath))
				{
					XmlNode node = xmlNodeOriginal.SelectSingleNode(strXPath);

					if (node == null)
					{
						node = xmlNodeOriginal.SelectSingleNode(strNamespaceXPath, namespaceManager);
					}

					parameterSingleValue = (T)Convert.ChangeType(fnSecureInputByRemovingScripts(node.InnerText), typeof(T));
				}
			}
			catch(Exception)
			{
			}
			return parameterSingleValue;
		}

		/// <summary>
		/// Returns true only for the listed command names, compared after trimming and
		/// upper-casing, so " send_logs " matches. Any other command returns false, and a null
		/// command throws, which is caught and also returns false.
		/// </summary>
		public static bool fnCheckWhiteListForLockChatRequest(string strCommand)
		{
			bool bSuccess = false;
			try
			{
				string strCommandClean = strCommand.ToUpper().Trim();
				switch (strCommandClean)
				{
					case "GET_ENCRYPTION_KEYS_PHONE_EMAIL_LC_V3":
					case "CHANGE_PASSWORD":
					case "SEND_NOTIFICATION":
					case "NOTIFY_CHAT_USERS":
					case "FORGOT_PASSWORD_OTP":
					case "VERIFY_OTP_IDENTITY":
					case "SEND_OTP_IDENTITY":
					case "REGISTER_MY_DEVICE_TOKEN":
					case "GET_SERVICE_POINT_AND_LOGO":
					case "SEND_LOGS":
					case "AUDIT_LOG":
						bSuccess = true;
						break;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}
		/// <summary>
		/// Inserts a &lt;fromlockchat&gt;1&lt;/fromlockchat&gt; element before every
		/// "&lt;/parameters&gt;" closing tag, as plain text replacement. A document without that
		/// closing tag, or with a self-closing &lt;parameters/&gt;, comes back unchanged. A null
		/// document returns null, because the Replace call throws and the result keeps its null
		/// initial value.
		/// </summary>
		public static string fnAddFromChatNode(XmlDocument xmlDocument)
		{
			string strRetVal = xmlDocument?.OuterXml;
			try
			{
				// Find the parameters closing node
				string strParametersClosingNode = "</parameters>";
				string strReplacementNode = "<fromlockchat>1</fromlockchat></parameters>";

				// Replace parameters closing node with fromlockchat node
				strRetVal = xmlDocument.OuterXml.Replace(strParametersClosingNode, strReplacementNode);
			}
			catch (Exception)
			{
			}
			return strRetVal;
		}

		/// <summary>
		/// Returns true as soon as any argument is null. An empty argument list returns false, and
		/// so does a null array, because its Length throws and the exception is caught.
		/// </summary>
		public static bool ObjectsAreNull(params object[] arrObjects)
		{
			bool bReturn = false;
			try
			{
				for (int nCount = 0; nCount < arrObjects.Length; nCount++)
				{
					if (arrObjects[nCount] == null)
					{
						bReturn = true;
						break;
					}
				}
			}
			catch (Exception)
			{
			}
			return bReturn;
		}

		/// <summary>
		/// Returns true as soon as any argument is null or "". An empty argument list gives false.
		/// </summary>
		public static bool StringsAreNullOrEmpty(params string[] arrParams)
		{
			bool bReturn = false;
			try
			{
				for(int nCount = 0; nCount < arrParams.Length; nCount++)
				{
					if (string.IsNullOrEmpty(arrParams[nCount]))
					{
						bReturn = true;
						break;
					}
				}
			}
			catch (Exception)
			{
			}
			return bReturn;
		}

		/// <summary>
		/// Checks that every given user can open a GXK. The Base64 file is loaded, its users' email
		/// IDs are collected into a case-insensitive set, and the result is true only when the
		/// owner and every entry in lstUsers are in the set. With an empty lstUsers only the owner
		/// is checked. A load failure or an exception gives false.
		/// </summary>
		public static bool AreAllUsersPresentInGXK(string strGXKDataInBase64, List<string> lstUsers, string strOwner, string strLogFile)
		{
			bool bAllPresent = true;
			try
			{
				GXKFile gxkFile = new GXKFile();
				gxkFile.InputData = Convert.FromBase64String(strGXKDataInBase64);
				if (gxkFile.fnLoadGXKFromBuffer() == 0)
				{
					HashSet<string> hashGXKUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					for (int nCount = 0; nCount < gxkFile.Users.Count; nCount++)
					{
						hashGXKUsers.Add(gxkFile.fnGetUserAt(nCount).EmailId);
					}

					if (!hashGXKUsers.Contains(strOwner))
					{
						bAllPresent = false;
					}

					if (bAllPresent)
					{
						foreach (string strUser in lstUsers)
						{
							if (!hashGXKUsers.Contains(strUser))
							{
								bAllPresent = false;
								break;
							}
						}
					}
				}
				else
				{
					fnLog(LockChatLogMessage.InfoWithMessage("Invalid GXK, AreAllUsersPresentInGXK: " + gxkFile.Error, ""), strLogFile);
					bAllPresent = false;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
				bAllPresent = false;
			}
			return bAllPresent;
		}

		/// <summary>
		/// Returns true when at least one of lstUsers is a user of the GXK, compared ignoring case.
		/// A load failure or an exception also returns true, the opposite default from
		/// AreAllUsersPresentInGXK, so callers receive true when the file cannot be read.
		/// </summary>
		public static bool AreAnyUsersPresentInGXK(string strGXKDataInBase64, List<string> lstUsers, string strLogFile)
		{
			bool bAnyPresent = false;
			try
			{
				GXKFile gxkFile = new GXKFile();
				gxkFile.InputData = Convert.FromBase64String(strGXKDataInBase64);
				if (gxkFile.fnLoadGXKFromBuffer() == 0)
				{
					HashSet<string> hashGXKUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					for (int nCount = 0; nCount < gxkFile.Users.Count; nCount++)
					{
						hashGXKUsers.Add(gxkFile.fnGetUserAt(nCount).EmailId);
					}

					foreach (string strUser in lstUsers)
					{
						if (hashGXKUsers.Contains(strUser))
						{
							bAnyPresent = true;
							break;
						}
					}
				}
				else
				{
					fnLog(LockChatLogMessage.InfoWithMessage("Invalid GXK, AreAnyUsersPresentInGXK: " + gxkFile.Error, ""), strLogFile);
					bAnyPresent = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
				bAnyPresent = true;
			}
			return bAnyPresent;
		}

		/// <summary>
		/// Returns base/LockChat/Media/&lt;identity&gt;, or "" when the appliance config is
		/// missing. The folder is created in finally, which runs even after a logged exception.
		/// Because that creation sits outside the try, an error while creating the folder reaches
		/// the caller.
		/// </summary>
		public static string GetMediaPathForIdentity(string strIdentity, string strApplianceFolder = "")
		{
			string strMediaPath = "";
			try
			{
				string strBasePath;
				if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strBasePath))
				{
					strMediaPath = Path.Combine(Path.Combine(strBasePath, LOCKCHAT_BASE_PATH, LOCKCHAT_MEDIA_PATH), strIdentity);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			finally
			{
				if (!string.IsNullOrEmpty(strMediaPath) && !Directory.Exists(strMediaPath))
				{
					Directory.CreateDirectory(strMediaPath);
				}
			}
			return strMediaPath;
		}

		/// <summary>
		/// Returns base/LockChat/Messages, with the same finally-block creation and the same
		/// uncaught creation errors as GetMediaPathForIdentity.
		/// </summary>
		public static string GetBasePathForTempMessages(string strApplianceFolder = "")
		{
			string strTempMessagesPath = "";
			try
			{
				string strBasePath;
				if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strBasePath))
				{
					strTempMessagesPath = Path.Combine(strBasePath, LOCKCHAT_BASE_PATH, LOCKCHAT_TEMP_MESSAGES_PATH);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			finally
			{
				if (!string.IsNullOrEmpty(strTempMessagesPath) && !Directory.Exists(strTempMessagesPath))
				{
					Directory.CreateDirectory(strTempMessagesPath);
				}
			}
			return strTempMessagesPath;
		}

		/// <summary>
		/// Derives the public key from an RSA private key in XML form. The key size passed to the
		/// constructor is replaced by whatever key FromXmlString imports. Exporting with false
		/// drops the private parameters, leaving modulus and exponent. An empty or invalid key
		/// returns "".
		/// </summary>
		public static string GetPublicKeyUsingPrivateKey(string strPrivateKey)
		{
			string strPublicKey = "";
			try
			{
				if (!string.IsNullOrEmpty(strPrivateKey))
				{
					using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(2048))
					{
						rsaProvider.FromXmlString(strPrivateKey);
						strPublicKey = rsaProvider.ToXmlString(false);
					}
				}
			}
			catch (Exception)
			{
			}
			return strPublicKey;
		}

		/// <summary>
		/// Parses the request XML and appends &lt;requestor_device_id&gt; to FirstChild when a
		/// device ID is given. FirstChild must be the root element: if the text starts with an XML
		/// declaration or a comment, the append fails, the exception is logged and null is
		/// returned. Invalid XML also returns null.
		/// </summary>
		public static XmlDocument GetXMLDocumentWithRequestorDeviceID(string strXMLParameters, string strDeviceID)
		{
			XmlDocument xmlDocument;
			try
			{
				xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(strXMLParameters);
				if (!string.IsNullOrEmpty(strDeviceID))
				{
					XmlNode deviceIdNode = xmlDocument.CreateNode(XmlNodeType.Element, "requestor_device_id", null);
					deviceIdNode.InnerText = strDeviceID;
					xmlDocument.FirstChild.AppendChild(deviceIdNode);
				}
			}
			catch (Exception ex)
			{
				xmlDocument = null;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return xmlDocument;
		}

		/// <summary>
		/// Details are valid when the object exists and RestAPIURL, AdminUsername and
		/// AdminChatPassword are all non-empty. ChatServerURL is not checked.
		/// </summary>
		public static bool fnValidateChatDetails(KChatDetails chatDetails)
		{
			if (chatDetails != null && !StringsAreNullOrEmpty(chatDetails.RestAPIURL, chatDetails.AdminUsername, chatDetails.AdminChatPassword))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Uses the X-Forwarded-For header as-is, which can hold a comma-separated chain, and falls
		/// back to REMOTE_ADDR when the header is empty or "unknown". It needs a current
		/// HttpContext; without one the exception is logged and "" is returned.
		/// </summary>
		public static string fnGetUserPublicIP()
		{
			string strPublicIP = "";
			try
			{
				strPublicIP = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
				if (string.IsNullOrEmpty(strPublicIP) || strPublicIP.Equals("unknown", StringComparison.OrdinalIgnoreCase))
				{
					strPublicIP = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strPublicIP;
		}

		/// <summary>
		/// Takes the connection's address from UserHostAddress and ignores forwarding headers,
		/// unlike fnGetUserPublicIP.
		/// </summary>
		public static string fnGetUserPublicIPForManager()
		{
			string strPublicIP = "";
			try
			{
				strPublicIP = HttpContext.Current.Request.UserHostAddress;
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strPublicIP;
		}

		/// <summary>
		/// Returns "" for every input, so fnAddAudit stores an empty ip_location unless the caller
		/// already set one.
		/// </summary>
		public static string fnGetGeoLocationDetailsForIP(string strPublicIP)
		{
			return "";
		}

		/// <summary>
		/// Reads service_url from web config and uses the built-in default address when that
		/// setting is empty.
		/// </summary>
		public static string fnGetCloudURL()
		{
			string strCloudURL = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");
			if (string.IsNullOrEmpty(strCloudURL))
			{
				strCloudURL = "https://cloud.example/gwpservice.asmx";
			}
			return strCloudURL;
		}

		/// <summary>
		/// Builds the audit detail text for a group action. AppointAdmin and DismissAdmin report
		/// Members[0], and ChangeGroupName reports arrAdditionalData[0] as the old name. An action
		/// not listed yields "". A missing element or a null group throws, which is caught, and ""
		/// is returned.
		/// </summary>
		public static string fnGetAuditDetailsForGroupAction(LockChatGroup lockChatGroup, LockChatAuditAction lockChatAuditAction, params string[] arrAdditionalData)
		{
			string strDetails = "";
			try
			{
				switch (lockChatAuditAction)
				{
					case LockChatAuditAction.CreateGroup:
					case LockChatAuditAction.AddMembers:
					case LockChatAuditAction.RemoveMembers:
						strDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName + ", Members: " + string.Join(";", lockChatGroup.Members);
						break;
					case LockChatAuditAction.AppointAdmin:
						strDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName + ", New Admin: " + lockChatGroup.Members[0];
						break;
					case LockChatAuditAction.DismissAdmin:
						strDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName + ", Old Admin: " + lockChatGroup.Members[0];
						break;
					case LockChatAuditAction.ExitGroup:
					case LockChatAuditAction.DeleteGroup:
						strDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName;
						break;
					case LockChatAuditAction.ChangeGroupName:
						strDetails = "ID: " + lockChatGroup.GroupID + ", Old Group Name: " + arrAdditionalData[0] + ", New Group Name: " + lockChatGroup.GroupName;
						break;
					case LockChatAuditAction.ChangeGroupAvatar:
						strDetails = "ID: " + lockChatGroup.GroupID;
						break;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strDetails;
		}

		/// <summary>
		/// Reads the "lockchat" section of the appliance config. Server, username and REST URL are
		/// Base64-decoded, while the password is returned exactly as stored. It returns null when
		/// the config file is absent or reading fails.
		/// </summary>
		public static KChatDetails fnGetChatDetailsForGivenSite(string strApplianceFolder = "")
		{
			KChatDetails chatDetails = null;
			try
			{
				string strConfigFilePath = fnGetQuatefenConfigFilePath(strApplianceFolder);
				if (File.Exists(strConfigFilePath))
				{
					KConfigMgr kConfigMgr = new KConfigMgr(strConfigFilePath, true);
					chatDetails = new KChatDetails();
					chatDetails.ChatServerURL = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "server", ""));
					chatDetails.AdminUsername = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "username", ""));
					chatDetails.AdminChatPassword = kConfigMgr.fnGetStringValue("lockchat", "password", "");
					chatDetails.RestAPIURL = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "resturl", ""));
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return chatDetails;
		}

		/// <summary>
		/// Registers a push-notification device key. An existing key with a non-empty email is
		/// reassigned to that email, its error is cleared and is_deleted is set to 0. An existing
		/// key with an empty email is left untouched but still reports success. A new key is
		/// inserted and succeeds when exactly one row is added. A null connection returns false
		/// without a query.
		/// </summary>
		public static bool fnRegisterDeviceKeyForNotification(string strDeviceKey, string strEmailAddress, LockChatDevice objDeviceType, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				if (connection != null)
				{
					bool bDeviceKeyExists = false;
					string strSelectQuery = "SELECT * FROM push_notification_device_keys WHERE device_key=@device_key;";
					Dictionary<string, object> diParameters = new Dictionary<string, object>() { { "@device_key", strDeviceKey } };
					using (MySqlCommand command = fnGetCommand(strSelectQuery, connection, diParameters))
					{
						using (MySqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								bDeviceKeyExists = true;
							}
						}
					}

					if (bDeviceKeyExists)
					{
						if (!string.IsNullOrEmpty(strEmailAddress))
						{
							string strUpdateQuery = "UPDATE push_notification_device_keys SET email_id=@email_id, updated_on=@updated_on, last_status_error=@last_status_error, device_type=@device_type, is_deleted=0 WHERE device_key=@device_key;";
							diParameters.Add("@email_id", strEmailAddress);
							// On this update path updated_on is bound as a DateTime value, while
							// the insert path below binds DB_DATE_FORMAT strings.
							diParameters.Add("@updated_on", DateTime.UtcNow);
							diParameters.Add("@last_status_error", "");
							diParameters.Add("@device_type", (int)objDeviceType);
							using (MySqlCommand command = fnGetCommand(strUpdateQuery, connection, diParameters))
							{
								command.ExecuteNonQuery();
							}
						}
						bSuccess = true;
					}
					else
					{
						string strInsertQuery = "INSERT INTO push_notification_device_keys (`device_key`, `email_id`, `created_on`, `updated_on`, `is_deleted`, `device_type`) VALUES (@device_key, @email_id, @created_on, @updated_on, 0, @device_type);";
						diParameters.Add("@email_id", strEmailAddress);
						diParameters.Add("@device_type", (int)objDeviceType);
						diParameters.Add("@created_on", DateTime.UtcNow.ToString(DB_DATE_FORMAT));
						diParameters.Add("@updated_on", DateTime.UtcNow.ToString(DB_DATE_FORMAT));
						using (MySqlCommand command = fnGetCommand(strInsertQuery, connection, diParameters))
						{
							if (command.ExecuteNonQuery() == 1)
							{
								bSuccess = true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		private static List<string> fnGetFilterList()
		{
			List<string> listFilter = new List<string>();
			try
			{
				listFilter = ConfigReader.ConfigReader.fnReadWebConfigData("lc_api_token_filter", "").Split(ListSplitCharacters, StringSplitOptions.RemoveEmptyEntries).Select(strEntry => strEntry.Trim()).ToList();
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return listFilter;
		}

		/// <summary>
		/// Checks an identity against the filter list. Null is treated as "", and the identity is
		/// trimmed before an ordinal case-insensitive comparison.
		/// </summary>
		public static bool fnIsInFilterList(string strIdentity)
		{
			bool bInList = false;
			try
			{
				if (strIdentity == null)
				{
					strIdentity = "";
				}
				string strIdentityClean = new string(strIdentity.ToCharArray());
				strIdentityClean = strIdentityClean.Trim().ToLower();
				bInList = fnGetFilterList().Contains(strIdentityClean, StringComparer.OrdinalIgnoreCase);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bInList;
		}

		/// <summary>
		/// Returns the text after the first "database=" key in a connection string, for example
		/// "server=h;database=lc;uid=u" gives "lc". The key must be written exactly "database="
		/// (any case, no spaces). Otherwise the result is "".
		/// </summary>
		public static string fnGetSchemaNameFromConnectionString(string strConnectionString)
		{
			string strSchemaName = "";
			try
			{
				foreach (string strProperty in strConnectionString.Split(';'))
				{
					if (strProperty.StartsWith("database=", StringComparison.OrdinalIgnoreCase))
					{
						strSchemaName = strProperty.Substring("database=".Length);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strSchemaName;
		}

		/// <summary>
		/// Treats the value as whole seconds after the Unix epoch and returns a UTC DateTime.
		/// </summary>
		public static DateTime fnGetDateTimeFromUnixEpoch(long unixTime)
		{
			DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return dtEpoch.AddSeconds(unixTime);
		}

		public static string fnGetDateTimeEpoch(DateTime dtTimestamp)
		{
			// Converts a time to whole seconds since the Unix epoch as a string. The input's Kind
			// is ignored, so a local time is counted as if it were UTC. Math.Round rounds halves
			// to even, so 90.5 seconds gives "90" and 91.5 gives "92".
			return Math.Round((dtTimestamp - new DateTime(1970, 1, 1)).TotalSeconds, 0).ToString();
		}

		/// <summary>
		/// Inserts the packet into offline_lc on the caller's connection. It returns true once the
		/// statement runs without throwing; the affected row count is not checked.
		/// </summary>
		public static bool fnInsertIntoOfflineLC(LockChatPacket lockChatPacket, MySqlConnection connectionLC, string strLogFile)
		{
			bool bSuccess = false;
			try
			{
				fnLog(LockChatLogMessage.InfoWithMessage("Inserting message to offline table before sending via rest", ""), strLogFile);
				string strInsertQuery = "INSERT INTO offline_lc (jid_to, jid_from, message_size, stanza, message_id) VALUES (@jid_to, @jid_from, @message_size, @stanza, @message_id);";
				Dictionary<string, object> diParameters = new Dictionary<string, object>()
				{
					{ "@jid_to", lockChatPacket.JidTo },
					{ "@jid_from", lockChatPacket.JidFrom },
					{ "@message_size", lockChatPacket.MessageSize },
					{ "@stanza", lockChatPacket.Stanza },
					{ "@message_id", lockChatPacket.MessageId }
				};
				using (MySqlCommand command = fnGetCommand(strInsertQuery, connectionLC, diParameters))
				{
					command.ExecuteNonQuery();
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Reads mailqueuefolder from web config, uses a fixed local default when it is empty, and
		/// creates the folder. There is no try block, so configuration or file-system errors reach
		/// the caller.
		/// </summary>
		public static string fnGetMailQueueFolder()
		{
			string strMailQueueFolder = ConfigReader.ConfigReader.fnReadWebConfigData("mailqueuefolder", "");
			if (string.IsNullOrEmpty(strMailQueueFolder))
			{
				strMailQueueFolder = "C:\\TemporaryWorkFolder\\MailQueue";
			}
			if (!Directory.Exists(strMailQueueFolder))
			{
				Directory.CreateDirectory(strMailQueueFolder);
			}
			return strMailQueueFolder;
		}

		/// <summary>
		/// Checks the enterprise settings token field by field and stops at the first invalid one,
		/// setting strError and returning false. A field that is absent or literally "undefined" is
		/// accepted. Flag fields must parse as bool ("true" or "false" in any case). L33F4, L33F5
		/// and L33F10 are Base64-decoded before checking. There is no L33F8 check. An exception
		/// returns false with a generic error text.
		/// </summary>
		public static bool fnValidateLockChatEnterpriseConfiguration(JToken jTokenL33, out string strError)
		{
			bool bSuccess = false;
			strError = "";
			try
			{
				bool bTemp;
				if (jTokenL33["L33F1"] != null)
				{
					string strCanCreateGroups = jTokenL33["L33F1"].ToString();
					if (!strCanCreateGroups.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !bool.TryParse(strCanCreateGroups, out bTemp))
					{
						strError = "Value of 'Create groups' must be either true or false";
						return bSuccess;
					}
				}

				if (jTokenL33["L33F2"] != null)
				{
					string strCanRecord = jTokenL33["L33F2"].ToString();
					if (!strCanRecord.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !bool.TryParse(strCanRecord, out bTemp))
					{
						strError = "Value of 'Record' must be either true or false";
						return bSuccess;
					}
				}
				if (jTokenL33["L33F3"] != null)
				{
					string strStealthMessages = jTokenL33["L33F3"].ToString();
					if (!strStealthMessages.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !bool.TryParse(strStealthMessages, out bTemp))
					{
						strError = "Value of 'Stealth Messages' must be either true or false";
						return bSuccess;
					}
				}
				if (jTokenL33["L33F4"] != null)
				{
					string strFileSize = jTokenL33["L33F4"].ToString();
					strFileSize = KHelper.fnConvertFromBase64ForUTF8(strFileSize);
					if (!strFileSize.Equals("undefined", StringComparison.OrdinalIgnoreCase))
					{
						// The size must parse as a non-negative int, so any value from 0 to
						// int.MaxValue passes and "-1" or "abc" fail.
						if (!int.TryParse(strFileSize, out int nNum) || nNum < 0)
						{
							strError = "Value of 'File size' should be a number greater than zero and less than " + int.MaxValue;
							return bSuccess;
						}
					}
				}
				if (jTokenL33["L33F5"] != null)
				{
					string strFileExtensions = jTokenL33["L33F5"].ToString();
					strFileExtensions = KHelper.fnConvertFromBase64ForUTF8(strFileExtensions);
					// An empty decoded string passes, since it splits into no entries. Every other
					// entry must start with '.', so ".pdf;.docx" passes and "pdf" fails.
					if (string.IsNullOrEmpty(strFileExtensions) || !strFileExtensions.Equals("undefined", StringComparison.OrdinalIgnoreCase))
					{
						string[] arrFileExtensions = strFileExtensions.Split(ListSplitCharacters, StringSplitOptions.RemoveEmptyEntries);
						foreach (string strFileExtension in arrFileExtensions)
						{
							if (!strFileExtension.StartsWith("."))
							{
								strError = "'File extension' must start with a '.'";
								return bSuccess;
							}
						}
					}
				}

				if (jTokenL33["L33F6"] != null)
				{
					string strAvatarChanges = jTokenL33["L33F6"].ToString();
					if (!strAvatarChanges.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !bool.TryParse(strAvatarChanges, out bTemp))
					{
						strError = "Value of 'Change of Avatar' must be either true or false";
						return bSuccess;
					}
				}

				if (jTokenL33["L33F7"] != null)
				{
					string strAdminChanges = jTokenL33["L33F7"].ToString();
					if (!strAdminChanges.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !bool.TryParse(strAdminChanges, out bTemp))
					{
						strError = "Value of 'Change of Group Admin' must be either true or false";
						return bSuccess;
					}
				}
				if (jTokenL33["L33F9"] != null)
				{
					string strSessionTimeout = jTokenL33["L33F9"].ToString();
					if (!strSessionTimeout.Equals("undefined", StringComparison.OrdinalIgnoreCase))
					{
						// The session timeout must be an integer from 1 to 4 inclusive; "0" and
						// "5" are rejected.
						if (!int.TryParse(strSessionTimeout, out int nSessionTimeout) || nSessionTimeout < 1 || nSessionTimeout > 4)
						{
							strError = "Value of 'Session timeout' must be valid";
							return bSuccess;
						}
					}
				}

				if (jTokenL33["L33F10"] != null)
				{
					string strWhiteListedDomains = jTokenL33["L33F10"].ToString();
					strWhiteListedDomains = KHelper.fnConvertFromBase64ForUTF8(strWhiteListedDomains);
					if (!string.IsNullOrEmpty(strWhiteListedDomains))
					{
						if (!strWhiteListedDomains.Equals("undefined", StringComparison.OrdinalIgnoreCase))
						{
							string[] arrWhiteListedDomains = strWhiteListedDomains.Split(ListSplitCharacters, StringSplitOptions.RemoveEmptyEntries);
							// After splitting, at least one entry must remain, so "," or ";|" fail
							// while "a.com" passes.
							if (arrWhiteListedDomains.Length == 0)
							{
								strError = "'Whitelisted domains' should have at least 1 valid domain";
								return bSuccess;
							}
						}
					}
				}

				if (jTokenL33["L33F11"] != null)
				{
					string strAllowFileSharing = jTokenL33["L33F11"].ToString();
					if (!strAllowFileSharing.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !bool.TryParse(strAllowFileSharing, out bTemp))
					{
						strError = "Value of 'Allow file sharing' must be either true or false";
						return bSuccess;
					}
				}
				bSuccess = true;
			}
			catch (Exception e)
			{
				strError = "The service has encountered an error while processing request. Please try again.<br/>";
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), e, "", "");
			}
			return bSuccess;
		}

		public static Dictionary<string, bool> fnAreSessionsStillActive(IEnumerable<string> lstSessionIDs)
		{
			Dictionary<string, bool> diActiveSessions = null;
			try
			{
				// Every session ID maps to false. IDs that differ only in case collide under the
				// comparer, which makes ToDictionary throw, and null is returned.
				diActiveSessions = lstSessionIDs.ToDictionary(key => key, value => false, StringComparer.OrdinalIgnoreCase);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return diActiveSessions;
		}

		/// <summary>
		/// Connects to the lc database and returns an open connection. This connection is not threadsafe and should be used within using()
		/// </summary>
		/// <returns></returns>
		public static MySqlConnection fnConnectToDatabase(string strApplianceFolder = "")
		{
			// There is no try block, so a missing config or a failed Open throws to the caller.
			// Server, username and schema are Base64-decoded, and the password is decrypted with
			// IOSEXCHANGE. The connection is returned open and the caller must dispose it.
			KConfigMgr kConfigMgr = new KConfigMgr(fnGetQuatefenConfigFilePath(strApplianceFolder), true);
			string strServer = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "db_server", ""));
			string strUsername = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "db_username", ""));
			SymmIOS.Decrypt(kConfigMgr.fnGetStringValue("lockchat", "db_password", ""), Constants.IOSEXCHANGE, out string strPassword);
			string strSchemaName = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "lc_db_name", ""));

			MySqlConnectionStringBuilder connectionStringBuilder = new MySqlConnectionStringBuilder();
			connectionStringBuilder.Server = strServer;
			connectionStringBuilder.UserID = strUsername;
			connectionStringBuilder.Password = strPassword;
			connectionStringBuilder.Database = strSchemaName;

			MySqlConnection mysqlConnection = new MySqlConnection(connectionStringBuilder.ConnectionString);
			mysqlConnection.Open();
			return mysqlConnection;
		}

		/// <summary>
		/// Same server and credentials as fnConnectToDatabase, but the schema comes from
		/// audits_db_name. With bOpenConnection false the connection is returned unopened. There is
		/// no try block, so errors reach the caller.
		/// </summary>
		public static MySqlConnection fnConnectToAuditDatabase(string strApplianceFolder = "", bool bOpenConnection = true)
		{
			MySqlConnection mySqlConnection = null;
			KConfigMgr kConfigMgr = new KConfigMgr(fnGetQuatefenConfigFilePath(strApplianceFolder), true);
			string strServer = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "db_server", ""));
			string strUsername = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "db_username", ""));
			SymmIOS.Decrypt(kConfigMgr.fnGetStringValue("lockchat", "db_password", ""), Constants.IOSEXCHANGE, out string strPassword);
			string strSchemaName = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "audits_db_name", ""));

			MySqlConnectionStringBuilder connectionStringBuilder = new MySqlConnectionStringBuilder();
			connectionStringBuilder.Server = strServer;
			connectionStringBuilder.UserID = strUsername;
			connectionStringBuilder.Password = strPassword;
			connectionStringBuilder.Database = strSchemaName;

			mySqlConnection = new MySqlConnection(connectionStringBuilder.ConnectionString);
			if (bOpenConnection)
			{
				mySqlConnection.Open();
			}
			return mySqlConnection;
		}

		/// <summary>
		/// Connects to the openfire database and returns an open connection. This connection is not threadsafe and should be used within using()
		/// </summary>
		/// <returns></returns>
		public static MySqlConnection fnGetOpenFireConnection(string strApplianceFolder = "")
		{
			// Same server and credentials as fnConnectToDatabase, but the schema comes from
			// of_db_name. fnGetTableNameAsFound reads table names from this schema, and
			// fnGetGroupName and fnDeleteArchivedMessages query it.
			KConfigMgr kConfigMgr = new KConfigMgr(fnGetQuatefenConfigFilePath(strApplianceFolder), true);
			string strServer = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "db_server", ""));
			string strUsername = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "db_username", ""));
			SymmIOS.Decrypt(kConfigMgr.fnGetStringValue("lockchat", "db_password", ""), Constants.IOSEXCHANGE, out string strPassword);
			string strSchemaName = KHelper.fnConvertFromBase64ForUTF8(kConfigMgr.fnGetStringValue("lockchat", "of_db_name", ""));

			MySqlConnectionStringBuilder connectionStringBuilder = new MySqlConnectionStringBuilder();
			connectionStringBuilder.Server = strServer;
			connectionStringBuilder.UserID = strUsername;
			connectionStringBuilder.Password = strPassword;
			connectionStringBuilder.Database = strSchemaName;

			MySqlConnection mysqlConnection = new MySqlConnection(connectionStringBuilder.ConnectionString);
			mysqlConnection.Open();
			return mysqlConnection;
		}
		/// <summary>
		/// Creates a command on the given connection and adds each dictionary entry with
		/// AddWithValue, so the keys must match the placeholder names in the SQL. With bPrepare the
		/// command is prepared before it is returned. It returns null only when building the
		/// command throws.
		/// </summary>
		public static MySqlCommand fnGetCommand(string strSQL, MySqlConnection connection, Dictionary<string, object> diParameters = null, bool bPrepare = false)
		{
			MySqlCommand command = null;
			try
			{
				command = new MySqlCommand(strSQL, connection);

				if (diParameters != null && diParameters.Count > 0)
				{
					foreach (KeyValuePair<string, object> kvPair in diParameters)
					{
						command.Parameters.AddWithValue(kvPair.Key, kvPair.Value);
					}
				}

				if (bPrepare)
				{
					command.Prepare();
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}

			return command;
		}
		#endregion

		/// <summary>
		/// Asks the REST API for chatrooms/&lt;lower-case JID&gt; and returns true on status 200 or
		/// 201. A failure whose text contains "NOT FOUND" or "NOTFOUND" in any case, which includes
		/// the status name "NotFound", is final; any other failure is retried once. RestAPIURL is
		/// concatenated directly, so it must end with '/'.
		/// </summary>
		public static bool fnGroupExists(string strGroupJID, KChatDetails chatDetails, string strLogFile)
		{
			bool bExists = false;
			try
			{
				strGroupJID = strGroupJID.ToLower();
				string strUrl = "https://" + chatDetails.RestAPIURL + "chatrooms/" + strGroupJID;
				fnLog(LockChatLogMessage.InfoWithMessage("Calling rest api to check if group " + strGroupJID + " exists on " + strUrl, ""), strLogFile);
				string strResult = "";
				bool bFound = fnCallRESTAPI(strUrl, chatDetails.AdminUsername, chatDetails.AdminChatPassword, "", HttpMethod.Get.Method, "", ref strResult, "application/xml");
				if (!bFound && strResult.IndexOf("NOT FOUND", StringComparison.OrdinalIgnoreCase) == -1 && strResult.IndexOf("NOTFOUND", StringComparison.OrdinalIgnoreCase) == -1)
				{
					// Retry once if the failure was not a not found response
					bFound = fnCallRESTAPI(strUrl, chatDetails.AdminUsername, chatDetails.AdminChatPassword, "", HttpMethod.Get.Method, "", ref strResult, "application/xml");
				}
				if (bFound)
				{
					bExists = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bExists;
		}

		/// <summary>
		/// Parses the room XML into a LockChatGroup. It returns null with strError set when the XML
		/// is empty or SetXMLFromAPI rejects it. A failed REST call puts the status name, such as
		/// "NotFound", into the returned text rather than into strError, so that text reaches
		/// SetXMLFromAPI.
		/// </summary>
		public static LockChatGroup fnGetGroupInformation(string strJID, KChatDetails chatDetails, string strLogFile, out string strError)
		{
			LockChatGroup lockChatGroup = null;
			try
			{
				string strGroupXML = fnGetGroupInformationAsXML(strJID, chatDetails, strLogFile, out strError);
				if (string.IsNullOrEmpty(strError))
				{
					if (!string.IsNullOrEmpty(strGroupXML))
					{
						lockChatGroup = new LockChatGroup();
						if (!lockChatGroup.SetXMLFromAPI(strGroupXML))
						{
							lockChatGroup = null;
							strError = "Failed to set XML";
						}
					}
					else
					{
						strError = "Could not get group information";
					}
				}
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return lockChatGroup;
		}

		/// <summary>
		/// Fetches the room XML and retries once unless the failure text contains "NotFound".
		/// strError is set only for exceptions, so a failed call returns the status name as the XML
		/// string with strError still "".
		/// </summary>
		public static string fnGetGroupInformationAsXML(string strJID, KChatDetails chatDetails, string strLogFile, out string strError)
		{
			string strGroupXML = "";
			strError = "";
			try
			{
				string strUrl = "https://" + chatDetails.RestAPIURL + "chatrooms/" + strJID.ToLower();
				fnLog(LockChatLogMessage.InfoWithMessage("Calling rest api to get group information as XML, URL : " + strUrl, ""), strLogFile);
				if (!fnCallRESTAPI(strUrl, chatDetails.AdminUsername, chatDetails.AdminChatPassword, "", HttpMethod.Get.Method, "", ref strGroupXML, "application/xml") && strGroupXML.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) == -1)
				{
					fnCallRESTAPI(strUrl, chatDetails.AdminUsername, chatDetails.AdminChatPassword, "", HttpMethod.Get.Method, "", ref strGroupXML, "application/xml");
				}
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strGroupXML;
		}

		/// <summary>
		/// Wraps the Base64 avatar bytes in a GXK secured to the group's public key, with the group
		/// as owner and a new GUID as the document name. The result is the Base64 secured buffer,
		/// or "" when there is no avatar or securing fails.
		/// </summary>
		public static string fnCreateGroupAvatarGXK(string strGroupId, string strGroupPublicKey, string strGroupAvatar, string strLogFile)
		{
			string strAvatarGXK = "";
			try
			{
				if (!string.IsNullOrEmpty(strGroupAvatar))
				{
					GXKFile gxkAvatar = new GXKFile();
					gxkAvatar.InputData = Convert.FromBase64String(strGroupAvatar);
					SecuredDocument gxkDocument = new SecuredDocument() { Type = GXKFILETYPE.NORMAL, Name = Guid.NewGuid().ToString() };
					gxkAvatar.fnAddDocument(gxkDocument);
					QuatefenUser quatefenUser = new QuatefenUser() { EmailId = strGroupId, AsymmKey = strGroupPublicKey, Owner = true };
					gxkAvatar.fnAddUser(quatefenUser);
					if (gxkAvatar.fnSecureBuffer() == 0)
					{
						strAvatarGXK = Convert.ToBase64String(gxkAvatar.OutputData);
					}
					else
					{
						fnLog(LockChatLogMessage.WarningWithMessage("Failed to create GXK in fnCreateGroupAvatarGXK. Error: " + gxkAvatar.Error, ""), strLogFile);
					}
				}
				else
				{
					fnLog(LockChatLogMessage.InfoWithMessage("No group avatar in fnCreateGroupAvatarGXK for group: " + strGroupId, ""), strLogFile);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strAvatarGXK;
		}

		/// <summary>
		/// Sets the avatar GXK for one group JID and returns true only when ExecuteNonQuery reports
		/// exactly one row.
		/// </summary>
		public static bool fnUpdateGroupAvatar(string strGroupJID, string strGroupNewAvatar, MySqlConnection connection)
		{
			bool bSuccess = false;
			try
			{
				string strUpdateQuery = "UPDATE lockchat_group_data SET group_avatar_gxk=@group_avatar_gxk WHERE group_jid=@group_jid;";
				Dictionary<string, object> diParameters = new Dictionary<string, object>()
				{
					{ "@group_avatar_gxk", strGroupNewAvatar },
					{ "@group_jid", strGroupJID }
				};
				using (MySqlCommand command = fnGetCommand(strUpdateQuery, connection, diParameters))
				{
					bSuccess = command.ExecuteNonQuery() == 1;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Joins the fixed config file name to the appliance folder. An empty folder argument is
		/// replaced by web config "appliancefolder". A null folder also takes that branch, because
		/// IsNullOrEmpty covers it.
		/// </summary>
		public static string fnGetQuatefenConfigFilePath(string strApplianceFolder)
		{
			string strConfigFilePath = "";
			try
			{
				if (string.IsNullOrEmpty(strApplianceFolder))
				{
					strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
				}
				strConfigFilePath = Path.Combine(strApplianceFolder, "QuatefenConfig.xml");
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strConfigFilePath;
		}

		/// <summary>
		/// Returns true whenever the config file exists, even if the requested value is empty.
		/// strValue is "" when the file is missing or reading fails.
		/// </summary>
		public static bool fnReadValueFromApplianceConfig(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey, string strApplianceFolder, out string strValue)
		{
			bool bSuccess = false;
			strValue = "";
			try
			{
				string strConfigFilePath = fnGetQuatefenConfigFilePath(strApplianceFolder);
				if (File.Exists(strConfigFilePath))
				{
					KConfigMgr kConfigMgr = new KConfigMgr(strConfigFilePath, true);
					strValue = kConfigMgr.fnGetStringValue(strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
					bSuccess = true;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Re-issues chat credentials for a device. It decrypts lc_config from the request with the
		/// user's email and private key, reads server, JID, admin credentials, REST URL, licence
		/// values and group XML, and sets a new random 20-character password on the chat server. On
		/// success it returns new config XML secured to the user's public key as Base64 in
		/// strChatXML. The opening XML load and Base64 decode are not wrapped in a try, so bad
		/// input throws to the caller.
		/// </summary>
		public static bool fnManageJIDAuthentication(string strSourceXML, string strEmail, string strPrivateKey, out string strChatXML, out string strError)
		{
			bool bSuccess = false;
			strChatXML = "";
			strError = "";
			XmlDocument xmlDocSourceXML = new XmlDocument();
			xmlDocSourceXML.LoadXml(strSourceXML);
			string strLCConfig = fnGetParameterSingleValue<string>(xmlDocSourceXML, "gwp/data/emaillist/lc_config");
			if (!StringsAreNullOrEmpty(strLCConfig))
			{
				GXKFile gxkLcConfig = new GXKFile();
				gxkLcConfig.InputData = Convert.FromBase64String(strLCConfig);
				if (gxkLcConfig.fnRestoreFromBuffer(strEmail, strPrivateKey) == 0)
				{
					string strChatDetails = System.Text.Encoding.UTF8.GetString(gxkLcConfig.OutputData);
					if (!string.IsNullOrEmpty(strChatDetails))
					{
						XmlDocument xmlDocChatDetails = new XmlDocument();
						xmlDocChatDetails.LoadXml(strChatDetails);
						string strChatServer = fnGetParameterSingleValue(xmlDocChatDetails, "config/chat_details/server");
						string strUserJID = fnGetParameterSingleValue(xmlDocChatDetails, "config/chat_details/jid");
						string strAdminUserJID = fnGetParameterSingleValue(xmlDocChatDetails, "config/chat_details/admin");
						string strAdminUserPassword = fnGetParameterSingleValue(xmlDocChatDetails, "config/chat_details/adminp");
						string strRestURL = fnGetParameterSingleValue(xmlDocChatDetails, "config/chat_details/rest_url");
						string strLicMembers = fnGetParameterSingleValue(xmlDocChatDetails, "config/lic/lm");
						string strLicMembersCanCreate = fnGetParameterSingleValue(xmlDocChatDetails, "config/lic/lmc");
						string strLicMembersCanCreateSameContext = fnGetParameterSingleValue(xmlDocChatDetails, "config/lic/lmcsc");
						// Customer and hierarchical groups are read with bIsValueXML true, so
						// nested elements are kept as markup and not flattened to text.
						string strCustomerGroups = fnGetParameterSingleValue<string>(xmlDocChatDetails, "config/groups/cg", "", true);
						string strHierarchicalGroups = fnGetParameterSingleValue<string>(xmlDocChatDetails, "config/groups/hg", "", true);

						// All eight scalar values must be non-empty; the two group values may be
						// empty.
						if (!StringsAreNullOrEmpty(strChatServer, strUserJID, strAdminUserJID, strAdminUserPassword, strRestURL, strLicMembers, strLicMembersCanCreate, strLicMembersCanCreateSameContext))
						{
							// Every call generates a new password and pushes it to the chat
							// server, so each successful call changes the chat user's password.
							string strNewUserPassword = KHelper.fnRandomString(20, false);

							// Update/Create user in chat server
							JObject joUpdateUserData = new JObject
							{
								{ "username", strUserJID },
								{ "password", strNewUserPassword }
							};
							string strResult = "";
							bSuccess = fnCallRESTAPI($"https://{strRestURL}users/{strUserJID}", strAdminUserJID, strAdminUserPassword, "", HttpMethod.Put.ToString(), joUpdateUserData.ToString(), ref strResult, "");
							// A user is created only when the update failed with "NotFound". Any
							// other update failure leaves bSuccess false and strError "".
							if (!bSuccess && strResult.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) != -1)
							{
								joUpdateUserData = new JObject
								{
									{ "username", strUserJID },
									{ "password", strNewUserPassword },
									{ "name", strEmail },
									{ "email", strEmail }
								};
								bSuccess = fnCallRESTAPI($"https://{strRestURL}users/", strAdminUserJID, strAdminUserPassword, "", HttpMethod.Post.ToString(), joUpdateUserData.ToString(), ref strResult);
							}
							if (bSuccess)
							{
								// Success, create new chat config file to return to the device
								string strPublicKey = GetPublicKeyUsingPrivateKey(strPrivateKey);
								if (!string.IsNullOrEmpty(strPublicKey))
								{
									XElement xeChatDetails = new XElement("chat_details", new object[]
									{
										new XElement("server", strChatServer),
										new XElement("jid", strUserJID),
										new XElement("pwd", strNewUserPassword)
									});

									XElement xeLicDetails = new XElement("lic", new object[]
									{
										new XElement("lm", strLicMembers),
										new XElement("lmc", strLicMembersCanCreate),
										new XElement("lmcsc", strLicMembersCanCreateSameContext)
									});

									// The gss value is read from the default appliance folder (""
									// argument) and decrypted with IOSEXCHANGE before it is
									// embedded in the returned config.
									fnReadValueFromApplianceConfig("gss", "privategss_value", "", "", out string strGSSValue);
									SymmIOS.Decrypt(strGSSValue, Constants.IOSEXCHANGE, out strGSSValue);
									XElement xeGSSValue = new XElement("gss_value", strGSSValue);

									XElement xeGroupDetails = new XElement("groups", new object[]
									{
										new XElement("cg", strCustomerGroups),
										new XElement("hg", strHierarchicalGroups)
									});

									string strChatDetailsConfig = new XElement("config", new object[] { xeChatDetails, xeLicDetails, xeGSSValue, xeGroupDetails}).ToString();
									// XElement escapes '<' and '>' in the group values, which were
									// read as inner XML. Reversing the escapes here embeds them as
									// real elements, and it does the same to those characters in
									// every other value in the config.
									strChatDetailsConfig = strChatDetailsConfig.Replace("&gt;", ">").Replace("&lt;", "<");

									GXKFile gxkLcConfigToSend = new GXKFile();
									gxkLcConfigToSend.InputData = Encoding.UTF8.GetBytes(strChatDetailsConfig);
									QuatefenUser quatefenUser = new QuatefenUser();
									quatefenUser.EmailId = strEmail;
									quatefenUser.AsymmKey = strPublicKey;
									quatefenUser.Owner = true;
									gxkLcConfigToSend.fnAddUser(quatefenUser);
									SecuredDocument gxkDocument = new SecuredDocument();
									gxkDocument.Type = GXKFILETYPE.NORMAL;
									gxkDocument.Name = strEmail;
									gxkLcConfigToSend.fnAddDocument(gxkDocument);
									if (gxkLcConfigToSend.fnSecureBuffer() == 0)
									{
										strChatXML = Convert.ToBase64String(gxkLcConfigToSend.OutputData);
									}
									else
									{
										strError = "Couldn't create GXK to send back during JID authentication, email: " + strEmail + ", error: " + gxkLcConfigToSend.Error;
									}
								}
								else
								{
									strError = "Didn't get public key of user during JID authentication, email: " + strEmail;
								}
							}
						}
						else
						{
							strError = "Did not get all information from backend during JID authentication, email: " + strEmail;
						}
					}
					else
					{
						strError = "Failed to update user detail in chat server, email: " + strEmail;
					}
				}
				else
				{
					strError = "Failed to decrypt secured data got from cloud server. Email: " + strEmail;
				}
			}
			else
			{
				strError = "Failed to get secured data from cloud server. Email: " + strEmail;
			}
			return bSuccess;
		}

		// Used by Hybrid
		public static void fnGetRecordingKeysPathForHybrid(out string strLockChatKeysFolderPath,out string strLockChatComplianceRecordingEncryptKeyPath,out string strLockChatComplianceRecordingDecryptKeyPath, out string strLockChatComplianceRecordingDecryptKeyRandomUserPath, out string strLockChatComplianceRecordingDecryptKeyFirstParrPath, out string strLockChatComplianceRecordingDecryptKeySecondPartPath)
		{
			// All six outputs start as "", so when the appliance config is missing the caller
			// receives empty paths and no exception. Otherwise each path is
			// base/LockChatKeys/<constant value>. The default appliance folder is always used
			// here.
			strLockChatKeysFolderPath = "";
			strLockChatComplianceRecordingEncryptKeyPath = "";
			strLockChatComplianceRecordingDecryptKeyPath = "";
			strLockChatComplianceRecordingDecryptKeyRandomUserPath = "";
			strLockChatComplianceRecordingDecryptKeyFirstParrPath = "";
			strLockChatComplianceRecordingDecryptKeySecondPartPath = "";

			try
			{
				string strBasePath = "";
				// Lock Chat path
				if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", "", out strBasePath))
				{
					// Secret keys folder path
					strLockChatKeysFolderPath = Path.Combine(strBasePath, RECORDING_KEYS_BASE_PATH);
					strLockChatComplianceRecordingEncryptKeyPath = Path.Combine(strLockChatKeysFolderPath, RECORDING_ENCRYPTION_KEY);
					strLockChatComplianceRecordingDecryptKeyPath = Path.Combine(strLockChatKeysFolderPath, RECORDING_DECRYPTION_KEY);
					strLockChatComplianceRecordingDecryptKeyRandomUserPath = Path.Combine(strLockChatKeysFolderPath, RECORDING_RANDOM_ENCRYPTION_KEY);
					strLockChatComplianceRecordingDecryptKeyFirstParrPath = Path.Combine(strLockChatKeysFolderPath, RECORDING_ENCRYPTION_KEY_FIRST_PART);
					strLockChatComplianceRecordingDecryptKeySecondPartPath = Path.Combine(strLockChatKeysFolderPath, RECORDING_ENCRYPTION_KEY_SECOND_PART);							
				}

			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), e, "", "");
			}
		}

		/// <summary>
		/// Writes only when web config "enablelogging" parses as true and a file name is given. A
		/// new KEventLogger is created on every call with a 2048 KB size limit and 100 backups.
		/// Every exception is swallowed, so logging never affects the caller.
		/// </summary>
		public static void fnLog(LockChatLogMessage lockChatLogMessage, string strFile)
		{
			try
			{
				bool bEnableLogging;
				bool.TryParse(ConfigReader.ConfigReader.fnReadWebConfigData("enablelogging", ""), out bEnableLogging);
				if (bEnableLogging && !string.IsNullOrEmpty(strFile))
				{
					string strLogMessage = lockChatLogMessage.ToString();
					KEventLogger kEventLogger = new KEventLogger(strFile) { FileSizeInKb = 2048, NoOfBackups = 100 };
					kEventLogger.fnLogForLockChat(strLogMessage, (int)lockChatLogMessage.EventLogEntryType, false);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// A single function for calling all rest api functions
		/// </summary>
		private static bool fnCallRESTAPI(string strURL, string strUsername, string strPWD, string strSecret, string strMethod, string strData, ref string strResult, string strAccept = "")
		{
			// Sends one HTTP request and returns true only for status 200 or 201, in which case
			// strResult holds the body. Any other 2xx status returns false and leaves strResult
			// unchanged. A WebException stores the status name, for example "NotFound", which
			// callers search for; other exceptions store the exception message. Basic auth is used
			// when a username and password are both given; otherwise a non-empty secret is sent as
			// the raw Authorization header.
			bool bReturn = false;
			try
			{
				// Initialize the TLS version
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

				// A proxy is used only when the system proxy maps this URI to a different address.
				// In that case default network credentials are attached and Expect100Continue is
				// turned off process-wide.
				var proxy = WebRequest.GetSystemWebProxy();
				var uri = new Uri(strURL);
				var proxyURI = proxy.GetProxy(uri);
				bool bUsingProxy = false;
				if (uri != proxyURI)
				{
					proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
					ServicePointManager.Expect100Continue = false;
					bUsingProxy = true;
				}


				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strURL);
				httpWebRequest.Method = strMethod;
				httpWebRequest.ContentType = "application/json";
				if (!string.IsNullOrEmpty(strAccept))
				{
					// A non-empty strAccept replaces the JSON default for both Content-Type and
					// Accept, so XML calls send and expect XML.
					httpWebRequest.ContentType = strAccept;
				}

				if (!string.IsNullOrEmpty(strUsername) && !string.IsNullOrEmpty(strPWD))
				{
					httpWebRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{strUsername}:{strPWD}")));
				}
				else if (!string.IsNullOrEmpty(strSecret))
				{
					httpWebRequest.Headers.Add("Authorization", strSecret);
				}
				httpWebRequest.KeepAlive = true;
				if (!string.IsNullOrEmpty(strAccept))
				{
					httpWebRequest.Accept = strAccept;
				}
				else
				{
					httpWebRequest.Accept = "application/json";
				}
				if (bUsingProxy)
				{
					httpWebRequest.Proxy = proxy;
				}
				// A body is written only when strData is non-empty, so GET and DELETE calls pass
				// "".
				if (!string.IsNullOrEmpty(strData))
				{
					using (var streamWriter = httpWebRequest.GetRequestStream())
					{
						byte[] arrData = Encoding.UTF8.GetBytes(strData);
						streamWriter.Write(arrData, 0, arrData.Length);
					}
				}
				try
				{
					using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
					if (httpWebResponse.StatusCode == HttpStatusCode.OK || httpWebResponse.StatusCode == HttpStatusCode.Created)
					{
						bReturn = true;
						using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
						{
							strResult = streamReader.ReadToEnd();
						}
					}
				}
				catch (WebException ex)
				{
					// When the WebException carries no response, for example on a name-resolution
					// failure, this cast throws and the outer catch stores that exception's
					// message instead of a status name.
					strResult = ((HttpWebResponse)ex.Response).StatusCode.ToString();
					ex.Response.Close();
				}
			}
			catch (Exception ex)
			{
				strResult = ex.Message;
				bReturn = false;
			}
			return bReturn;
		}
		/// <summary>
		/// Checks whether the chat user for an email exists with a GET on users/&lt;URL-encoded
		/// JID&gt;. strBaseURL must already end with '/', since it is not adjusted here. A
		/// "notfound" or "not found" result returns false and keeps that text in strError. Every
		/// other outcome clears strError, including failures such as "Unauthorized", which
		/// therefore return false with an empty error.
		/// </summary>
		public static bool fnUserExists(string strEmail, string strBaseURL, string strUsername, string strPWD, string strSecret, out string strError)
		{
			bool bExists = false;
			strError = "";

			try
			{
				string strJid = fnGenerateJidFromEmail(strEmail);
				// Call Rest API to check if user exists
				bExists = fnCallRESTAPI($"https://{ strBaseURL }users/{ System.Web.HttpUtility.UrlEncode(strJid) }", strUsername, strPWD, strSecret, HttpMethod.Get.ToString(), "", ref strError);
				if (strError.Equals("notfound", StringComparison.OrdinalIgnoreCase) || strError.Equals("not found", StringComparison.OrdinalIgnoreCase))
				{
					// If an error occurred during rest api call, return false
					bExists = false;
				}
				else
				{
					strError = "";
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
				strError = ex.Message;
			}
			return bExists;
		}

		/// <summary>
		/// Creates a chat user with a POST to users. The escaped JID is sent as the username and
		/// the raw email as name and email. On success strError holds the response body, not an
		/// error.
		/// </summary>
		public static bool fnCreateUser(string strEmail, string strUserPassword, string strBaseURL, string strAdminUsername, string strAdminPassword, string strSecret, out string strError)
		{
			bool bSuccess = false;
			strError = "";

			try
			{
				string strJid = fnGenerateJidFromEmail(strEmail);
				// Call Rest API to create the user
				JObject joData = new JObject
				{
					{ "username", strJid },
					{ "password", strUserPassword },
					{ "name", strEmail },
					{ "email", strEmail }
				};

				// The URL has no slash added here, so strBaseURL must end with '/'.
				bSuccess = fnCallRESTAPI($"https://{ strBaseURL }users", strAdminUsername, strAdminPassword, strSecret, HttpMethod.Post.ToString(), joData.ToString(), ref strError);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
				strError = ex.Message;
			}

			return bSuccess;
		}

		/// <summary>
		/// Sets a new password for the user's JID with a PUT. A missing trailing slash on the base
		/// URL is added first.
		/// </summary>
		public static bool fnUpdateUser(string strEmail, string strUserPassword, string strBaseURL, string strAdminUsername, string strAdminPassword, string strSecret, out string strError)
		{
			bool bSuccess = false;
			strError = "";

			try
			{
				string strJid = fnGenerateJidFromEmail(strEmail);

				if (!strBaseURL.EndsWith("/"))
				{
					strBaseURL += "/";
				}

				JObject joData = new JObject
				{
					{ "username", strJid},
					{ "password", strUserPassword }
				};

				bSuccess = fnCallRESTAPI($"https://{ strBaseURL }users/{ System.Web.HttpUtility.UrlEncode(strJid) }", strAdminUsername, strAdminPassword, strSecret, HttpMethod.Put.ToString(), joData.ToString(), ref strError);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
				strError = ex.Message;
			}
			return bSuccess;
		}

		/// <summary>
		/// Locks the user with a POST to lockouts/&lt;JID&gt;, which creates a lockout entry.
		/// fnUnlockUser sends a DELETE to the same path.
		/// </summary>
		public static bool fnLockUser(string strEmail, string strBaseURL, string strUsername, string strPWD, string strSecret, out string strError)
		{
			bool bSuccess = false;
			strError = "";

			try
			{
				string strJid = fnGenerateJidFromEmail(strEmail);
				if (!strBaseURL.EndsWith("/"))
				{
					strBaseURL += "/";
				}
				bSuccess = fnCallRESTAPI($"https://{ strBaseURL }lockouts/{ System.Web.HttpUtility.UrlEncode(strJid) }", strUsername, strPWD, strSecret, HttpMethod.Post.ToString(), "", ref strError);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
				strError = ex.Message;
			}
			return bSuccess;
		}

		/// <summary>
		/// Removes the lockout with a DELETE to the path fnLockUser posts to.
		/// </summary>
		public static bool fnUnlockUser(string strEmail, string strBaseURL, string strUsername, string strPWD, string strSecret, out string strError)
		{
			bool bSuccess = false;
			strError = "";

			try
			{
				string strJid = fnGenerateJidFromEmail(strEmail);
				if (!strBaseURL.EndsWith("/"))
				{
					strBaseURL += "/";
				}

				bSuccess = fnCallRESTAPI($"https://{strBaseURL}lockouts/{System.Web.HttpUtility.UrlEncode(strJid)}", strUsername, strPWD, strSecret, HttpMethod.Delete.ToString(), "", ref strError);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
				strError = ex.Message;
			}
			return bSuccess;
		}

		/// <summary>
		/// Deletes the chat user with a DELETE. On an exception the result is false and strError
		/// keeps whatever the REST call stored.
		/// </summary>
		public static bool fnDeleteUser(string strEmail, string strBaseURL, string strUsername, string strPWD, string strSecret, out string strError)
		{
			bool bSuccess = false;
			strError = "";

			try
			{
				string strJid = fnGenerateJidFromEmail(strEmail);
				if (!strBaseURL.EndsWith("/"))
				{
					strBaseURL += "/";
				}
				bSuccess = fnCallRESTAPI($"https://{ strBaseURL }users/{ System.Web.HttpUtility.UrlEncode(strJid) }", strUsername, strPWD, strSecret, HttpMethod.Delete.ToString(), "", ref strError);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Creates a room with a POST to chatrooms/, sending the XML from GetXMLForAPI. On failure
		/// strError holds the status name or the exception message from fnCallRESTAPI.
		/// </summary>
		public static bool fnCreateRoom(LockChatGroup lockChatGroup, KChatDetails chatDetails, out string strError)
		{
			bool bSuccess = false;
			strError = "";
			try
			{
				// chat api address
				string strUrl = $"https://{ chatDetails.RestAPIURL }chatrooms/";
				bSuccess = fnCallRESTAPI(strUrl, chatDetails.AdminUsername, chatDetails.AdminChatPassword, "", HttpMethod.Post.Method, lockChatGroup.GetXMLForAPI(), ref strError, "application/xml");
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Updates the room with a PUT to chatrooms/&lt;GroupID&gt;. GroupID is used as given,
		/// while the read methods lower-case the JID.
		/// </summary>
		public static bool fnUpdateRoom(LockChatGroup lockChatGroup, KChatDetails chatDetails, out string strError)
		{
			bool bSuccess = false;
			strError = "";
			try
			{
				// chat api address
				string strUrl = $"https://{ chatDetails.RestAPIURL }chatrooms/{ lockChatGroup.GroupID }";
				bSuccess = fnCallRESTAPI(strUrl, chatDetails.AdminUsername, chatDetails.AdminChatPassword, "", HttpMethod.Put.Method, lockChatGroup.GetXMLForAPI(), ref strError, "application/xml");
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		public static bool fnTestUrl(string strBaseURL, string strUsername, string strPWD, string strSecret, out string strError)
		{
			bool bSuccess = false;
			strError = "";

			try
			{
				// Get System Properties request requires admin access and can be used to test the connection to the service and admin credentials.
				bSuccess = fnCallRESTAPI($"https://{ strBaseURL }system/properties", strUsername, strPWD, strSecret, HttpMethod.Get.ToString(), "", ref strError, "application/xml");
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		public static void fnGetLockChatUsersStatus(string strJids, Dictionary<string, bool> diIdentities, MySqlConnection connection)
		{
			try
			{
				string[] arrJids = strJids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(strJid => strJid.Trim().Trim('\'', '"')).ToArray();
				string strQuery = $"SELECT username, name FROM ofuserflag WHERE username IN ({ string.Join(", ", arrJids.Select((strJid, nIndex) => "@jid" + nIndex)) } );";

				using (MySqlCommand command = new MySqlCommand(strQuery, connection))
				{
					for (int nIndex = 0; nIndex < arrJids.Length; nIndex++)
					{
						command.Parameters.AddWithValue("@jid" + nIndex, arrJids[nIndex]);
					}
					using (MySqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							string strUsername = reader["username"].ToString();
							string strReason = reader["name"].ToString();

							diIdentities[strUsername] = !strReason.Equals("lockout", StringComparison.OrdinalIgnoreCase);
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
		}

		/// <summary>
		/// Deletes every archived message sent from or to the JID. The schema name comes from the
		/// connection string property starting with "database". The delete runs only if
		/// information_schema lists ofmessagearchive; when the table is absent the method still
		/// returns true. It returns false when no schema name is found or on an exception.
		/// </summary>
		public static bool fnDeleteArchivedMessages(string strJID)
		{
			bool bSuccess = false;
			try
			{
				using (MySqlConnection connection = fnGetOpenFireConnection())
				{
					bool bTableExists = false;
			
					string strDBName = "";
					foreach (string strProperty in connection.ConnectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						// Get the DB Name before falling back to the default lookup
						if (strProperty.StartsWith("database", StringComparison.OrdinalIgnoreCase))
						{
							strDBName = strProperty.Substring(strProperty.IndexOf('=') + 1);
							break;
						}
					}
					if (!string.IsNullOrEmpty(strDBName))
					{
						// First check if the ofmessagearchive table exists
						// Wrap this in another condition as sometimes adding an extra condition to the where clause of a query
						// causes the query for a large table to be extremely slow, for example if I were to add the table_name
						// condition to the query below, it becomes extremely slow
						string strQuery1 = "SELECT * FROM information_schema.tables WHERE table_schema = @schema AND table_name = 'ofmessagearchive' LIMIT 1;";
						using (MySqlCommand command = new MySqlCommand(strQuery1, connection))
						{
							command.Parameters.AddWithValue("@schema", strDBName);
							using (MySqlDataReader reader = command.ExecuteReader())
							{
								if (reader.Read())
								{
									bTableExists = true;
								}
							}
						}

						if (bTableExists)
						{
							string strQuery2 = "DELETE FROM ofmessagearchive WHERE fromJID=@jid OR toJID=@jid;";
							using (MySqlCommand command = new MySqlCommand(strQuery2, connection))
							{
								command.Parameters.AddWithValue("@jid", strJID);
								command.ExecuteNonQuery();
								bSuccess = true;
							}
						}
						else
						{
							bSuccess = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Returns true when the chat server lists a session for the JID whose resource,
		/// "Authenticated" status and host address all equal the given values, ignoring case. If
		/// the call fails the result is false. If "sessions" is missing, is not an array, or an
		/// entry lacks one of the fields, the exception is logged and false is returned.
		/// </summary>
		public static bool fnCheckUserSession(string strJID, string strResource, string strPublicIP, string strBaseURL, string strUsername, string strPWD, string strSecret)
		{
			bool bFound = false;
			try
			{
				//get user session url
				if (!strBaseURL.EndsWith("/"))
				{
					strBaseURL += "/";
				}
				string strSessionUrl = $"https://{strBaseURL}sessions/{strJID}";
				string strData = "";
				if (fnCallRESTAPI(strSessionUrl, strUsername, strPWD, strSecret, HttpMethod.Get.Method, "", ref strData))
				{
					//get user session data from result if success
					JObject joSession = JObject.Parse(strData);
					JArray arrSessions = (JArray)joSession.GetValue("sessions");
					for (int index = 0; index < arrSessions.Count; index++)
					{
						JToken joItem = arrSessions[index];
						string strResourceFromSessions = joItem["resource"].ToString();
						string strSessionStatus = joItem["sessionStatus"].ToString();
						string strHostAddress = joItem["hostAddress"].ToString();
						if (strResourceFromSessions.Equals(strResource, StringComparison.OrdinalIgnoreCase)
							&& strSessionStatus.Equals("Authenticated", StringComparison.OrdinalIgnoreCase)
							&& strPublicIP.Equals(strHostAddress, StringComparison.OrdinalIgnoreCase)
							)
						{
							//then compare resource and status is authenticated and IP if equals
							bFound = true;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}

			return bFound;
		}
		
		/// <summary>
		/// Posts the caller's XML body to messages/users, with a trailing slash added to the base
		/// URL when needed.
		/// </summary>
		public static bool fnSendBroadcastMessage(string strMessage, string strBaseURL, string strUsername, string strPWD, string strSecret, out string strError)
		{
			bool bSuccess = false;
			strError = "";

			try
			{
				if (!strBaseURL.EndsWith("/"))
				{
					strBaseURL += "/";
				}

				bSuccess = fnCallRESTAPI($"https://{strBaseURL}messages/users", strUsername, strPWD, strSecret, HttpMethod.Post.ToString(), strMessage, ref strError, "application/xml");
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Sends a message in a fixed order. It builds a packet, queues an unencrypted
		/// RECORD_MESSAGE task and stores the packet in offline_lc, then closes the connection and
		/// posts the payload to messages/send. A failed task insert is only logged, but a failed
		/// offline insert skips the REST call and returns false. Otherwise the result is the REST
		/// outcome.
		/// </summary>
		public static bool fnSendMessage(KChatDetails objChatDetails, LockChatMessage lockChatMessage, string strLogFile, string strGSSFolderPath = "")
		{
			bool bSuccess = false;
			string strError = "";
			try
			{
				fnLog(LockChatLogMessage.InfoWithMessage("Starting to send message via rest api plugin to url: " + objChatDetails.RestAPIURL, ""), strLogFile);

				LockChatPacket lockChatPacket = LockChatObjectBuilder.LockChatPacketFromLockChatMessage(lockChatMessage);

				using (MySqlConnection connection = fnConnectToDatabase(strGSSFolderPath))
				{
					if (!fnAddNewLockChatTask(new LockChatTask(LockChatTaskType.RECORD_MESSAGE, lockChatPacket.Stanza), connection, false))
					{
						fnLog(LockChatLogMessage.WarningWithMessage("Couldn't insert record task for Message ID: " + lockChatPacket.MessageId, ""), strLogFile);
					}
					bSuccess = fnInsertIntoOfflineLC(lockChatPacket, connection, strLogFile);
				}

				if (bSuccess)
				{
					// Send message via rest api plugin
					bSuccess = fnCallRESTAPI("https://" + objChatDetails.RestAPIURL + "messages/send", objChatDetails.AdminUsername, objChatDetails.AdminChatPassword, "", HttpMethod.Post.Method, lockChatMessage.GetSendMessagePayload(), ref strError, "application/xml");
					if (!bSuccess)
					{
						if (!string.IsNullOrEmpty(strError))
						{
							bSuccess = false;
							fnLog(LockChatLogMessage.WarningWithMessage("Failed to send message via rest api plugin to url: " + objChatDetails.RestAPIURL, ""), strLogFile);
						}
					}
				}
				else
				{
					fnLog(LockChatLogMessage.WarningWithMessage("Failed to save message to offline_lc for send message", ""), strLogFile);
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Forwards a stanza. When its "to" equals the chat server without port, the first
		/// "addresses" child is fanned out: each address gets a clone with "to" rewritten, its own
		/// record task and offline row, and the success flags are ANDed together. If that
		/// "addresses" child is absent, nothing is stored and the flag stays true. Any other stanza
		/// is stored once. The original stanza, Base64-wrapped in &lt;fwd&gt;, is then posted once
		/// to messages/forward.
		/// </summary>
		public static bool fnForwardMessage(KChatDetails objChatDetails, XmlNode messageNode, string strLogFile, string strGSSFolderPath = "")
		{
			bool bSuccess = true;
			string strError = "";
			try
			{
				fnLog(LockChatLogMessage.InfoWithMessage("Starting to forward message via rest api plugin to url: " + objChatDetails.RestAPIURL, ""), strLogFile);

				string strStanza = messageNode.OuterXml;

				using (MySqlConnection connection = fnConnectToDatabase(strGSSFolderPath))
				{
					// We may have people added to the addresses node
					if (messageNode.Attributes["to"].Value.Equals(objChatDetails.fnGetChatServerWithoutPort(), StringComparison.OrdinalIgnoreCase))
					{
						foreach (XmlNode addressNode in messageNode.ChildNodes)
						{
							if (addressNode.Name.Equals("addresses", StringComparison.OrdinalIgnoreCase))
							{
								// This is a list of people (jids) the message has been addressed to
								fnLog(LockChatLogMessage.InfoWithMessage($"Got addresses node with { addressNode.ChildNodes.Count } children", ""), strLogFile);
								foreach (XmlNode addressToNode in addressNode.ChildNodes)
								{
									// Clone is a deep copy, so each per-recipient stanza keeps the
									// addresses node and differs only in its "to" attribute.
									XmlNode oNode = messageNode.Clone();
									string strJid = addressToNode.Attributes["jid"].Value;
									oNode.Attributes["to"].Value = strJid;
									LockChatPacket lockChatPacketAddTo = LockChatObjectBuilder.LockChatPacketFromStanza(oNode.OuterXml);
									if (!fnAddNewLockChatTask(new LockChatTask(LockChatTaskType.RECORD_MESSAGE, oNode.OuterXml), connection, false))
									{
										fnLog(LockChatLogMessage.InfoWithMessage("Couldn't insert record task for Message ID: " + lockChatPacketAddTo.MessageId, ""), strLogFile);
									}
									bSuccess &= fnInsertIntoOfflineLC(lockChatPacketAddTo, connection, strLogFile);
								}
								break;
							}
						}
					}
					else
					{
						if (!fnAddNewLockChatTask(new LockChatTask(LockChatTaskType.RECORD_MESSAGE, strStanza), connection, false))
						{
							fnLog(LockChatLogMessage.InfoWithMessage("Couldn't insert record task for Message ID: " + messageNode.Attributes["id"].Value, ""), strLogFile);
						}
						bSuccess = fnInsertIntoOfflineLC(LockChatObjectBuilder.LockChatPacketFromStanza(strStanza), connection, strLogFile);
					}
				}

				if (bSuccess)
				{
					// Forward message via rest api plugin
					string strUrl = "https://" + objChatDetails.RestAPIURL + "messages/forward";
					string strData = "<fwd><message>" + KHelper.fnConvertToBase64ForUTF8(strStanza) + "</message></fwd>";
					bSuccess = fnCallRESTAPI(strUrl, objChatDetails.AdminUsername, objChatDetails.AdminChatPassword, "", HttpMethod.Post.Method, strData, ref strError, "application/xml");
					if (!bSuccess)
					{
						if (!string.IsNullOrEmpty(strError))
						{
							//Failed to forward message via rest api plugin
							fnLog(LockChatLogMessage.InfoWithMessage("Failed to forward message via rest api plugin to url: " + objChatDetails.RestAPIURL, ""), strLogFile);
						}
					}
				}
				else
				{
					//Failed to save message to offline_lc
					fnLog(LockChatLogMessage.InfoWithMessage("Failed to save message to offline_lc", ""), strLogFile);
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Returns a table name with the exact case stored in the chat-server schema. The lookup
		/// ignores case, so if the schema holds "OFMUCROOM", asking for "ofmucroom" returns
		/// "OFMUCROOM". On a cache miss every table of the schema is read into the cache for that
		/// appliance folder. A name still not found is returned as given, and each later request
		/// for it queries again. Callers interpolate the result into SQL.
		/// </summary>
		public static string fnGetTableNameAsFound(string strTableName, string strApplianceFolder)
		{
			string strFinalTableName = new string(strTableName.ToCharArray());
			try
			{
				// Cache check
				bool bRefreshCache = true;
				if (m_diOpenfireTableNames.TryGetValue(strApplianceFolder, out Dictionary<string, string> diOpenfireTableNames))
				{
					if (diOpenfireTableNames.TryGetValue(strFinalTableName, out string strCachedTableName))
					{
						strFinalTableName = strCachedTableName;
						bRefreshCache = false;
					}
				}

				if (bRefreshCache)
				{
					using (MySqlConnection connection = fnGetOpenFireConnection(strApplianceFolder))
					{
						string strSchemaName = fnGetSchemaNameFromConnectionString(connection.ConnectionString);
						string strTablenamesQuery = $"SELECT table_name FROM information_schema.tables WHERE table_schema = @table_schema;";
						using (MySqlCommand command = new MySqlCommand(strTablenamesQuery, connection))
						{
							command.Parameters.AddWithValue("@table_schema", strSchemaName);
							using (MySqlDataReader reader = command.ExecuteReader())
							{
								while (reader.Read())
								{
									string strInnerTableName = reader["table_name"].ToString();
									// The folder's map is created on the first row, so a schema
									// with no tables leaves no entry and every call refreshes
									// again.
									if (!m_diOpenfireTableNames.ContainsKey(strApplianceFolder))
									{
										m_diOpenfireTableNames.Add(strApplianceFolder, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
									}
									m_diOpenfireTableNames[strApplianceFolder][strInnerTableName.ToLower()] = strInnerTableName;
								}
							}
						}
					}

					// Retry getting table name
					if (m_diOpenfireTableNames.TryGetValue(strApplianceFolder, out diOpenfireTableNames))
					{
						if (diOpenfireTableNames.TryGetValue(strFinalTableName, out string strCachedTableName))
						{
							strFinalTableName = strCachedTableName;
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return strFinalTableName;
		}

		/// <summary>
		/// Takes the next id for id type 19 and returns it. Inside a transaction, SELECT ... FOR
		/// UPDATE locks that row, so concurrent callers wait until the commit. The stored id plus
		/// one is written back; a missing row counts as -1, giving 0. On an error the transaction
		/// rolls back; -1 is returned only when the failure happens before the new value is
		/// computed.
		/// </summary>
		public static long fnGetOpenfireOfflineID(MySqlConnection connectionOF, string strApplianceFolder)
		{
			long nId = -1;
			long nIdLast = -1;
			try
			{
				using (MySqlTransaction transaction = connectionOF.BeginTransaction())
				{
					try
					{
						string strTableName = fnGetTableNameAsFound("ofid", strApplianceFolder);
						// key for offlineTable type is fixed to 19
						string strQueryId = $"SELECT * FROM {strTableName} WHERE idType=@idtype FOR UPDATE";
						string strQueryIdUpdate = $"UPDATE {strTableName} SET id=@id WHERE idType=@idtype;";
						using (MySqlCommand command = new MySqlCommand(strQueryId, connectionOF))
						{
							command.Parameters.AddWithValue("@idtype", 19);
							using (MySqlDataReader reader = command.ExecuteReader())
							{
								if (reader.Read() && !DBNull.Value.Equals(reader["id"]))
								{
									nIdLast = fnGetValueFromReader<long>(reader, "id");
								}
							}
						}

						nId = nIdLast + 1;
						using (MySqlCommand command = new MySqlCommand(strQueryIdUpdate, connectionOF))
						{
							command.Parameters.AddWithValue("@id", nId);
							command.Parameters.AddWithValue("@idtype", 19);
							command.ExecuteNonQuery();
						}
						transaction.Commit();
					}
					catch (Exception ex)
					{
						KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Failed to get openfire offline ID", "");
						transaction.Rollback();
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return nId;
		}

		/// <summary>
		/// Inserts the packet into the chat server's offline table under the id from
		/// fnGetOpenfireOfflineID. The full JidTo is the username, creationDate is in epoch
		/// seconds, and messageSize is the stanza length in characters.
		/// </summary>
		public static bool fnInsertIntoOpenfireOffline(LockChatPacket currentPacket, long nIdUpdated, string strApplianceFolder, MySqlConnection connectionOF)
		{
			bool bSuccess = false;
			try
			{
				string strSQL = $"INSERT INTO { fnGetTableNameAsFound("ofoffline", strApplianceFolder) } (username, messageID, creationDate, messageSize, stanza) VALUES (@username, @messageID, @creationDate, @messageSize, @stanza);";
				using (var command = new MySqlCommand(strSQL, connectionOF))
				{
					command.Parameters.AddWithValue("@username", currentPacket.JidTo);
					command.Parameters.AddWithValue("@creationDate", fnGetDateTimeEpoch(currentPacket.CreationDate));
					command.Parameters.AddWithValue("@messageID", nIdUpdated);
					command.Parameters.AddWithValue("@messageSize", currentPacket.Stanza.Length);
					command.Parameters.AddWithValue("@stanza", currentPacket.Stanza);
					command.ExecuteNonQuery();
					bSuccess = true;
				}

			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Looks for a copy of the packet in the offline table. Candidate rows have the local part
		/// of JidTo as username, a creationDate at or after the packet's epoch seconds and the same
		/// size. Each candidate's stanza is parsed and its "id" attribute compared with MessageId,
		/// ignoring case. The first match returns its creationDate as UTC; no match returns
		/// DateTime.MinValue.
		/// </summary>
		public static DateTime fnExistsInOpenfireOffline(LockChatPacket lockChatPacket, string strApplianceFolder, MySqlConnection connectionOF)
		{
			DateTime dtTimestampFound = DateTime.MinValue;
			try
			{
				string strMessageCreationDate = fnGetDateTimeEpoch(lockChatPacket.CreationDate);
				string strMessageID = lockChatPacket.MessageId;
				string strQuery = $"SELECT * FROM { fnGetTableNameAsFound("ofoffline", strApplianceFolder) } WHERE username = @username AND creationDate >= @creationDate AND messageSize = @messageSize";
				using (MySqlCommand command = new MySqlCommand(strQuery, connectionOF))
				{
					command.Parameters.AddWithValue("@username", lockChatPacket.JidTo.Split('@')[0]);
					command.Parameters.AddWithValue("@creationDate", strMessageCreationDate);
					command.Parameters.AddWithValue("@messageSize", lockChatPacket.MessageSize);
					using (MySqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							string strStanza = fnGetValueFromReader<string>(reader, "stanza");
							XmlDocument xmlDoc = new XmlDocument();
							xmlDoc.LoadXml(strStanza);

							string strXmlMessageId = xmlDoc.DocumentElement.GetAttribute("id").Trim();
							if (strMessageID.Equals(strXmlMessageId, StringComparison.OrdinalIgnoreCase))
							{
								dtTimestampFound = fnGetDateTimeFromUnixEpoch(fnGetValueFromReader<long>(reader, "creationDate"));
								break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return dtTimestampFound;
		}

		/// <summary>
		/// Queues a task row with status NEW_TASK. The task type and status are stored by enum
		/// name, and the task data is encrypted with IOSEXCHANGE only when requested. It returns
		/// true when exactly one row is inserted.
		/// </summary>
		public static bool fnAddNewLockChatTask(LockChatTask lockChatTask, MySqlConnection connection, bool bEncryptTaskData)
		{
			bool bSuccess = false;
			try
			{
				string strOwner = lockChatTask.TaskOwner;
				string strDevice = lockChatTask.Device;
				string strPublicIP = lockChatTask.PublicIP;
				string strTaskType = lockChatTask.TaskType.ToString();
				string strTaskData = lockChatTask.TaskData;
				if (bEncryptTaskData)
				{
					strTaskData = SymmIOS.Encrypt(lockChatTask.TaskData, Constants.IOSEXCHANGE);
				}
				string strStatus = LockChatTaskStatus.NEW_TASK.ToString();
				string strAdditionalData = lockChatTask.AdditionalData;

				string strQueryInsert = "INSERT INTO lockchat_tasks (owner, device, task_type, task_data, status, public_ip, additional_data) " +
					"VALUES (@owner, @device, @task_type, @task_data, @status, @public_ip, @additional_data);";

				Dictionary<string, object> diParameters = new Dictionary<string, object>()
				{
					{ "@owner", strOwner },
					{ "@device", strDevice },
					{ "@public_ip", strPublicIP },
					{ "@task_type", strTaskType },
					{ "@task_data", strTaskData },
					{ "@status", strStatus },
					{ "@additional_data", strAdditionalData }
				};

				using (MySqlCommand command = fnGetCommand(strQueryInsert, connection, diParameters))
				{
					bSuccess = command.ExecuteNonQuery() == 1;
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
			}
			return bSuccess;
		}

		/// <summary>
		/// Settles a processed task. On success the task row is deleted; if the delete does not
		/// affect exactly one row, the COMPLETED status is written by an update instead. On failure
		/// FailedCount is incremented and the status becomes FAILED, or FAILED_AFTER_RETRIES once
		/// the count reaches TASK_MAX_RETRY_COUNT, so 4 becomes 5 and the task is marked final.
		/// Exceptions are written only through fnLog, so they appear only when logging is enabled.
		/// </summary>
		public static void fnUpdateTaskStatus(LockChatTask objLockChatTask, bool bSuccess, string strError, MySqlConnection connection, string strLogFile, string strSiteName)
		{
			try
			{
				bool bUpdateTaskSuccess = false;
				if (bSuccess)
				{
					objLockChatTask.TaskStatus = LockChatTaskStatus.COMPLETED;
					string strDeleteQuery = "DELETE FROM lockchat_tasks WHERE lc_task_id=@lc_task_id;";
					using (MySqlCommand command = new MySqlCommand(strDeleteQuery, connection))
					{
						command.Parameters.AddWithValue("@lc_task_id", objLockChatTask.TaskID);
						if (command.ExecuteNonQuery() != 1)
						{
							// The flag name reads as success but only sends control to the update
							// below, which records COMPLETED for a task row the delete did not
							// remove.
							bUpdateTaskSuccess = true;
							fnLog(LockChatLogMessage.InfoWithMessage($"Failed to delete task with Task Number {objLockChatTask.TaskID}. Result: {bSuccess}, Error: {strError}", strSiteName), strLogFile);
						}
					}
				}
				else
				{
					bUpdateTaskSuccess = true;
					objLockChatTask.FailedCount++;
					objLockChatTask.StatusData = strError;
					if (objLockChatTask.FailedCount >= TASK_MAX_RETRY_COUNT)
					{
						objLockChatTask.TaskStatus = LockChatTaskStatus.FAILED_AFTER_RETRIES;
					}
					else
					{
						objLockChatTask.TaskStatus = LockChatTaskStatus.FAILED;
					}
				}

				if (bUpdateTaskSuccess)
				{
					//update the table
					string strQueryUpdate = "UPDATE lockchat_tasks SET status=@status, status_data=@status_data, status_modified_on=CURRENT_TIMESTAMP, failed_count=@failed_count WHERE lc_task_id=@lc_task_id;";
					using (MySqlCommand command = new MySqlCommand(strQueryUpdate, connection))
					{
						command.Parameters.AddWithValue("@status", objLockChatTask.TaskStatus.ToString());
						command.Parameters.AddWithValue("@status_data", objLockChatTask.StatusData);
						command.Parameters.AddWithValue("@failed_count", objLockChatTask.FailedCount.ToString());
						command.Parameters.AddWithValue("@lc_task_id", objLockChatTask.TaskID);

						if (command.ExecuteNonQuery() == 1)
						{
							fnLog(LockChatLogMessage.InfoWithMessage("Successfully processed and updated status for Task Number: " + objLockChatTask.TaskID.ToString(), strSiteName), strLogFile);
						}
						else
						{
							fnLog(LockChatLogMessage.InfoWithMessage($"Failed to update staus for Task Number {objLockChatTask.TaskID}. Result: {bSuccess}, Error: {strError}", strSiteName), strLogFile);
						}
					}
				}
			}
			catch (Exception ex)
			{
				fnLog(LockChatLogMessage.ExceptionWithClassAndFunction(ex, "LockChatFunctions", "fnUpdateTaskStatus", strSiteName), strLogFile);
			}
		}

		/// <summary>
		/// Sets email_sent=1 on the task row and logs it whether or not a row matched. Errors are
		/// logged with the site name.
		/// </summary>
		public static void fnSetEmailSentForTaskID(long nLockChatTaskID, MySqlConnection connection, string strLogFile, string strSiteName)
		{
			try
			{
				string strUpdateQuery = "UPDATE lockchat_tasks SET email_sent=1 WHERE lc_task_id=@lc_task_id;";
				using (MySqlCommand command = new MySqlCommand(strUpdateQuery, connection))
				{
					command.Parameters.AddWithValue("@lc_task_id", nLockChatTaskID);
					command.ExecuteNonQuery();
				}
				fnLog(LockChatLogMessage.InfoWithMessage($"Set email_sent to true for task ID: {nLockChatTaskID}", strSiteName), strLogFile);
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", strSiteName);
			}
		}
	}
}
