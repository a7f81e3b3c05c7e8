/*
 * Runs the chat functions against a chat server over its REST interface and its MySQL database,
 * and uses the test database for the backend's own tables. The constructor writes the chat
 * configuration and loads the site's chat details, which the room and message tests pass to the
 * functions. Results are checked in three ways: return values and error text, rows counted
 * directly in the server tables, and a record file of request bodies keyed by path. Random
 * suffixes on names keep repeated runs from colliding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using GXK;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Calls to the chat-server stand-in that .ci/run starts on https://127.0.0.1:19091.</summary>
    public class LockChatServerTests
    {
        /// <summary>
        /// Admin and Password log in as the server administrator; Secret is the shared-secret
        /// alternative, which some calls pass with an empty user and password instead.
        /// </summary>
        private const string Admin = "admin", Password = "adminpass", Secret = "sharedsecret";
        /// <summary>
        /// Each line of the record file holds a request path, a tab, then the body received.
        /// </summary>
        private const string RecordFile = TestPaths.Root + "/chat/messages.txt";
        private readonly KChatDetails m_objChat;

        public LockChatServerTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test; the
            // config is written before the chat details are loaded.
            LockChatSetup.WriteConfig();
            m_objChat = LockChatFunctions.fnGetChatDetailsForGivenSite();
        }

        /// <summary>
        /// Runs a scalar query on the chat server's database and converts the result to long; the
        /// using block closes the connection.
        /// </summary>
        private static long fnOpenfireCount(string strSql)
        {
            using (MySqlConnection objConnection = LockChatFunctions.fnGetOpenFireConnection())
                return Convert.ToInt64(new MySqlCommand(strSql, objConnection).ExecuteScalar());
        }

        private static string[] fnRecorded(string strPath)
        {
            // Keeps the lines that start with the path and a tab, and returns the rest of each
            // one; for messages/send, "messages/send\t<message>…" gives "<message>…". A missing
            // file gives an empty array.
            return File.Exists(RecordFile) ? File.ReadAllLines(RecordFile).Where(l => l.StartsWith(strPath + "\t")).Select(l => l.Substring(strPath.Length + 1)).ToArray() : new string[0];
        }

        [Fact]
        public void UsersAreCreatedCheckedLockedAndDeleted()
        {
            // Six hex characters from a new GUID make the address unique for each run.
            string strEmail = "chat.user" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            string strJid = LockChatFunctions.fnGenerateJidFromEmail(strEmail);
            // The arguments are the user, the REST base, the admin name and password, the shared
            // secret, then an out error; either the credential pair or the secret is filled in.
            Assert.False(LockChatFunctions.fnUserExists(strEmail, LockChatSetup.RestBase, Admin, Password, "", out string strError));
            Assert.True(LockChatFunctions.fnCreateUser(strEmail, "pw1", LockChatSetup.RestBase, Admin, Password, "", out strError), strError);
            // Creating the same user twice fails.
            Assert.False(LockChatFunctions.fnCreateUser(strEmail, "pw1", LockChatSetup.RestBase, Admin, Password, "", out strError));
            // The existence check also works with only the shared secret.
            Assert.True(LockChatFunctions.fnUserExists(strEmail, LockChatSetup.RestBase, "", "", Secret, out strError));
            // The base is also accepted without its trailing slash.
            Assert.True(LockChatFunctions.fnUpdateUser(strEmail, "pw2", LockChatSetup.RestBase.TrimEnd('/'), Admin, Password, "", out strError), strError);

            Dictionary<string, bool> dicStatus = new Dictionary<string, bool>();
            Assert.True(LockChatFunctions.fnLockUser(strEmail, LockChatSetup.RestBase, Admin, Password, "", out strError), strError);
            using (MySqlConnection objOpenfire = LockChatFunctions.fnGetOpenFireConnection())
                LockChatFunctions.fnGetLockChatUsersStatus("'" + strJid + "', 'nobody_example.com'", dicStatus, objOpenfire);
            Assert.False(dicStatus[strJid]);
            Assert.True(LockChatFunctions.fnUnlockUser(strEmail, LockChatSetup.RestBase, Admin, Password, "", out strError), strError);
            dicStatus.Clear();
            using (MySqlConnection objOpenfire = LockChatFunctions.fnGetOpenFireConnection())
                LockChatFunctions.fnGetLockChatUsersStatus(strJid, dicStatus, objOpenfire);
            Assert.Empty(dicStatus);

            Assert.True(LockChatFunctions.fnDeleteUser(strEmail, LockChatSetup.RestBase, Admin, Password, "", out strError), strError);
            Assert.False(LockChatFunctions.fnUserExists(strEmail, LockChatSetup.RestBase, Admin, Password, "", out strError));
            Assert.False(LockChatFunctions.fnLockUser(strEmail, LockChatSetup.RestBase, Admin, Password, "", out strError));
            // After deletion, locking fails and the error text is the HTTP status name NotFound.
            Assert.Equal("NotFound", strError);
        }

        [Fact]
        public void ServerCredentialsSessionsAndArchiveAreChecked()
        {
            // On success the out string carries the server's response, here a properties document,
            // not an error.
            Assert.True(LockChatFunctions.fnTestUrl(LockChatSetup.RestBase, Admin, Password, "", out string strError), strError);
            Assert.Contains("<properties>", strError);
            Assert.False(LockChatFunctions.fnTestUrl(LockChatSetup.RestBase, Admin, "wrong", "", out strError));
            // A wrong password fails with Unauthorized.
            Assert.Equal("Unauthorized", strError);
            // A base that nothing answers on makes the call fail.
            Assert.False(LockChatFunctions.fnTestUrl("127.0.0.1:9/plugins/restapi/v1/", Admin, Password, "", out strError));

            // A device of the user logs in at the chat server.
            using (WebClient objClient = new WebClient())
            {
                // The shared secret goes in the Authorization header as it is.
                objClient.Headers.Add("Authorization", Secret);
                // Posting a resource and host address registers a device session for session_user.
                objClient.UploadString("https://" + LockChatSetup.RestBase + "sessions/session_user", "{\"resource\":\"phone-1\",\"hostAddress\":\"10.1.2.3\"}");
            }
            // Resource matching ignores case, so PHONE-1 matches phone-1, but both the host
            // address and the resource have to match.
            Assert.True(LockChatFunctions.fnCheckUserSession("session_user", "PHONE-1", "10.1.2.3", LockChatSetup.RestBase, Admin, Password, ""));
            Assert.False(LockChatFunctions.fnCheckUserSession("session_user", "phone-1", "10.9.9.9", LockChatSetup.RestBase, Admin, Password, ""));
            Assert.False(LockChatFunctions.fnCheckUserSession("session_user", "laptop", "10.1.2.3", LockChatSetup.RestBase, Admin, Password, ""));

            using (MySqlConnection objOpenfire = LockChatFunctions.fnGetOpenFireConnection())
                new MySqlCommand("DELETE FROM ofmessagearchive; INSERT INTO ofmessagearchive (conversationID, fromJID, toJID, sentDate) VALUES (1, 'arch@chat', 'x@chat', 1), (1, 'x@chat', 'arch@chat', 2), (2, 'y@chat', 'z@chat', 3)", objOpenfire).ExecuteNonQuery();
            Assert.True(LockChatFunctions.fnDeleteArchivedMessages("arch@chat"));
            // Deleting for arch@chat removes both rows of its conversation and leaves the other,
            // so one row remains.
            Assert.Equal(1, fnOpenfireCount("SELECT count(*) FROM ofmessagearchive"));
        }

        [Fact]
        public void RoomsAreCreatedReadAndUpdated()
        {
            string strRoom = "room" + Guid.NewGuid().ToString("N").Substring(0, 8);
            LockChatGroup objGroup = new LockChatGroup { GroupID = strRoom, GroupName = "Planning", GroupDescription = "Q3", Owner = "ann_example.com@chat.test.local" };
            objGroup.Members.Add("bob_example.com@chat.test.local");
            Assert.False(LockChatFunctions.fnGroupExists(strRoom, m_objChat, ""));
            Assert.True(LockChatFunctions.fnCreateRoom(objGroup, m_objChat, out string strError), strError);
            // Room lookup ignores case, so the upper-cased name is found.
            Assert.True(LockChatFunctions.fnGroupExists(strRoom.ToUpper(), m_objChat, ""));
            // The row count confirms that the room name and the natural name reached the server's
            // room table.
            Assert.Equal(1, fnOpenfireCount("SELECT count(*) FROM ofmucroom WHERE name='" + strRoom + "' AND naturalName='Planning'"));

            objGroup.GroupName = "Planning 2";
            objGroup.Members.Add("carl_example.com@chat.test.local");
            // The update sends the whole group, so both the new name and the added member show up
            // when read back.
            Assert.True(LockChatFunctions.fnUpdateRoom(objGroup, m_objChat, out strError), strError);
            LockChatGroup objRead = LockChatFunctions.fnGetGroupInformation(strRoom, m_objChat, "", out strError);
            Assert.Equal("", strError);
            Assert.Equal("Planning 2", objRead.GroupName);
            // There are two members: the one added at creation and the one added before the
            // update.
            Assert.Equal(2, objRead.Members.Count);
            Assert.Contains("<naturalName>Planning 2</naturalName>", LockChatFunctions.fnGetGroupInformationAsXML(strRoom, m_objChat, "", out strError));
            // For an unknown room the XML call returns the text NotFound, while the object call
            // returns null.
            Assert.Equal("NotFound", LockChatFunctions.fnGetGroupInformationAsXML("no-such-room", m_objChat, "", out strError));
            Assert.Null(LockChatFunctions.fnGetGroupInformation("no-such-room", m_objChat, "", out strError));

            KeyValuePair<string, string> objGroupKeys = LockChatSetup.KeyPair();
            // Seals the Base64 image bytes for the room name with the pair's Value; restoring with
            // the room name and the pair's Key gives the same bytes back.
            string strAvatarGxk = LockChatFunctions.fnCreateGroupAvatarGXK(strRoom, objGroupKeys.Value, Convert.ToBase64String(new byte[] { 7, 8, 9 }), "");
            GXKFile objAvatar = new GXKFile { InputData = Convert.FromBase64String(strAvatarGxk) };
            Assert.Equal(0, objAvatar.fnRestoreFromBuffer(strRoom, objGroupKeys.Key));
            Assert.Equal(new byte[] { 7, 8, 9 }, objAvatar.OutputData);
            // Empty image data gives an empty string instead of a container.
            Assert.Equal("", LockChatFunctions.fnCreateGroupAvatarGXK(strRoom, objGroupKeys.Value, "", ""));
        }

        [Fact]
        public void MessagesAreQueuedStoredAndDelivered()
        {
            // Both tables are cleared so the lookups below see only this test's rows.
            TestDb.Execute("DELETE FROM offline_lc");
            TestDb.Execute("DELETE FROM lockchat_tasks WHERE task_type='RECORD_MESSAGE'");
            LockChatMessage objMessage = new LockChatMessage { From = "ann_example.com@chat.test.local", To = "bob_example.com@chat.test.local", ExecuteObject = LockChatExecuteObject.CHAT, ExecuteCommand = LockChatTaskType.MESSAGE, Body = "hi" };
            objMessage.Prepare();
            // Sending posts the payload to messages/send, stores an offline row for the recipient,
            // and queues a RECORD_MESSAGE task that mentions the message Id.
            Assert.True(LockChatFunctions.fnSendMessage(m_objChat, objMessage, ""));
            Assert.Contains(objMessage.GetSendMessagePayload(), fnRecorded("messages/send"));
            // The offline row keeps the recipient without the chat domain.
            Assert.Equal("bob_example.com", TestDb.Scalar("SELECT jid_to FROM offline_lc WHERE message_id=@p0", objMessage.Id));
            Assert.Equal(1L, Convert.ToInt64(TestDb.Scalar("SELECT count(*) FROM lockchat_tasks WHERE task_type='RECORD_MESSAGE' AND task_data LIKE @p0", "%" + objMessage.Id + "%")));

            XmlDocument objDoc = new XmlDocument();
            // The message is addressed to the server domain, and its addresses block lists the
            // real recipients; forwarding stores one offline row per address.
            objDoc.LoadXml("<message xmlns=\"jabber:client\" id=\"fw-1\" to=\"chat.test.local\" from=\"ann_example.com@chat.test.local\"><body>x</body><addresses xmlns=\"http://jabber.org/protocol/address\"><address type=\"to\" jid=\"bob_example.com@chat.test.local\"/><address type=\"to\" jid=\"carl_example.com@chat.test.local\"/></addresses></message>");
            Assert.True(LockChatFunctions.fnForwardMessage(m_objChat, objDoc.DocumentElement, ""));
            Assert.Equal(new[] { "bob_example.com", "carl_example.com" }, TestDb.Column("SELECT jid_to FROM offline_lc WHERE message_id='fw-1' ORDER BY jid_to"));
            // The forward request carries the whole stanza as UTF-8 Base64 inside fwd/message.
            Assert.Contains("<fwd><message>" + KHelper.fnConvertToBase64ForUTF8(objDoc.DocumentElement.OuterXml) + "</message></fwd>", fnRecorded("messages/forward"));

            // Without an addresses block, the to attribute gives the only recipient.
            objDoc.LoadXml("<message xmlns=\"jabber:client\" id=\"fw-2\" to=\"dan_example.com@chat.test.local\" from=\"ann_example.com@chat.test.local\"><body>y</body></message>");
            Assert.True(LockChatFunctions.fnForwardMessage(m_objChat, objDoc.DocumentElement, ""));
            Assert.Equal(new[] { "dan_example.com" }, TestDb.Column("SELECT jid_to FROM offline_lc WHERE message_id='fw-2'"));

            // A broadcast posts the stanza unchanged to messages/users.
            Assert.True(LockChatFunctions.fnSendBroadcastMessage("<message><body>all hands</body></message>", LockChatSetup.RestBase, Admin, Password, "", out string strError), strError);
            Assert.Contains("<message><body>all hands</body></message>", fnRecorded("messages/users"));
            // The broadcast fails with a wrong password.
            Assert.False(LockChatFunctions.fnSendBroadcastMessage("<message/>", LockChatSetup.RestBase, Admin, "wrong", "", out strError));
        }

        [Fact]
        public void OfflineStoreTakesIdsAndFindsStoredPackets()
        {
            // The table name comes back in the case the database stores it, and an unknown name
            // comes back unchanged.
            Assert.Equal("ofoffline", LockChatFunctions.fnGetTableNameAsFound("OFOFFLINE", ""));
            Assert.Equal("nosuchtable", LockChatFunctions.fnGetTableNameAsFound("nosuchtable", ""));
            using (MySqlConnection objOpenfire = LockChatFunctions.fnGetOpenFireConnection())
            {
                new MySqlCommand("DELETE FROM ofoffline", objOpenfire).ExecuteNonQuery();
                // Successive calls hand out consecutive ids, so the second is the first plus one.
                long nFirst = LockChatFunctions.fnGetOpenfireOfflineID(objOpenfire, "");
                long nSecond = LockChatFunctions.fnGetOpenfireOfflineID(objOpenfire, "");
                Assert.Equal(nFirst + 1, nSecond);

                string strStanza = "<message id=\"off-77\" to=\"bob_example.com@chat.test.local\"><body>z</body></message>";
                LockChatPacket objPacket = new LockChatPacket { JidTo = "bob_example.com", Stanza = strStanza, MessageId = "off-77", MessageSize = strStanza.Length, CreationDate = new DateTime(2024, 6, 1, 12, 0, 0) };
                // The packet is inserted under the id just taken.
                Assert.True(LockChatFunctions.fnInsertIntoOpenfireOffline(objPacket, nSecond, "", objOpenfire));
                // A match returns the stored creation date, and a different message id gives
                // DateTime.MinValue.
                Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), LockChatFunctions.fnExistsInOpenfireOffline(objPacket, "", objOpenfire));
                objPacket.MessageId = "other";
                Assert.Equal(DateTime.MinValue, LockChatFunctions.fnExistsInOpenfireOffline(objPacket, "", objOpenfire));
            }
        }

        [Fact]
        public void SignInSetUpUpdatesOrCreatesTheUserAndReturnsItsConfig()
        {
            // The pair's Value seals data for an email, and its Key opens it again, as the restore
            // calls below show.
            KeyValuePair<string, string> objKeys = LockChatSetup.KeyPair();
            string strEmail = "jid" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            string strJid = LockChatFunctions.fnGenerateJidFromEmail(strEmail);
            // The config names the chat server, the JID, the admin credentials and the REST base,
            // plus lic and groups sections that come back in the reply.
            string strConfig = "<config><chat_details><server>chat.test.local</server><jid>" + strJid + "</jid><admin>" + Admin + "</admin><adminp>" + Password + "</adminp><rest_url>" + LockChatSetup.RestBase + "</rest_url></chat_details>" +
                "<lic><lm>10</lm><lmc>1</lmc><lmcsc>0</lmcsc></lic><groups><cg><g>sales</g></cg><hg><g>hq</g></hg></groups></config>";
            // The config is sealed for the email and wrapped in the gwp/data/emaillist/lc_config
            // path that is passed to the function.
            string strSource = "<gwp><data><emaillist><lc_config>" + LockChatSetup.Gxk(Encoding.UTF8.GetBytes(strConfig), new KeyValuePair<string, string>(strEmail, objKeys.Value)) + "</lc_config></emaillist></data></gwp>";

            // Unknown at the chat server: created.
            Assert.True(LockChatFunctions.fnManageJIDAuthentication(strSource, strEmail, objKeys.Key, out string strChatXml, out string strError), strError);
            // The first call created the user at the server, and its reply comes back sealed for
            // the same email.
            Assert.True(LockChatFunctions.fnUserExists(strEmail, LockChatSetup.RestBase, Admin, Password, "", out strError));
            GXKFile objReply = new GXKFile { InputData = Convert.FromBase64String(strChatXml) };
            Assert.Equal(0, objReply.fnRestoreFromBuffer(strEmail, objKeys.Key));
            XmlDocument objReplyXml = new XmlDocument();
            objReplyXml.LoadXml(Encoding.UTF8.GetString(objReply.OutputData));
            Assert.Equal(strJid, objReplyXml.SelectSingleNode("config/chat_details/jid").InnerText);
            string strFirstPassword = objReplyXml.SelectSingleNode("config/chat_details/pwd").InnerText;
            // The reply carries a fresh chat password of 20 characters.
            Assert.Equal(20, strFirstPassword.Length);
            // The groups from the source config are passed through to the reply.
            Assert.Equal("hq", objReplyXml.SelectSingleNode("config/groups/hg/g").InnerText);

            // Known: updated with a new password.
            Assert.True(LockChatFunctions.fnManageJIDAuthentication(strSource, strEmail, objKeys.Key, out strChatXml, out strError), strError);
            objReply = new GXKFile { InputData = Convert.FromBase64String(strChatXml) };
            objReply.fnRestoreFromBuffer(strEmail, objKeys.Key);
            // The second run sets a new password, so the first one is absent from the reply.
            Assert.DoesNotContain(strFirstPassword, Encoding.UTF8.GetString(objReply.OutputData));

            // A key from another pair cannot open the source, and the error begins with the
            // decrypt failure text.
            Assert.False(LockChatFunctions.fnManageJIDAuthentication(strSource, strEmail, LockChatSetup.KeyPair().Key, out strChatXml, out strError));
            Assert.StartsWith("Failed to decrypt secured data", strError);
        }
    }
}
