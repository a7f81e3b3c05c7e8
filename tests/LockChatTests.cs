/*
 * Exercises LockChatFunctions against the test MariaDB and the config written by LockChatSetup. It
 * covers config and connection lookup, API tokens, audits, playback review files, recorded
 * messages and review tables, status text, login throttling, reports and device keys, task
 * queueing and retries, GXK membership and XML request helpers. Each test clears the rows or
 * folders it depends on before acting, so reruns start clean. Several tests open one connection
 * and pass it to every call that accepts one. The private helpers build a review request and a
 * recorded message and reload the newest task for an owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class LockChatTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the config file is rewritten before every
        /// test.
        /// </summary>
        public LockChatTests()
        {
            LockChatSetup.WriteConfig();
        }

        [Fact]
        public void ConfigAndConnectionsComeFromTheApplianceConfig()
        {
            // With no argument the details come from the config written in the constructor; for a
            // folder that holds no config the call returns null, as checked below.
            KChatDetails objChat = LockChatFunctions.fnGetChatDetailsForGivenSite();
            Assert.Equal("chat.test.local:5222", objChat.ChatServerURL);
            Assert.Equal("admin", objChat.AdminUsername);
            Assert.Equal("adminpass", objChat.AdminChatPassword);
            // ToString must not expose the admin password.
            Assert.DoesNotContain("adminpass", objChat.ToString());
            Assert.Equal(LockChatSetup.RestBase, objChat.RestAPIURL);
            Assert.True(LockChatFunctions.fnValidateChatDetails(objChat));
            // An empty admin password alone is enough to fail validation.
            objChat.AdminChatPassword = "";
            Assert.False(LockChatFunctions.fnValidateChatDetails(objChat));
            Assert.Null(LockChatFunctions.fnGetChatDetailsForGivenSite(TestPaths.NewFolder("no-appliance")));

            // gssfolderpath is written unencoded by the setup, and the value comes back exactly as
            // written.
            Assert.True(LockChatFunctions.fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", "", out string strValue));
            Assert.Equal(LockChatSetup.GssFolder, strValue);
            Assert.Equal(Path.Combine(TestPaths.ApplianceFolder, "QuatefenConfig.xml"), LockChatFunctions.fnGetQuatefenConfigFilePath(""));

            // Each connection is checked by asking the server which schema is selected: lc_db_name
            // for the main database and of_db_name for OpenFire.
            using (MySqlConnection objMain = LockChatFunctions.fnConnectToDatabase())
                Assert.Equal("backend_test", new MySqlCommand("SELECT DATABASE()", objMain).ExecuteScalar());
            // With false the audit connection comes back closed, so only its connection string is
            // checked for the audits_db_name schema.
            using (MySqlConnection objAudit = LockChatFunctions.fnConnectToAuditDatabase("", false))
            {
                Assert.Equal(System.Data.ConnectionState.Closed, objAudit.State);
                Assert.Equal("backend_test", LockChatFunctions.fnGetSchemaNameFromConnectionString(objAudit.ConnectionString));
            }
            using (MySqlConnection objOpenfire = LockChatFunctions.fnGetOpenFireConnection())
                Assert.Equal("backend_openfire", new MySqlCommand("SELECT DATABASE()", objOpenfire).ExecuteScalar());
            // A connection string with no database entry yields an empty schema name rather than
            // an error.
            Assert.Equal("", LockChatFunctions.fnGetSchemaNameFromConnectionString("server=x;user id=y"));

            Assert.Equal("https://cloud.example/gwpservice.asmx", LockChatFunctions.fnGetCloudURL());
            // Neither the cloud URL nor the mail queue folder appears in the test config, yet
            // these exact values are expected.
            string strQueue = LockChatFunctions.fnGetMailQueueFolder();
            Assert.Equal("C:\\TemporaryWorkFolder\\MailQueue", strQueue);
            // The media path is the GSS folder, then LockChat/Media, then the identity; asking for
            // it creates the folder, which the next assertion checks.
            Assert.Equal(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Media", "ann@example.com"), LockChatFunctions.GetMediaPathForIdentity("ann@example.com"));
            Assert.True(Directory.Exists(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Media", "ann@example.com")));
            Assert.Equal(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Messages"), LockChatFunctions.GetBasePathForTempMessages());
        }

        [Fact]
        public void ApiTokensAreGeneratedVerifiedAndDeleted()
        {
            // Clears any leftover token first; the result is ignored because there may be none.
            LockChatFunctions.fnDeleteAPIToken("Device-1", "token.user@example.com");
            Assert.False(LockChatFunctions.fnVerifyAPIToken("device-1", "token.user@example.com"));
            // Generating twice with differently cased device and email still leaves one row. Both
            // parts are compared in lower case, and the row key is the SHA512 hash of device and
            // email joined by an underscore, as the count query shows.
            Assert.True(LockChatFunctions.fnGenerateAPIToken("Device-1", "Token.User@example.com"));
            Assert.True(LockChatFunctions.fnGenerateAPIToken("device-1", "token.user@example.com"));
            Assert.Equal(1L, Convert.ToInt64(TestDb.Scalar("SELECT count(*) FROM api_token WHERE device_id_hash=@p0", KSecure.SimpleHash.ComputeHash("device-1_token.user@example.com", "SHA512", false))));
            // Verification ignores the device id's case but is bound to that device: another
            // device fails.
            Assert.True(LockChatFunctions.fnVerifyAPIToken("DEVICE-1", "token.user@example.com"));
            Assert.False(LockChatFunctions.fnVerifyAPIToken("device-2", "token.user@example.com"));
            Assert.True(LockChatFunctions.fnDeleteAPIToken("device-1", "token.user@example.com"));
            Assert.False(LockChatFunctions.fnVerifyAPIToken("device-1", "token.user@example.com"));

            // Identities on the filter list pass without a token.
            Assert.True(LockChatFunctions.fnVerifyAPIToken("any-device", " Filtered.User@example.com "));
            // Filter-list membership is also checked directly; the call above shows that
            // surrounding spaces and case are ignored for a filtered identity.
            Assert.True(LockChatFunctions.fnIsInFilterList("other.filtered@example.com"));
        }

        [Fact]
        public void AuditsAreWrittenWithGroupActionDetails()
        {
            LockChatGroup objGroup = new LockChatGroup { GroupID = "g-77", GroupName = "Project" };
            objGroup.Members.Add("ann@example.com");
            objGroup.Members.Add("bob@example.com");
            // Details depend on the action. AddMembers joins Members with ';', AppointAdmin names
            // the first member as new admin, and ChangeGroupName takes the old name as an extra
            // argument.
            Assert.Equal("ID: g-77, Group Name: Project, Members: ann@example.com;bob@example.com", LockChatFunctions.fnGetAuditDetailsForGroupAction(objGroup, LockChatAuditAction.AddMembers));
            Assert.Equal("ID: g-77, Group Name: Project, New Admin: ann@example.com", LockChatFunctions.fnGetAuditDetailsForGroupAction(objGroup, LockChatAuditAction.AppointAdmin));
            Assert.Equal("ID: g-77, Old Group Name: Old, New Group Name: Project", LockChatFunctions.fnGetAuditDetailsForGroupAction(objGroup, LockChatAuditAction.ChangeGroupName, "Old"));

            // Removes this user's earlier audits so the reader below sees exactly the two rows
            // written here, in audit_id order.
            TestDb.Execute("DELETE FROM audits WHERE email='audit.user@example.com'");
            LockChatAudit objAudit = new LockChatAudit { Email = "audit.user@example.com", AuditAction = LockChatAuditAction.AddMembers, Device = "iOS", Timestamp = new DateTime(2024, 2, 3, 4, 5, 6), PublicIP = "127.0.0.1", Details = LockChatFunctions.fnGetAuditDetailsForGroupAction(objGroup, LockChatAuditAction.AddMembers) };
            // Without a connection argument fnAddAudit manages its own. The second call passes a
            // caller-owned connection and writes the same object again with a changed action,
            // giving a second row.
            Assert.True(LockChatFunctions.fnAddAudit(objAudit));
            using (MySqlConnection objConnection = LockChatFunctions.fnConnectToAuditDatabase())
            {
                objAudit.AuditAction = LockChatAuditAction.DeleteGroup;
                Assert.True(LockChatFunctions.fnAddAudit(objAudit, objConnection));
            }
            using (MySqlConnection objConnection = TestDb.Open())
            using (MySqlDataReader objReader = new MySqlCommand("SELECT action, device, timestamp, details FROM audits WHERE email='audit.user@example.com' ORDER BY audit_id", objConnection).ExecuteReader())
            {
                Assert.True(objReader.Read());
                // The action column stores the enum name as text.
                Assert.Equal("AddMembers", objReader.GetString(0));
                Assert.Equal("iOS", objReader.GetString(1));
                Assert.Equal(new DateTime(2024, 2, 3, 4, 5, 6), objReader.GetDateTime(2));
                Assert.Contains("Members: ann@example.com;bob@example.com", objReader.GetString(3));
                Assert.True(objReader.Read());
                Assert.Equal("DeleteGroup", objReader.GetString(0));
            }
            // AuditActionMap round-trips: copying it into a new audit restores AuditAction.
            Assert.Equal(LockChatAuditAction.DeleteGroup, new LockChatAudit { AuditActionMap = objAudit.AuditActionMap }.AuditAction);
        }

        /// <summary>
        /// Builds a review of one recorded user's chats with another, with one authoriser. The
        /// recording private key is passed in so playback can open GXKs secured for
        /// RECORDING_GXK_USER with the matching public key; the date window covers every message
        /// the playback test records.
        /// </summary>
        private static LockChatPlaybackReviewRequestBackend fnReviewRequest(string strSession, string strReviewID, KeyValuePair<string, string> objRecordingKeys)
        {
            LockChatPlaybackReviewRequestBackend objRequest = new LockChatPlaybackReviewRequestBackend
            {
                From = "rec.ann@example.com",
                To = "rec.bob@example.com",
                StartDate = new DateTime(2024, 1, 1),
                EndDate = new DateTime(2024, 12, 31),
                Duration = 60,
                RequestID = strReviewID,
                SessionID = strSession,
                RecordingPrivateKey = objRecordingKeys.Key,
                UserDecryptionKey = LockChatFunctions.RECORDING_GXK_USER
            };
            objRequest.LockChatAuthorisers.Add(new LockChatAuthoriserForReview { Email = "boss@example.com", AuthoriserAcceptTime = new DateTime(2030, 1, 1, 10, 0, 0) });
            return objRequest;
        }

        [Fact]
        public void ReviewRequestsAreFoundBySessionToken()
        {
            // Deletes the whole Audits tree so the path getters must recreate it and the
            // processing folder starts empty.
            if (Directory.Exists(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Audits")))
                Directory.Delete(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Audits"), true);
            // Active, Inactive, Processing and Inprogress all sit under the GSS folder's
            // LockChat/Audits. The processing-task list reads the folder returned by
            // fnGetPlaybackServiceFolderPath, as the file written there shows.
            string strActive = LockChatFunctions.fnGetActiveReviewPath();
            Assert.Equal(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Audits", "Active"), strActive);
            Assert.Equal(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Audits", "Inactive"), LockChatFunctions.fnGetInactiveReviewPath());
            Assert.Equal(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Audits", "Processing"), LockChatFunctions.fnGetPlaybackServiceFolderPath());
            Assert.Equal(Path.Combine(LockChatSetup.GssFolder, "LockChat", "Audits", "Inprogress"), LockChatFunctions.fnGetPlaybackProcessingPath());
            Assert.Empty(LockChatFunctions.fnGetProcessingPlaybackTaskFiles());

            // Called before any request file exists in Active.
            LockChatFunctions.fnGetReviewRequestForIDUsingSessionToken("r1", "s1", "", out int nError);
            Assert.Equal(4, nError);

            // Any file counts as a task file; its contents are not read.
            File.WriteAllText(Path.Combine(LockChatFunctions.fnGetInactiveReviewPath(), "old.txt"), "x");
            Assert.Single(LockChatFunctions.fnGetInactivePlaybackTaskFiles());
            File.WriteAllText(Path.Combine(LockChatFunctions.fnGetPlaybackServiceFolderPath(), "task.txt"), "x");
            Assert.Single(LockChatFunctions.fnGetProcessingPlaybackTaskFiles());

            LockChatPlaybackReviewRequestBackend objRequest = fnReviewRequest("session9", "review3", LockChatSetup.KeyPair());
            string strFile = Path.Combine(strActive, "session9_review3.txt");
            // A request file is named session_review.txt under Active and holds the JSON request
            // encrypted with SymmIOS under IOSEXCHANGE.
            File.WriteAllText(strFile, KSecure.SymmIOS.Encrypt(JsonConvert.SerializeObject(objRequest), KSecure.Constants.IOSEXCHANGE));
            // A file that cannot be decrypted, used for the failure path below.
            File.WriteAllText(Path.Combine(strActive, "session8_broken.txt"), "not encrypted");

            // The file is found by session token alone, and the unreadable file for another
            // session does not affect the lookup.
            Assert.Equal(strFile, LockChatFunctions.fnGetReviewRequestPathUsingSessionToken("session9"));
            // The returned request also records the Active file it came from.
            LockChatPlaybackReviewRequestBackend objRead = LockChatFunctions.fnGetReviewRequestForIDUsingSessionToken("review3", "session9", "", out nError);
            Assert.Equal("rec.ann@example.com", objRead.From);
            Assert.Equal(60, objRead.Duration);
            Assert.Equal(strFile, objRead.ActiveReviewFilePath);
            // The error codes seen here are 4 when Active held no request files, 5 when files
            // exist but none matches the session, and 6 when the matching file cannot be read as a
            // request.
            Assert.Null(LockChatFunctions.fnGetReviewRequestForIDUsingSessionToken("review3", "othersession", "", out nError));
            Assert.Equal(5, nError);
            Assert.Null(LockChatFunctions.fnGetReviewRequestForIDUsingSessionToken("broken", "session8", "", out nError));
            Assert.Equal(6, nError);
        }

        /// <summary>
        /// Builds a recording task whose body carries the text the way playback must unwrap it. The
        /// text goes into a JSON object under strJsonKey (message for one-to-one, groupMessage for
        /// groups) and is encoded as UTF-32. That is secured in a GXK for RECORDING_GXK_USER alone,
        /// wrapped in a chat/message JSON envelope encrypted with SymmIOS, and set as the body of a
        /// jabber message stanza.
        /// </summary>
        private static LockChatMessageForRecording fnRecording(string strMessageID, string strFrom, string strTo, string strJsonKey, string strText, KeyValuePair<string, string> objRecordingKeys, DateTime dtCreated, params string[] arrGroupMembers)
        {
            string strGxk = LockChatSetup.Gxk(Encoding.UTF32.GetBytes(new JObject { [strJsonKey] = strText }.ToString()), new KeyValuePair<string, string>(LockChatFunctions.RECORDING_GXK_USER, objRecordingKeys.Value));
            string strBody = KSecure.SymmIOS.Encrypt(new JObject { ["object"] = "chat", ["command"] = "message", ["data"] = strGxk }.ToString(), KSecure.Constants.IOSEXCHANGE);
            return new LockChatMessageForRecording
            {
                CorporateID = 5,
                MessageID = strMessageID,
                From = strFrom,
                To = strTo,
                Message = "<message xmlns=\"jabber:client\" type=\"chat\" id=\"" + strMessageID + "\"><body>" + strBody + "</body></message>",
                GroupMembers = arrGroupMembers.ToList(),
                ActionType = LockChatTaskType.MESSAGE,
                Created = dtCreated
            };
        }

        [Fact]
        public void RecordedMessagesArePlayedBack()
        {
            // Empties every recording and review table, then resets OpenFire's room table to one
            // room so the group contact can take its display name from it.
            foreach (string strTable in new[] { "recorded_messages_actions", "recorded_messages_group_members", "recorded_messages", "review_recorded_messages", "review_contact" })
                TestDb.Execute("DELETE FROM " + strTable);
            using (MySqlConnection objOpenfire = LockChatFunctions.fnGetOpenFireConnection())
                new MySqlCommand("DELETE FROM ofmucroom; INSERT INTO ofmucroom (name, naturalName) VALUES ('team1', 'Team One')", objOpenfire).ExecuteNonQuery();

            // One key pair serves all three messages and both reviews, so playback can decrypt
            // every recorded GXK.
            KeyValuePair<string, string> objKeys = LockChatSetup.KeyPair();
            using (MySqlConnection objConnection = LockChatFunctions.fnConnectToDatabase())
            {
                // The error text is the assertion message, so a failure shows why.
                Assert.True(LockChatFunctions.fnAddRecordingMessage(fnRecording("m1", "rec.ann@example.com", "rec.bob@example.com", "message", "hello bob", objKeys, new DateTime(2024, 3, 1, 9, 0, 0)), objConnection, out string strError), strError);
                Assert.True(LockChatFunctions.fnAddRecordingMessage(fnRecording("m2", "rec.bob@example.com", "rec.ann@example.com", "message", "hi ann", objKeys, new DateTime(2024, 3, 1, 9, 5, 0)), objConnection, out strError), strError);
                // Group message: To is the room JID and the member list is recorded with it.
                Assert.True(LockChatFunctions.fnAddRecordingMessage(fnRecording("g1", "rec.ann@example.com", "team1@conference.chat.test.local", "groupMessage", "hello team", objKeys, new DateTime(2024, 3, 2, 9, 0, 0), "rec.ann@example.com", "rec.bob@example.com"), objConnection, out strError), strError);
                // A message id counts as handled once it has been recorded.
                Assert.True(LockChatFunctions.fnCheckIfRecordingMessageHandled("m1", objConnection));
                Assert.False(LockChatFunctions.fnCheckIfRecordingMessageHandled("m9", objConnection));

                // A READ_STATUS action refers back to an existing message by MessageID, with the
                // read time in ActionData; an unknown id fails with the error text checked below.
                LockChatMessageForRecording objRead = new LockChatMessageForRecording { MessageID = "m1", From = "rec.bob@example.com", ActionType = LockChatTaskType.READ_STATUS, ActionData = "2024-03-01 09:01:00" };
                Assert.True(LockChatFunctions.fnAddRecordingMessage(objRead, objConnection, out strError), strError);
                objRead.MessageID = "missing";
                Assert.False(LockChatFunctions.fnAddRecordingMessage(objRead, objConnection, out strError));
                Assert.Equal("Original message with ID missing not found", strError);

                LockChatPlaybackReviewRequestBackend objRequest = fnReviewRequest("sess-p", "rev-p", objKeys);
                // Playback decrypts every recorded message between the reviewed users, group
                // message included, and returns plain text; order is not asserted, hence the sort.
                List<LockChatPlaybackMessageForChatList> lstMessages = LockChatFunctions.fnGetRecordedMessagesForPlayback(objRequest, objConnection, "");
                Assert.Equal(new[] { "hello bob", "hello team", "hi ann" }, lstMessages.Select(m => m.Message).OrderBy(m => m));

                // Playback also filled review_contact for this review. The recorded user's
                // contacts come back with the group first and then the one-to-one partner, whose
                // LastMessage is the later of the two chat messages.
                List<LockChatReviewContact> lstContacts = LockChatFunctions.fnGetReviewContactsForReviewID("rev-p", "rec.ann@example.com", "0", objConnection);
                Assert.Equal(new[] { "team1@conference.chat.test.local", "rec.bob@example.com" }, lstContacts.Select(c => c.ContactID));
                Assert.True(lstContacts[0].IsGroup);
                Assert.Equal("Team One", lstContacts[0].ContactName);
                Assert.Equal("hi ann", lstContacts[1].LastMessage);

                // Reading one chat for a review: a one-to-one chat returns both directions, and
                // with the group flag the room JID selects only the group message.
                List<LockChatPlaybackMessage> lstChat = LockChatFunctions.fnGetReviewRecordedMessages("rev-p", "rec.bob@example.com", "rec.ann@example.com", false, objConnection);
                Assert.Equal(2, lstChat.Count);
                Assert.Equal(new[] { "hello bob", "hi ann" }, lstChat.Select(m => m.Message).OrderBy(m => m));
                List<LockChatPlaybackMessage> lstGroup = LockChatFunctions.fnGetReviewRecordedMessages("rev-p", "team1@conference.chat.test.local", "rec.ann@example.com", true, objConnection);
                Assert.Equal("hello team", lstGroup.Single().Message);

                // Deleting by review id clears both review tables for that review, so both reads
                // then return empty.
                Assert.True(LockChatFunctions.fnDeleteReviewContactsForReview("rev-p", objConnection));
                Assert.True(LockChatFunctions.fnDeleteReviewMessagesForReview("rev-p", objConnection));
                Assert.Empty(LockChatFunctions.fnGetReviewContactsForReviewID("rev-p", "rec.ann@example.com", "0", objConnection));
                Assert.Empty(LockChatFunctions.fnGetReviewRecordedMessages("rev-p", "rec.bob@example.com", "rec.ann@example.com", false, objConnection));

                // A second playback under another session is removed by session id, which must
                // leave review_recorded_messages empty.
                LockChatFunctions.fnGetRecordedMessagesForPlayback(fnReviewRequest("sess-q", "rev-q", objKeys), objConnection, "");
                Assert.True(LockChatFunctions.fnDeleteReviewContactsForSession("sess-q", objConnection));
                Assert.True(LockChatFunctions.fnDeleteReviewMessagesForSession("sess-q", objConnection));
                Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT count(*) FROM review_recorded_messages")));
            }
        }

        [Fact]
        public void MessageStatusAndRecordingKeyPaths()
        {
            DateTime dtNow = DateTime.Now;
            // Status text is the action word and a time. Today gives only the time, yesterday
            // gives "Yesterday at" and the time, and older dates give the short date and time. The
            // minute offset is added back: a time one day and 60 minutes ago with "-60" moves
            // forward 60 minutes and shows as yesterday at the current time.
            Assert.Equal("Read " + dtNow.ToShortTimeString(), LockChatFunctions.fnGetMessageStatusString(LockChatTaskType.READ_STATUS, dtNow, "0"));
            Assert.Equal("Delivered Yesterday at " + dtNow.ToShortTimeString(), LockChatFunctions.fnGetMessageStatusString(LockChatTaskType.DELIVERY_STATUS, dtNow.AddDays(-1).AddMinutes(-60), "-60"));
            DateTime dtOld = new DateTime(2020, 5, 6, 7, 8, 0);
            Assert.Equal("Sent " + dtOld.ToShortDateString() + " at " + dtOld.ToShortTimeString(), LockChatFunctions.fnGetMessageStatusString(LockChatTaskType.SENT_STATUS, dtOld, ""));

            // Every hybrid recording key path is a fixed file name under the GSS folder's
            // LockChatKeys; the random and first-part outputs are not checked.
            LockChatFunctions.fnGetRecordingKeysPathForHybrid(out string strFolder, out string strEncrypt, out string strDecrypt, out string strRandom, out string strFirst, out string strSecond);
            string strKeys = Path.Combine(LockChatSetup.GssFolder, "LockChatKeys");
            Assert.Equal(strKeys, strFolder);
            Assert.Equal(Path.Combine(strKeys, LockChatFunctions.RECORDING_ENCRYPTION_KEY), strEncrypt);
            Assert.Equal(Path.Combine(strKeys, LockChatFunctions.RECORDING_DECRYPTION_KEY), strDecrypt);
            Assert.Equal(Path.Combine(strKeys, LockChatFunctions.RECORDING_ENCRYPTION_KEY_SECOND_PART), strSecond);
        }

        [Fact]
        public void LoginFailuresAreCountedAndCleared()
        {
            using (MySqlConnection objConnection = LockChatFunctions.fnConnectToDatabase())
            {
                // Starts with no failures, when even a limit of 2 allows authentication.
                LockChatFunctions.fnDeleteAuthenticateFailuresForUser("throttled@example.com", objConnection);
                Assert.True(LockChatFunctions.fnCanAuthenticate("throttled@example.com", objConnection).CanAuthenticate(2));
                // Each call adds one failure and sets the next allowed time about 15 minutes (the
                // second argument) ahead in UTC, checked as later than 14 minutes from now.
                Assert.True(LockChatFunctions.fnInsertOrUpdateAuthenticationFailureAttempt("throttled@example.com", 15, objConnection));
                Assert.True(LockChatFunctions.fnInsertOrUpdateAuthenticationFailureAttempt("throttled@example.com", 15, objConnection));
                LockChatAuthenticationFailure objFailure = LockChatFunctions.fnCanAuthenticate("throttled@example.com", objConnection);
                Assert.Equal(2, objFailure.AuthenticationFailureCount);
                Assert.True(objFailure.NextAuthentication > DateTime.UtcNow.AddMinutes(14));
                // CanAuthenticate(n) is false once the count reaches n: two failures block a limit
                // of 2 but not a limit of 3.
                Assert.False(objFailure.CanAuthenticate(2));
                Assert.True(objFailure.CanAuthenticate(3));
                // Deleting resets the failure count to zero.
                Assert.True(LockChatFunctions.fnDeleteAuthenticateFailuresForUser("throttled@example.com", objConnection));
                Assert.Equal(0, LockChatFunctions.fnCanAuthenticate("throttled@example.com", objConnection).AuthenticationFailureCount);
            }
        }

        [Fact]
        public void ReportsDeviceKeysAvatarsAndOfflineMessagesAreStored()
        {
            // Removes this test's earlier rows and seeds the group row that the avatar update is
            // checked against.
            TestDb.Execute("DELETE FROM reports WHERE reported_by='reporter@example.com'");
            TestDb.Execute("DELETE FROM push_notification_device_keys WHERE device_key='key-123'");
            TestDb.Execute("DELETE FROM lockchat_group_data WHERE group_jid='grp1@conference.chat.test.local'");
            TestDb.Execute("INSERT INTO lockchat_group_data (group_jid) VALUES ('grp1@conference.chat.test.local')");
            TestDb.Execute("DELETE FROM offline_lc WHERE message_id='off-1'");
            using (MySqlConnection objConnection = LockChatFunctions.fnConnectToDatabase())
            {
                Assert.True(LockChatFunctions.fnAddReport("reporter@example.com", new DateTime(2024, 4, 5), "chat-1", "abuser@example.com", "127.0.0.1", "phone", "bad words", objConnection));
                // Registering the same device key for a second user replaces the first: one row
                // remains, holding the second email.
                Assert.True(LockChatFunctions.fnRegisterDeviceKeyForNotification("key-123", "first@example.com", LockChatDevice.ANDROID, objConnection));
                Assert.True(LockChatFunctions.fnRegisterDeviceKeyForNotification("key-123", "second@example.com", LockChatDevice.IOS, objConnection));
                Assert.True(LockChatFunctions.fnUpdateGroupAvatar("grp1@conference.chat.test.local", "avatar-gxk", objConnection));
                // Packet fields map to offline_lc columns; MessageSize is checked in message_size
                // below.
                LockChatPacket objPacket = new LockChatPacket { JidTo = "bob", JidFrom = "ann", MessageSize = 42, Stanza = "<message/>", MessageId = "off-1" };
                Assert.True(LockChatFunctions.fnInsertIntoOfflineLC(objPacket, objConnection, ""));
            }
            Assert.Equal("abuser@example.com", TestDb.Scalar("SELECT reported_id FROM reports WHERE reported_by='reporter@example.com'"));
            Assert.Equal(1L, Convert.ToInt64(TestDb.Scalar("SELECT count(*) FROM push_notification_device_keys WHERE device_key='key-123'")));
            Assert.Equal("second@example.com", TestDb.Scalar("SELECT email_id FROM push_notification_device_keys WHERE device_key='key-123'"));
            Assert.Equal("avatar-gxk", TestDb.Scalar("SELECT group_avatar_gxk FROM lockchat_group_data WHERE group_jid='grp1@conference.chat.test.local'"));
            Assert.Equal(42, Convert.ToInt32(TestDb.Scalar("SELECT message_size FROM offline_lc WHERE message_id='off-1'")));
        }

        /// <summary>
        /// Reloads an owner's newest task by highest lc_task_id through LockChatObjectBuilder, or
        /// returns null if the owner has none.
        /// </summary>
        private static LockChatTask fnLastTask(MySqlConnection objConnection, string strOwner)
        {
            using (MySqlCommand objCommand = new MySqlCommand("SELECT * FROM lockchat_tasks WHERE owner=@owner ORDER BY lc_task_id DESC LIMIT 1", objConnection))
            {
                objCommand.Parameters.AddWithValue("@owner", strOwner);
                using (MySqlDataReader objReader = objCommand.ExecuteReader())
                    return objReader.Read() ? LockChatObjectBuilder.LockChatTaskFromDbReader(objReader) : null;
            }
        }

        [Fact]
        public void TasksAreQueuedRetriedAndCompleted()
        {
            TestDb.Execute("DELETE FROM lockchat_tasks WHERE owner='tasks@example.com'");
            using (MySqlConnection objConnection = LockChatFunctions.fnConnectToDatabase())
            {
                // With true the stored task_data no longer contains the XML, yet the builder
                // returns the original text; with false, below, the data is stored as given.
                Assert.True(LockChatFunctions.fnAddNewLockChatTask(new LockChatTask(LockChatTaskType.CREATE_GROUP, "tasks@example.com", "iOS", "127.0.0.1", "<group>1</group>", "grp-9"), objConnection, true));
                Assert.DoesNotContain("<group>", (string)TestDb.Scalar("SELECT task_data FROM lockchat_tasks WHERE owner='tasks@example.com'"));
                LockChatTask objFirst = fnLastTask(objConnection, "tasks@example.com");
                Assert.Equal("<group>1</group>", objFirst.TaskData);
                // A new task starts as NEW_TASK.
                Assert.Equal(LockChatTaskStatus.NEW_TASK, objFirst.TaskStatus);

                Assert.True(LockChatFunctions.fnAddNewLockChatTask(new LockChatTask(LockChatTaskType.ADD_MEMBERS, "tasks@example.com", "iOS", "127.0.0.1", "<members/>", "grp-9"), objConnection, false));
                LockChatTask objSecond = fnLastTask(objConnection, "tasks@example.com");
                Assert.Equal("<members/>", (string)TestDb.Scalar("SELECT task_data FROM lockchat_tasks WHERE lc_task_id=@p0", objSecond.TaskID));
                // Both tasks share the owner and grp-9; the second finds the first as its previous
                // task, and the first has none.
                Assert.Equal(objFirst.TaskID, objSecond.GetPreviousTaskIfAny(objConnection).TaskID);
                Assert.Null(objFirst.GetPreviousTaskIfAny(objConnection));

                // Each failed update raises FailedCount by one: counts 1 to 4 leave FAILED, and
                // the fifth sets FAILED_AFTER_RETRIES.
                for (int i = 1; i <= 5; i++)
                {
                    LockChatFunctions.fnUpdateTaskStatus(objSecond, false, "server down", objConnection, "", "");
                    LockChatTask objReloaded = fnLastTask(objConnection, "tasks@example.com");
                    Assert.Equal(i, objReloaded.FailedCount);
                    Assert.Equal(i < 5 ? LockChatTaskStatus.FAILED : LockChatTaskStatus.FAILED_AFTER_RETRIES, objReloaded.TaskStatus);
                }
                // Marks the email as sent for the task; the reloaded task shows it.
                LockChatFunctions.fnSetEmailSentForTaskID(objSecond.TaskID, objConnection, "", "");
                Assert.True(fnLastTask(objConnection, "tasks@example.com").EmailSent);

                // After a successful update the second task is no longer returned, so the owner's
                // newest remaining task is the first one.
                LockChatFunctions.fnUpdateTaskStatus(objSecond, true, "", objConnection, "", "");
                Assert.Equal(objFirst.TaskID, fnLastTask(objConnection, "tasks@example.com").TaskID);
            }
        }

        [Fact]
        public void GxkMembershipAndPublicKey()
        {
            KeyValuePair<string, string> objOwner = LockChatSetup.KeyPair(), objBob = LockChatSetup.KeyPair();
            string strGxk = LockChatSetup.Gxk(new byte[] { 1, 2, 3 }, new KeyValuePair<string, string>("owner@example.com", objOwner.Value), new KeyValuePair<string, string>("bob@example.com", objBob.Value));
            // Emails are compared ignoring case, and the owner passed separately must also be in
            // the GXK.
            Assert.True(LockChatFunctions.AreAllUsersPresentInGXK(strGxk, new List<string> { "BOB@example.com" }, "owner@example.com", ""));
            Assert.False(LockChatFunctions.AreAllUsersPresentInGXK(strGxk, new List<string> { "bob@example.com", "carl@example.com" }, "owner@example.com", ""));
            // An owner missing from the GXK fails the check even with no other users listed.
            Assert.False(LockChatFunctions.AreAllUsersPresentInGXK(strGxk, new List<string>(), "carl@example.com", ""));
            // Data that is not a GXK makes the all-users check false.
            Assert.False(LockChatFunctions.AreAllUsersPresentInGXK(Convert.ToBase64String(Encoding.UTF8.GetBytes("not a gxk")), new List<string>(), "owner@example.com", ""));
            // True when at least one listed user is in the GXK.
            Assert.True(LockChatFunctions.AreAnyUsersPresentInGXK(strGxk, new List<string> { "carl@example.com", "bob@example.com" }, ""));
            Assert.False(LockChatFunctions.AreAnyUsersPresentInGXK(strGxk, new List<string> { "carl@example.com" }, ""));
            // Data that is not a GXK makes the any-users check true, the opposite of the all-users
            // check.
            Assert.True(LockChatFunctions.AreAnyUsersPresentInGXK(Convert.ToBase64String(Encoding.UTF8.GetBytes("not a gxk")), new List<string>(), ""));

            // The public key is derived from the XML private key and equals KeyPair's public XML;
            // an unparseable key yields an empty string.
            Assert.Equal(objBob.Value, LockChatFunctions.GetPublicKeyUsingPrivateKey(objBob.Key));
            Assert.Equal("", LockChatFunctions.GetPublicKeyUsingPrivateKey("<not-a-key/>"));
        }

        [Fact]
        public void RequestHelpers()
        {
            XmlDocument objDoc = new XmlDocument();
            // lid has surrounding spaces, secret is encrypted with SymmIOS under k1, note holds
            // escaped markup plus a script, note2 a double-escaped script, and list repeats an
            // item.
            objDoc.LoadXml("<parameters><lid> ann@example.com </lid><count>7</count><secret>" + KSecure.SymmIOS.Encrypt("s3cret", "k1") + "</secret><note>a &amp;lt;b&amp;gt;&lt;script&gt;x()&lt;/script&gt;</note><note2>&amp;lt;script&amp;gt;x()&amp;lt;/script&amp;gt;ok</note2><list><i>1</i><i>2</i></list></parameters>");
            // Single values are trimmed; given a key, the value is decrypted with it.
            Assert.Equal("ann@example.com", LockChatFunctions.fnGetParameterSingleValue(objDoc, "parameters/lid"));
            Assert.Equal("s3cret", LockChatFunctions.fnGetParameterSingleValue(objDoc, "parameters/secret", "k1"));
            // Text is unescaped and script elements removed, so note keeps its plain markup and
            // note2 keeps only the trailing text.
            Assert.Equal("a <b>", LockChatFunctions.fnGetParameterSingleValue(objDoc, "parameters/note"));
            Assert.Equal("ok", LockChatFunctions.fnGetParameterSingleValue(objDoc, "parameters/note2"));
            // The generic overload converts to the requested type and returns objDefaultValue for
            // a missing node; the string overload returns empty for a missing node.
            Assert.Equal(7, LockChatFunctions.fnGetParameterSingleValue<int>(objDoc, "parameters/count"));
            Assert.Equal(3, LockChatFunctions.fnGetParameterSingleValue<int>(objDoc, "parameters/missing", objDefaultValue: 3));
            Assert.Equal(new List<int> { 1, 2 }, LockChatFunctions.fnGetParameterListValue<int>(objDoc, "parameters/list"));
            Assert.Equal("", LockChatFunctions.fnGetParameterSingleValue(objDoc, "parameters/missing"));

            // Script elements and event-handler attributes are stripped, while other tags stay.
            Assert.Equal("hi <b>there</b>", LockChatFunctions.fnSecureInputByRemovingScripts("hi <script>steal()</script><b onmouseover=\"x()\">there</b>"));
            // The request name is trimmed before the whitelist check.
            Assert.True(LockChatFunctions.fnCheckWhiteListForLockChatRequest(" send_otp_identity "));
            Assert.False(LockChatFunctions.fnCheckWhiteListForLockChatRequest("DELETE_USER"));
            // fnAddFromChatNode appends fromlockchat as the last child and returns the XML string.
            // GetXMLDocumentWithRequestorDeviceID takes a string, appends requestor_device_id and
            // returns the document, or null for input that is not XML.
            Assert.Equal("<parameters><lid>a</lid><fromlockchat>1</fromlockchat></parameters>", LockChatFunctions.fnAddFromChatNode(fnLoad("<parameters><lid>a</lid></parameters>")));
            Assert.Equal("<parameters><lid>a</lid><requestor_device_id>dev-1</requestor_device_id></parameters>", LockChatFunctions.GetXMLDocumentWithRequestorDeviceID("<parameters><lid>a</lid></parameters>", "dev-1").OuterXml);
            Assert.Null(LockChatFunctions.GetXMLDocumentWithRequestorDeviceID("not xml", "dev-1"));

            // Enterprise settings are JSON keyed by field codes, some holding Base64 of UTF-8
            // text. The valid set passes, while an extension without a leading dot, a value of 5
            // where 2 passed, and a flag that is not true or false each fail.
            Assert.True(LockChatFunctions.fnValidateLockChatEnterpriseConfiguration(JObject.Parse("{'L33F1':'true','L33F4':'" + KHelper.fnConvertToBase64ForUTF8("10") + "','L33F5':'" + KHelper.fnConvertToBase64ForUTF8(".pdf,.doc") + "','L33F9':'2','L33F10':'" + KHelper.fnConvertToBase64ForUTF8("example.com") + "'}"), out string strError), strError);
            Assert.False(LockChatFunctions.fnValidateLockChatEnterpriseConfiguration(JObject.Parse("{'L33F5':'" + KHelper.fnConvertToBase64ForUTF8("pdf") + "'}"), out strError));
            Assert.Equal("'File extension' must start with a '.'", strError);
            Assert.False(LockChatFunctions.fnValidateLockChatEnterpriseConfiguration(JObject.Parse("{'L33F9':'5'}"), out strError));
            Assert.False(LockChatFunctions.fnValidateLockChatEnterpriseConfiguration(JObject.Parse("{'L33F2':'maybe'}"), out strError));

            // Epoch seconds convert to a UTC DateTime, and converting the matching
            // unspecified-kind time back gives the same seconds as a string.
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 10, DateTimeKind.Utc), LockChatFunctions.fnGetDateTimeFromUnixEpoch(1704067210));
            Assert.Equal("1704067210", LockChatFunctions.fnGetDateTimeEpoch(new DateTime(2024, 1, 1, 0, 0, 10)));
            // Backslash, space, apostrophe and ampersand become a backslash and two hex digits,
            // and @ becomes an underscore; for example, a space turns into \20.
            Assert.Equal("a\\5cb\\20c_x.com", LockChatFunctions.fnGenerateJidFromEmail("a\\b c@x.com"));
            Assert.Equal("o\\27brien\\26co_x.com", LockChatFunctions.fnGenerateJidFromEmail("o'brien&co@x.com"));
        }

        /// <summary>
        /// Parses a string into a new XmlDocument; LoadXml throws on malformed input.
        /// </summary>
        private static XmlDocument fnLoad(string strXml)
        {
            XmlDocument objDoc = new XmlDocument();
            objDoc.LoadXml(strXml);
            return objDoc;
        }
    }
}
