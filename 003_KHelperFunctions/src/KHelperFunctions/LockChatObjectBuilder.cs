/*
 * Turns MySQL rows, raw XMPP stanzas, LockChatMessage objects and an encrypted JSON file into
 * LockChat model objects (packets, tasks, OTP and token transactions, invitations, reviewers and
 * playback data). The public static methods share one pattern: read the input inside a try, build
 * the object in one initializer, and on any exception log it through
 * KHelper.fnCaptureExceptionToLogs and return null, so callers must null-check. Column reads go
 * through LockChatFunctions.fnGetValueFromReader, and date columns are read as text and parsed
 * with DateTime.TryParse. The only shared state is a static read-only list of task types that
 * decides whether LockChatTaskFromDbReader decrypts task_data. Packets built from database rows
 * pass their stanza through the private fnAddNamespace first.
 */
using KSecure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KHelperFunctions
{
    /// <summary>
    /// Contains the methods which are used to create a LockChat object 
    /// </summary>
    public sealed class LockChatObjectBuilder
    {
        /// <summary>
        /// Task types whose task_data column is copied into the task as stored. Any other type's
        /// task_data goes through SymmIOS.Decrypt in LockChatTaskFromDbReader. A type added here
        /// changes how its stored data must be written.
        /// </summary>
        private static readonly List<LockChatTaskType> m_lstTasksWithDecryptedTaskData = new List<LockChatTaskType>()
        {
            LockChatTaskType.USER_OFFLINE,
            LockChatTaskType.RECORD_MESSAGE,
            LockChatTaskType.PACKET_ACKNOWLEDGED
        };

        /// <summary>
        /// Populates the packet from the database reader
        /// </summary>
        /// <param name="reader">MySQLReader, data from which will be put in the packet</param>
        /// <returns>Packet, null if errors occur</returns>
        public static LockChatPacket LockChatPacketFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Stays null unless every column read and the initializer succeed, so a failure
            // anywhere returns null rather than a partly filled packet.
            LockChatPacket packet = null;
            try
            {
                // The column names must match the offline packet query's result set. A missing
                // column throws and sends control to the catch.
                long lPacketID = LockChatFunctions.fnGetValueFromReader<long>(reader, "offline_lc_id");
                string strTo = LockChatFunctions.fnGetValueFromReader<string>(reader, "jid_to");
                string strFrom = LockChatFunctions.fnGetValueFromReader<string>(reader, "jid_from");
                DateTime dtCreationDate = DateTime.MinValue;
                // When creation_date is empty or unparseable, TryParse sets dtCreationDate to
                // DateTime.MinValue. The parse uses the current culture's date format.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "creation_date"), out dtCreationDate);
                int iMsgSize = LockChatFunctions.fnGetValueFromReader<int>(reader, "message_size");
                string strStanza = LockChatFunctions.fnGetValueFromReader<string>(reader, "stanza");
                string strSessionID = LockChatFunctions.fnGetValueFromReader<string>(reader, "session_id");
                string strMsgID = LockChatFunctions.fnGetValueFromReader<string>(reader, "message_id");
                DateTime dtModifieDate = DateTime.MinValue;
                // Same fallback as creation date: modified_on that fails to parse becomes
                // DateTime.MinValue.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "modified_on"), out dtModifieDate);
                long ghostID = LockChatFunctions.fnGetValueFromReader<long>(reader, "ghost_id");
                // Only the integer 1 counts as sent. 0, 2 or any other value gives false.
                bool alert = LockChatFunctions.fnGetValueFromReader<int>(reader, "alert_sent") == 1;
                DateTime movementDate = DateTime.MinValue;
                // movement_date is parsed like the other dates and falls back to
                // DateTime.MinValue.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "movement_date"), out movementDate);
                // Gives the stored stanza's <message> root the jabber:client namespace before the
                // packet is built. If the stanza does not parse, fnAddNamespace returns it
                // unchanged.
                strStanza = fnAddNamespace(strStanza, "message", "jabber:client");
                packet = new LockChatPacket()
                {
                    PacketId = lPacketID,
                    JidTo = strTo,
                    JidFrom = strFrom,
                    CreationDate = dtCreationDate,
                    MessageSize = iMsgSize,
                    Stanza = strStanza,
                    SessionId = strSessionID,
                    MessageId = strMsgID,
                    ModificationDate = dtModifieDate,
                    GhostID = ghostID,
                    AlertSent = alert,
                    MovementDate = movementDate
                };
            }
            catch (Exception ex)
            {
                // Logs and falls through to return the still-null packet.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            return packet;
        }

        /// <summary>
        /// Populates the packet from a stanza.
        /// </summary>
        /// <param name="strStanza">Stanza which is to be attached to the packet</param>
        /// <returns>Packet, null in case of errors</returns>
        public static LockChatPacket LockChatPacketFromStanza(string strStanza)
        {
            // Null until the stanza parses and the packet is built.
            LockChatPacket packet = null;
            try
            {
                // Load the incoming stanza from the client into an xml document
                XmlDocument doc = new XmlDocument();
                // Throws on malformed XML, and the catch then makes the method return null.
                doc.LoadXml(strStanza);

                // Only the root element is read. Its child elements are kept only as part of the
                // raw stanza text.
                XmlElement root = doc.DocumentElement;

                // We only need the sender, recipient, and the id of the stanza.
                string strID = root.GetAttribute("id");
                // GetAttribute returns an empty string for a missing attribute. Splitting on '@'
                // keeps the local part, for example "user1@host/phone" becomes "user1", and a
                // missing from gives "".
                string strFrom = root.GetAttribute("from")?.Split('@')[0] ?? "";
                // Same local-part extraction for the recipient: "user2@host" gives "user2".
                string strTo = root.GetAttribute("to")?.Split('@')[0] ?? "";

                // MessageSize is the stanza's length in UTF-16 characters, not its encoded byte
                // count. PacketId and the dates are left at their defaults.
                packet = new LockChatPacket()
                {
                    JidFrom = strFrom,
                    JidTo = strTo,
                    MessageId = strID,
                    MessageSize = strStanza.Length,
                    Stanza = strStanza
                };
            }
            catch (Exception ex)
            {
                // Parse or attribute errors are logged, and null is returned.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Either a packet holding the original stanza text or null.
            return packet;
        }

        /// <summary>
        /// Creates a packet out of LockChat Message
        /// </summary>
        /// <param name="lockChatMessage">LockChat message to be put into the packet</param>
        /// <returns>Packet; null if errors occur</returns>
        public static LockChatPacket LockChatPacketFromLockChatMessage(LockChatMessage lockChatMessage)
        {
            // Null until the stanza is built and wrapped.
            LockChatPacket packet = null;
            try
            {
                // Builds the stanza with the DOM so that id, addresses and body text are escaped
                // by the XML writer.
                XmlDocument doc = new XmlDocument();
                // The root <message> element is created in the jabber:client namespace, so the
                // serialized stanza carries xmlns="jabber:client".
                XmlElement root = doc.CreateElement("message", "jabber:client");
                // Every packet from this method is typed as a one-to-one chat message.
                root.SetAttribute("type", "chat");
                root.SetAttribute("id", lockChatMessage.Id);
                root.SetAttribute("to", lockChatMessage.To);
                root.SetAttribute("from", lockChatMessage.From);
                // The body uses the root's namespace URI, so it serializes as a plain <body> with
                // no extra xmlns.
                XmlElement body = doc.CreateElement("body", root.NamespaceURI);
                // InnerText escapes characters such as '<' and '&' in the message body.
                body.InnerText = lockChatMessage.Body;
                root.AppendChild(body);
                // The root is attached last. The stanza is only complete after this call.
                doc.AppendChild(root);

                // The output has the form <message xmlns="jabber:client" type="chat" id=".."
                // to=".." from=".."><body>..</body></message>.
                string stanza = doc.OuterXml;
                // Keeps only the local part of the sender, e.g. "user1@host" gives "user1". A null
                // From throws here, and the method then logs and returns null.
                string from = lockChatMessage.From.Split('@')[0] ?? "";
                // Recipient local part, taken the same way as the sender's.
                string to = lockChatMessage.To.Split('@')[0] ?? "";
                // The packet stores the full addresses inside the stanza but only the local parts
                // in JidFrom and JidTo.
                packet = new LockChatPacket()
                {
                    JidFrom = from,
                    JidTo = to,
                    MessageId = lockChatMessage.Id,
                    MessageSize = stanza.Length,
                    Stanza = stanza
                };
            }
            catch (Exception ex)
            {
                // Any failure, including a null message or address, is logged and null is
                // returned.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Returns the built packet, or null if any step failed.
            return packet;
        }

        /// <summary>
        /// Populates the Lock Chat OTP Transaction from the database reader.
        /// </summary>
        /// <param name="reader">Database reader.</param>
        /// <returns>The Lock Chat OTP Transaction. Null if errors occur.</returns>
        public static LockChatOtpTransaction LockChatOtpTransactionFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Null unless all twelve columns read without throwing.
            LockChatOtpTransaction otpTransaction = null;
            try
            {
                // Reads every column of the OTP transaction row. Callers must select all of them.
                long lTransactionID = LockChatFunctions.fnGetValueFromReader<long>(reader, "otp_txn_id");
                string strIdentity = LockChatFunctions.fnGetValueFromReader<string>(reader, "identity");
                string strIdentityOtp = LockChatFunctions.fnGetValueFromReader<string>(reader, "identity_otp");
                DateTime dtTimestamp = DateTime.MinValue;
                // txn_date that fails to parse becomes DateTime.MinValue. last_retry and
                // last_verification_attempt below follow the same rule.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "txn_date"), out dtTimestamp);
                DateTime lastRetryAt = DateTime.MinValue;
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "last_retry"), out lastRetryAt);
                // retry_count and verification_count are read as plain ints.
                int iRetryCount = LockChatFunctions.fnGetValueFromReader<int>(reader, "retry_count");
                DateTime lastVerificationAttemptAt = DateTime.MinValue;
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "last_verification_attempt"), out lastVerificationAttemptAt);
                int iVerificationCount = LockChatFunctions.fnGetValueFromReader<int>(reader, "verification_count");
                string strTempToken = LockChatFunctions.fnGetValueFromReader<string>(reader, "temporary_token");
                string strDeviceID = LockChatFunctions.fnGetValueFromReader<string>(reader, "device_id");
                string strPublicIP = LockChatFunctions.fnGetValueFromReader<string>(reader, "public_ip");
                // is_deleted is read through the helper as a bool, unlike other flags in this
                // class that are compared with 1.
                bool isDeleted = LockChatFunctions.fnGetValueFromReader<bool>(reader, "is_deleted");

                // The identity_otp column maps to Otp, and txn_date maps to Timestamp.
                otpTransaction = new LockChatOtpTransaction()
                {
                    TransactionID = lTransactionID,
                    Identity = strIdentity,
                    Otp = strIdentityOtp,
                    Timestamp = dtTimestamp,
                    LastRetryAt = lastRetryAt,
                    RetryCount = iRetryCount,
                    LastVerificationAttemptAt = lastVerificationAttemptAt,
                    VerificationCount = iVerificationCount,
                    TemporaryToken = strTempToken,
                    DeviceID = strDeviceID,
                    PublicIP = strPublicIP,
                    IsDeleted = isDeleted
                };
            }
            catch (Exception ex)
            {
                // Logs the failure and falls through to return null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Returns the OTP transaction, or null after a logged failure.
            return otpTransaction;
        }

        /// <summary>
        /// Populates the task from the database reader
        /// </summary>
        /// <param name="reader">MySQLReader, data from which will be put in the task</param>
        /// <returns>Task, null if errors occur</returns>
        public static LockChatTask LockChatTaskFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Created up front and filled step by step. The catch resets it to null so a
            // half-filled task is never returned.
            LockChatTask task = new LockChatTask();
            try
            {
                // lc_task_id is required. If reading it throws, the whole task is discarded.
                task.TaskID = LockChatFunctions.fnGetValueFromReader<long>(reader, "lc_task_id");
                LockChatTaskType taskType = LockChatTaskType.INVALID;
                // Enum.TryParse accepts a member name or a numeric string ("3" parses even when no
                // member has that value). On failure it sets taskType to the enum's default value,
                // not to INVALID. A NULL column gives "" and fails to parse.
                Enum.TryParse<LockChatTaskType>(reader["task_type"].ToString(), out taskType);
                task.TaskType = taskType;
                // DBNull.ToString() returns an empty string, so NULL owner, device or public_ip
                // columns become "" rather than null.
                task.TaskOwner = reader["owner"].ToString();
                task.Device = reader["device"].ToString();
                task.PublicIP = reader["public_ip"].ToString();
                // A NULL task_data leaves TaskData at its default. Any other value is either
                // decrypted or copied, depending on the task type.
                if (reader["task_data"] != DBNull.Value)
                {
                    string strTaskData = reader["task_data"].ToString();
                    // Uses the type parsed above. If that parse failed, the default type goes down
                    // the decrypt branch unless it is one of the listed types.
                    if (m_lstTasksWithDecryptedTaskData.Contains(taskType) == false)
                    {
                        string strDecryptedTaskData = "";
                        // TaskData receives whatever SymmIOS.Decrypt writes to its out value,
                        // keyed by Constants.IOSEXCHANGE.
                        SymmIOS.Decrypt(strTaskData, Constants.IOSEXCHANGE, out strDecryptedTaskData);
                        task.TaskData = strDecryptedTaskData;
                    }
                    else
                    {
                        // Listed task types keep task_data exactly as stored.
                        task.TaskData = strTaskData;
                    }
                }
                DateTime createdOn = DateTime.MinValue;
                // A created_on value that fails to parse gives DateTime.MinValue.
                DateTime.TryParse(reader["created_on"].ToString(), out createdOn);
                task.TaskCreatedOn = createdOn;

                // The optional columns below are only read when not NULL, so their properties
                // otherwise keep LockChatTask's defaults.
                if (reader["status"] != DBNull.Value)
                {
                    LockChatTaskStatus taskStatus = LockChatTaskStatus.INVALID;
                    // The status is parsed like the task type, by name or number. A failed parse
                    // sets the enum's default value.
                    Enum.TryParse<LockChatTaskStatus>(reader["status"].ToString(), out taskStatus);
                    task.TaskStatus = taskStatus;
                }
                if (reader["status_modified_on"] != DBNull.Value)
                {
                    DateTime statusModifiedOn = DateTime.MinValue;
                    // status_modified_on that fails to parse gives DateTime.MinValue.
                    DateTime.TryParse(reader["status_modified_on"].ToString(), out statusModifiedOn);
                    task.StatusModifiedOn = statusModifiedOn;
                }
                if (reader["failed_count"] != DBNull.Value)
                {
                    // failed_count is read as a short, matching a small integer column.
                    task.FailedCount = LockChatFunctions.fnGetValueFromReader<short>(reader, "failed_count");
                }
                if (reader["additional_data"] != DBNull.Value)
                {
                    // additional_data is copied as text with no decryption.
                    task.AdditionalData = LockChatFunctions.fnGetValueFromReader<string>(reader, "additional_data");
                }
                if (reader["email_sent"] != DBNull.Value)
                {
                    // Only the exact text "1" marks the email as sent. "0", "true" or anything
                    // else gives false.
                    task.EmailSent = LockChatFunctions.fnGetValueFromReader<string>(reader, "email_sent").Equals("1");
                }
            }
            catch (Exception ex)
            {
                // Discards the partly filled task so callers see the same null-on-error result as
                // the other builders.
                task = null;
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Returns the task, or null after a logged failure.
            return task;
        }

        /// <summary>
        /// Populates the authorisation from the database reader
        /// </summary>
        /// <param name="reader">MySQLReader, data from which will be put in the authorisation</param>
        /// <returns>Task, null if errors occur</returns>
        public static LockChatAuthoriserInvitation LockChatAuthoriserInvitationFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Null unless every invitation column is read.
            LockChatAuthoriserInvitation authorisation = null;
            try
            {
                // The invitation row's ID and key ID are read as longs.
                long invitationID = LockChatFunctions.fnGetValueFromReader<long>(reader, "lockchat_authoriser_invitation_id");
                long keyID = LockChatFunctions.fnGetValueFromReader<long>(reader, "keys_id");
                string requestID = LockChatFunctions.fnGetValueFromReader<string>(reader, "request_id");
                string email = LockChatFunctions.fnGetValueFromReader<string>(reader, "email");
                DateTime created = DateTime.MinValue;
                // The created, modified and expiration texts each fall back to DateTime.MinValue
                // when they fail to parse.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "created"), out created);
                DateTime modified = DateTime.MinValue;
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "modified"), out modified);
                DateTime expiration = DateTime.MinValue;
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "expiration"), out expiration);
                

                // Maps the columns one-to-one onto the invitation object.
                authorisation = new LockChatAuthoriserInvitation()
                {
                    LockChatAuthoriserInvitationID = invitationID,
                    KeysID = keyID,
                    RequestID = requestID,
                    Email = email,
                    Created = created,
                    Modified = modified,
                    Expiration = expiration
                };
            }
            catch (Exception ex)
            {
                // Logs and returns null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Returns the invitation, or null after a logged failure.
            return authorisation;
        }

        #region Playback Specific

        /// <summary>
        /// Populates the Token Transaction reader.
        /// </summary>
        /// <param name="reader">The SQL reader.</param>
        /// <returns>Populated Token Transaction. Null if errors occur.</returns>
        public static LockChatTokenTransaction LockChatTokenTransactionFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Null unless the five columns read successfully.
            LockChatTokenTransaction tokenTransaction = null;
            try
            {
                // Reads the user and role-access IDs with their types. Types are kept as raw
                // integers here.
                long userMasterID = LockChatFunctions.fnGetValueFromReader<long>(reader, "user_master_id");
                int userType = LockChatFunctions.fnGetValueFromReader<int>(reader, "user_type");
                long roleAccessUserMasterID = LockChatFunctions.fnGetValueFromReader<long>(reader, "role_access_user_master_id");
                int roleAccessUserType = LockChatFunctions.fnGetValueFromReader<int>(reader, "role_access_user_type");
                // additional_data is passed through as text.
                string strAdditionalData = LockChatFunctions.fnGetValueFromReader<string>(reader, "additional_data");
                
                // Builds the token transaction in one initializer.
                tokenTransaction = new LockChatTokenTransaction()
                {
                    UserMasterID = userMasterID,
                    UserType = userType,
                    RoleAccessUserMasterID = roleAccessUserMasterID,
                    RoleAccessUserType = roleAccessUserType,
                    AdditionalData = strAdditionalData,
                };
            }
            catch (Exception ex)
            {
                // Logs and returns null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Returns the token transaction, or null after a logged failure.
            return tokenTransaction;
        }

        /// <summary>
        /// Populates the reviewer object.
        /// </summary>
        /// <param name="reader">The connection string reader.</param>
        /// <returns>The populated reviewer object. Null if errors occur.</returns>
        public static LockChatReviewer LockChatReviewerFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Null unless all reviewer columns are read and cast.
            LockChatReviewer lockChatReviewer = null;
            try
            {
                string email = LockChatFunctions.fnGetValueFromReader<string>(reader, "email");
                string jid = LockChatFunctions.fnGetValueFromReader<string>(reader, "jid");
                // The encryptionkey column is stored as the reviewer's PublicKey.
                string publicKey = LockChatFunctions.fnGetValueFromReader<string>(reader, "encryptionkey");
                // The integer is cast straight to the enum with no range check, so a number with
                // no matching member is kept as that number.
                LockChatReviewerStatus lockChatReviewerStatus = (LockChatReviewerStatus)LockChatFunctions.fnGetValueFromReader<int>(reader, "lc_crg_status");
                // The reviewer type is cast from lc_crg_type the same way as the status.
                LockChatReviewerType lockChatReviewerType = (LockChatReviewerType)LockChatFunctions.fnGetValueFromReader<int>(reader, "lc_crg_type");

                // Builds the reviewer from the values read above.
                lockChatReviewer = new LockChatReviewer()
                {
                    Email = email,
                    Jid = jid,
                    LockChatReviewerStatus = lockChatReviewerStatus,
                    LockChatReviewerType = lockChatReviewerType,
                    PublicKey = publicKey
                };
            }
            catch (Exception ex)
            {
                // Logs and returns null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            // Returns the reviewer, or null after a logged failure.
            return lockChatReviewer;
        }

        /// <summary>
        /// Populates the object from a file path.
        /// </summary>
        /// <param name="strFilePath">File path.</param>
        /// <returns>The populated object. Null if errors occur.</returns>
        public static LockChatPlaybackReviewRequestBackend LockChatPlaybackReviewRequestBackendFromFilePath(string strFilePath)
        {
            // Null if the file cannot be read, decrypted or deserialized.
            LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequestBackend = null;
            try
            {
                // Reads the whole file as text. A missing or locked file throws and ends in the
                // catch.
                string strEncryptedJSONContents = File.ReadAllText(strFilePath);
                string strDecryptedJSONContents = "";
                // The file holds encrypted text. SymmIOS.Decrypt with Constants.IOSEXCHANGE
                // produces the JSON passed to the deserializer.
                SymmIOS.Decrypt(strEncryptedJSONContents, Constants.IOSEXCHANGE, out strDecryptedJSONContents);

                // Json.NET maps the decrypted JSON onto the request object. For input such as the
                // literal null it returns null without throwing.
                lockChatPlaybackReviewRequestBackend = JsonConvert.DeserializeObject<LockChatPlaybackReviewRequestBackend>(strDecryptedJSONContents);
            }
            catch (Exception ex)
            {
                // Logs and returns null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            // Returns the request object, or null after a logged failure.
            return lockChatPlaybackReviewRequestBackend;
        }

        /// <summary>
        /// Populates the Locl Chat Playback Message.
        /// </summary>
        /// <param name="reader">The SQL reader.</param>
        /// <returns>Populated Playback Message. Null if errors occur.</returns>
        public static LockChatPlaybackMessageForChatList LockChatPlaybackMessageForChatListFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Null unless every column, including the binary message, is read.
            LockChatPlaybackMessageForChatList lockChatPlaybackMessageForChatList = null;
            try
            {
                long recordedMessageID = LockChatFunctions.fnGetValueFromReader<long>(reader, "recorded_message_id");
                string messageTo = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_to");
                string messageFrom = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_from");
                // The message column is read as raw bytes and decoded as UTF-8. A NULL column is
                // DBNull, and the byte[] cast throws, so the row yields null.
                string message = System.Text.Encoding.UTF8.GetString((byte[])reader["message"]);

                DateTime created = DateTime.MinValue;
                // created that fails to parse gives DateTime.MinValue.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "created"), out created);

                // is_group_message equal to 1 marks a group message. Any other number is
                // one-to-one.
                bool isGroup = LockChatFunctions.fnGetValueFromReader<int>(reader, "is_group_message") == 1 ? true : false;

                // Builds the chat-list entry from the values read above.
                lockChatPlaybackMessageForChatList = new LockChatPlaybackMessageForChatList()
                {
                    RecordedMessageID = recordedMessageID,
                    MessageTo = messageTo,
                    MessageFrom = messageFrom,
                    Created = created,
                    Message = message,
                    IsGroup = isGroup
                };
            }
            catch (Exception ex)
            {
                // Logs and returns null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            // Returns the chat-list entry, or null after a logged failure.
            return lockChatPlaybackMessageForChatList;
        }

        /// <summary>
        /// Populates the review contact.
        /// </summary>
        /// <param name="reader">The SQL reader.</param>
        /// <returns>The populated review contact. Null if errors occur</returns>
        public static LockChatReviewContact LockChatReviewContactFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Null unless the row reads and decodes fully.
            LockChatReviewContact lockChatReviewContact = null;
            try
            {
                string reviewID = LockChatFunctions.fnGetValueFromReader<string>(reader, "review_id");
                string contactName = LockChatFunctions.fnGetValueFromReader<string>(reader, "contact_name");
                string contactID = LockChatFunctions.fnGetValueFromReader<string>(reader, "contact_id");
                DateTime lastMessageDate = DateTime.MinValue;
                // last_message_date that fails to parse gives DateTime.MinValue.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "last_message_date"), out lastMessageDate);
                // As with playback messages, last_message is UTF-8 bytes, and a NULL value throws
                // the row into the catch.
                string lastMessage = System.Text.Encoding.UTF8.GetString((byte[])reader["last_message"]);
                string lastMessageSender = LockChatFunctions.fnGetValueFromReader<string>(reader, "last_message_sender");
                // is_group is read through the helper as a bool.
                bool isGroup = LockChatFunctions.fnGetValueFromReader<bool>(reader, "is_group");

                // One-to-one contacts are shown by their ID. The contact_name column is only kept
                // for groups.
                if (!isGroup)
                {
                    contactName = contactID;
                }

                // Builds the contact with the name chosen above.
                lockChatReviewContact = new LockChatReviewContact()
                {
                    ReviewID = reviewID,
                    ContactName = contactName,
                    ContactID = contactID,
                    LastMessage = lastMessage,
                    LastMessageDate = lastMessageDate,
                    LastMessageSender = lastMessageSender,
                    IsGroup = isGroup
                };
            }
            catch (Exception ex)
            {
                // Logs and returns null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Returns the contact, or null after a logged failure.
            return lockChatReviewContact;
        }

        /// <summary>
        /// Populates the message.
        /// </summary>
        /// <param name="reader">The SQL reader.</param>
        /// <returns>The populated Playback Message.</returns>
        public static LockChatPlaybackMessage LockChatPlaybackMessageFromDbReader(MySql.Data.MySqlClient.MySqlDataReader reader)
        {
            // Null unless the status logic and every column read complete.
            LockChatPlaybackMessage lockChatPlaybackMessage = null;
            try
            {
                string messageFrom = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_from");
                string messageTo = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_to");
                // The message body is stored as UTF-8 bytes. A NULL column makes the cast throw.
                string message = System.Text.Encoding.UTF8.GetString((byte[])reader["message"]);

                // INVALID marks "no status found yet". After the branches below, an INVALID status
                // is turned into SENT_STATUS.
                LockChatTaskType actionUIStatus = LockChatTaskType.INVALID;
                // is_group equal to 1 selects the group counting rules. Any other value is treated
                // as one-to-one.
                bool isGroup = LockChatFunctions.fnGetValueFromReader<int>(reader, "is_group") == 1 ? true : false;
                // Assigned by the TryParse of the created column below. It is MinValue if that
                // text does not parse.
                DateTime timestamp;
                if (!isGroup)
                {
                    // One-to-one messages take their status straight from action_type cast to the
                    // task type enum.
                    actionUIStatus = (LockChatTaskType)LockChatFunctions.fnGetValueFromReader<int>(reader, "action_type");
                }
                else
                {
                    // Group status comes from how many recipients have received and read the
                    // message.
                    int deliveredTo = LockChatFunctions.fnGetValueFromReader<int>(reader, "delivered_to");
                    int readBy = LockChatFunctions.fnGetValueFromReader<int>(reader, "read_by");
                    int recipients = LockChatFunctions.fnGetValueFromReader<int>(reader, "recipients");
                    // If nobody has received or read it yet, the status stays INVALID and becomes
                    // SENT_STATUS.
                    if ((deliveredTo != 0 || readBy != 0))
                    {
                        // A zero recipient count cannot match the counters, so it leaves the
                        // status INVALID.
                        if (recipients != 0)
                        {
                            // Read is checked before delivered. With recipients=3, readBy=3 and
                            // deliveredTo=3 the result is READ_STATUS.
                            if (recipients == readBy)
                            {
                                actionUIStatus = LockChatTaskType.READ_STATUS;
                            }
                            else if (recipients == deliveredTo)
                            {
                                // With recipients=3, readBy=2 and deliveredTo=3 the result is
                                // DELIVERY_STATUS. With deliveredTo=2 and readBy=1 neither
                                // matches, so the message counts as sent.
                                actionUIStatus = LockChatTaskType.DELIVERY_STATUS;
                            }
                        }
                    }
                }
                // Stays MinValue when action_data fails to parse in the else branch.
                DateTime statusTimestamp = DateTime.MinValue;
                // The message's own timestamp comes from created, parsed before the status
                // timestamp because the sent case reuses it.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "created"), out timestamp);
                // INVALID here means no delivered or read status applied, or a one-to-one
                // action_type that equals INVALID.
                if (actionUIStatus == LockChatTaskType.INVALID)
                {
                    actionUIStatus = LockChatTaskType.SENT_STATUS;
                    // For a sent message, the status time is the creation time.
                    statusTimestamp = timestamp; 
                }
                else
                {
                    // For delivered or read statuses, action_data holds the status time as date
                    // text.
                    DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "action_data"), out statusTimestamp);
                }

                // Timestamp is when the message was created. StatusTimestamp is when it reached
                // the chosen status.
                lockChatPlaybackMessage = new LockChatPlaybackMessage()
                {
                    From = messageFrom,
                    To = messageTo,
                    Message = message,
                    MessageStatus = actionUIStatus,
                    Timestamp = timestamp,
                    StatusTimestamp = statusTimestamp
                };
            }
            catch (Exception ex)
            {
                // Logs and returns null.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            // Returns the playback message, or null after a logged failure.
            return lockChatPlaybackMessage;
        }
        #endregion  Playback Specific

        /// <summary>
        /// Adds a namespace to a stanza.
        /// </summary>
        /// <param name="strStanza">Stanza where namespace is to be added.</param>
        /// <param name="strName">Name of the tag where namespace is required.</param>
        /// <param name="strNamespace">Namespace to be added.</param>
        /// <returns>Updated stanza.</returns>
        private static string fnAddNamespace(string strStanza, string strName, string strNamespace)
        {
            // Falls back to the input stanza, so a parse failure returns the text unchanged.
            string strReturn = strStanza;
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed XML throws here, and the catch keeps strReturn as the original text.
                doc.LoadXml(strStanza);

                XmlElement docRoot = doc.DocumentElement;
                // Only a root whose name equals strName and that has no xmlns declaration is
                // changed. <message xmlns="x"> or a <presence> root keep their namespace.
                if (docRoot.Name == strName && string.IsNullOrWhiteSpace(docRoot.GetAttribute("xmlns")))
                {
                    // Adds xmlns as a plain attribute, so the serialized stanza reads like
                    // <message xmlns="jabber:client" ...> with the root's attribute order kept.
                    docRoot.SetAttribute("xmlns", strNamespace);
                }
                // Any stanza that parses is re-serialized, even when no namespace was added, so
                // quoting and whitespace may differ from the input.
                strReturn = doc.OuterXml;
            }
            catch (Exception e)
            {
                // Logs the parse failure. The original stanza is still returned.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), e);
            }
            // Returns either the re-serialized stanza or the untouched input.
            return strReturn;
        }
    }
}
