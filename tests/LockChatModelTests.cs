/*
 * Tests the chat model types without a server. They cover JID parsing, escaping and comparison,
 * and group serialisation in its own XML form and in the server API form. They also cover the OTP
 * throttle replies, message preparation with packet expansion, the file logger and the lookup
 * cache. A message is prepared before use: Prepare encrypts the body, and both
 * GetSendMessagePayload and packet Expand work on that result. The cache test counts loader calls
 * to show which results are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KHelperFunctions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class LockChatModelTests
    {
        [Fact]
        public void JidsAreParsedEscapedAndCompared()
        {
            // A full JID splits at @ and / into local part, domain and resource; Bare is
            // local@domain, with case kept as given.
            LockChatJid objJid = new LockChatJid("Ann@Chat.Local/phone");
            Assert.Equal("Ann", objJid.Local);
            Assert.Equal("Chat.Local", objJid.Domain);
            Assert.Equal("phone", objJid.Resource);
            Assert.Equal("Ann@Chat.Local", objJid.Bare);

            // The true flag lower-cases the whole JID and escapes the node, so the apostrophe
            // becomes \27.
            LockChatJid objPrepped = new LockChatJid("O'Brien@Chat.Local/phone", true);
            Assert.Equal("o\\27brien@chat.local/phone", objPrepped.ToString());
            Assert.Equal("d'artagnan x", LockChatJid.UnescapeNode(LockChatJid.EscapeNode("d'artagnan x")));
            Assert.Equal("d\\27artagnan\\20x", LockChatJid.EscapeNode("d'artagnan x"));
            // A backslash sequence outside the escape set is left as it is on unescaping.
            Assert.Equal("a\\41b", LockChatJid.UnescapeNode("a\\41b"));

            // EqualsBare ignores the resource, while Equals compares it as well.
            Assert.True(new LockChatJid("ann@chat.local/a").EqualsBare(new LockChatJid("ann@chat.local/b")));
            Assert.False(new LockChatJid("ann@chat.local/a").Equals(new LockChatJid("ann@chat.local/b")));
            Assert.True(new LockChatJid("ann@chat.local/a").Equals(new LockChatJid("ann@chat.local/a")));
            Assert.Equal("bob@chat.local/pc", new LockChatJid("bob", "Chat.Local", "pc").ToString());
            // ann compares below bob, so the ordering follows the JID text.
            Assert.True(new LockChatJid("ann@chat.local").CompareTo(new LockChatJid("bob@chat.local")) < 0);
        }

        [Fact]
        public void GroupXmlRoundTripsInBothForms()
        {
            // The ampersand in the name and the markup in the public key check escaping in both
            // serialisations.
            LockChatGroup objGroup = new LockChatGroup { GroupID = "grp1", GroupName = "Team & Co", GroupDescription = "desc", Owner = "ann@chat.local", GroupPublicKey = "<RSAKeyValue><Modulus>AQAB</Modulus></RSAKeyValue>" };
            objGroup.Administrators.Add("ann@chat.local");
            objGroup.Members.AddRange(new[] { "bob@chat.local", "carl@chat.local" });

            LockChatGroup objCopy = new LockChatGroup();
            // GetXML and SetXML are the type's own pair, and name, members, owner and key all
            // survive the trip.
            Assert.True(objCopy.SetXML(objGroup.GetXML()));
            Assert.Equal("Team & Co", objCopy.GroupName);
            Assert.Equal(objGroup.Members, objCopy.Members);
            Assert.Equal("ann@chat.local", objCopy.Owner);
            Assert.Equal(objGroup.GroupPublicKey, objCopy.GroupPublicKey);

            string strApiXml = objGroup.GetXMLForAPI();
            // The API form puts GroupID in roomName and GroupName in naturalName, escapes & as
            // &amp;, and lists the owner under owners.
            Assert.StartsWith("<chatRoom><roomName>grp1</roomName><naturalName>Team &amp; Co</naturalName>", strApiXml);
            Assert.Contains("<owners><owner>ann@chat.local</owner></owners>", strApiXml);
            LockChatGroup objFromApi = new LockChatGroup();
            Assert.True(objFromApi.SetXMLFromAPI(strApiXml));
            Assert.Equal("grp1", objFromApi.GroupID);
            Assert.Equal("Team & Co", objFromApi.GroupName);
            // Reading the API form back fills Members and Administrators in the order they were
            // written.
            Assert.Equal(new[] { "bob@chat.local", "carl@chat.local" }, objFromApi.Members);
            Assert.Equal(new[] { "ann@chat.local" }, objFromApi.Administrators);
        }

        [Fact]
        public void OtpTransactionRepliesFollowTheThrottle()
        {
            LockChatOtpTransaction objFresh = new LockChatOtpTransaction();
            // A new transaction has no retry or verification time set, so both actions are
            // allowed.
            Assert.True(objFresh.fnCanSendOTP());
            Assert.True(objFresh.fnCanVerifyOTP());
            // Even so, the send reply for a fresh transaction is false with message code 2 and no
            // data.
            Assert.Equal("<gwp><result>false</result><message>2</message><data></data></gwp>", objFresh.fnGetReturnValueForClientForSendingOTP("LOGIN"));

            DateTime dtLater = new DateTime(2099, 1, 2, 3, 4, 5, 670);
            // Both next times are set far in the future, which blocks sending and verifying.
            LockChatOtpTransaction objWaiting = new LockChatOtpTransaction { NextRetry = dtLater, NextVerification = dtLater };
            Assert.False(objWaiting.fnCanSendOTP());
            Assert.False(objWaiting.fnCanVerifyOTP());
            // Code 3 carries the wait time as next_retry in year-month-day hours:minutes:seconds
            // form; the 670 milliseconds show as 67.
            Assert.Equal("<gwp><result>false</result><message>3</message><data><parameters><next_retry>2099-01-02 03:04:05:67</next_retry></parameters></data></gwp>", objWaiting.fnGetReturnValueForClientForSendingOTP("LOGIN"));
            Assert.Contains("<message>3</message><data><parameters><next_verification>2099-01-02 03:04:05:67", objWaiting.fnGetReturnValueForClientForVerifyingOTP());

            LockChatOtpTransaction objBlocked = new LockChatOtpTransaction { IsRequestorBlocked = true };
            Assert.False(objBlocked.fnCanSendOTP());
            // A blocked requester gets code 5 for forgot_password and code 8 for LOGIN, so the
            // reply depends on the purpose passed in.
            Assert.Contains("<message>5</message>", objBlocked.fnGetReturnValueForClientForSendingOTP("forgot_password"));
            Assert.Contains("<message>8</message>", objBlocked.fnGetReturnValueForClientForSendingOTP("LOGIN"));
            // The error flag alone is enough to stop verification.
            Assert.False(new LockChatOtpTransaction { Error = true }.fnCanVerifyOTP());
        }

        [Fact]
        public void MessagesArePreparedAndPacketsExpanded()
        {
            LockChatMessage objMessage = new LockChatMessage { To = "bob@chat.local", From = "ann@chat.local", ExecuteObject = LockChatExecuteObject.CHAT, ExecuteCommand = LockChatTaskType.MESSAGE, Body = "payload" };
            // A new message already has a 22-character Id before Prepare.
            Assert.Equal(22, objMessage.Id.Length);
            objMessage.Prepare();
            // Prepare puts Body into a JSON object under data, encrypts it with the IOSEXCHANGE
            // key, and stores the result back in Body.
            Assert.True(KSecure.SymmIOS.Decrypt(objMessage.Body, KSecure.Constants.IOSEXCHANGE, out string strJson));
            Assert.Equal("payload", (string)JObject.Parse(strJson)["data"]);
            // The send payload carries the Id, the encrypted Body and the To address as its one
            // recipient.
            Assert.Equal("<message><id>" + objMessage.Id + "</id><body>" + objMessage.Body + "</body><recipients><to>bob@chat.local</to></recipients></message>", objMessage.GetSendMessagePayload());

            LockChatPacket objPacket = new LockChatPacket { Stanza = objMessage.ToString() };
            // Expand decrypts the stanza body and exposes the execute object and command as text
            // in Object and Command.
            Assert.True(objPacket.Expand());
            Assert.Equal("CHAT", objPacket.Object);
            Assert.Equal("MESSAGE", objPacket.Command);
            // A chat message may raise an alert, while a handshake USER_OFFLINE packet below may
            // not.
            Assert.True(objPacket.CanSendAlert);

            objMessage = new LockChatMessage { ExecuteObject = LockChatExecuteObject.HANDSHAKE, ExecuteCommand = LockChatTaskType.USER_OFFLINE };
            objMessage.Prepare();
            objPacket = new LockChatPacket { Stanza = objMessage.ToString() };
            Assert.True(objPacket.Expand());
            Assert.False(objPacket.CanSendAlert);
            // A body that is not encrypted makes Expand return false.
            Assert.False(new LockChatPacket { Stanza = "<message><body>not encrypted</body></message>" }.Expand());
        }

        [Fact]
        public void LogMessagesAreWrittenToTheFile()
        {
            string strFile = Path.Combine(TestPaths.NewFolder("lclog"), "LockChat.log");
            // The second argument to InfoWithMessage appears at the end of the line as its last
            // folder name.
            LockChatFunctions.fnLog(LockChatLogMessage.InfoWithMessage("hello log", "C:\\sites\\SiteA"), strFile);
            LockChatFunctions.fnLog(LockChatLogMessage.WarningWithMessage("careful"), strFile);
            LockChatFunctions.fnLog(LockChatLogMessage.ExceptionWithClassAndFunction(new InvalidOperationException("boom", new Exception("inner")), "Cls", "Fn"), strFile);
            LockChatFunctions.fnLog(LockChatLogMessage.InfoWithMessage("not written"), "");

            string[] arrLines = File.ReadAllLines(strFile);
            // Each line holds a padded number, a timestamp with milliseconds after a colon, a
            // level padded to five characters, the message and then the site name.
            Assert.Matches(@"^\s*\d+ \d{4}-\d\d-\d\d \d\d:\d\d:\d\d:\d{3} Info  hello log\s+SiteA$", arrLines[0]);
            Assert.Contains("Warn  careful", arrLines[1]);
            string strAll = File.ReadAllText(strFile);
            Assert.Contains("Error", strAll);
            Assert.Contains("boom", strAll);
            Assert.Contains("inner", strAll);
            // An exception entry records the level Error, the outer and inner messages, and
            // class:function.
            Assert.Contains(" Cls:Fn", strAll);
        }

        [Fact]
        public void CacheContainerKeepsOnlyNonNullValues()
        {
            int nCalls = 0;
            // The comparer ignores case, so abc and ABC share one entry; the loader counts its
            // calls and returns null for none.
            LockChatCacheContainer<string, string> objCache = new LockChatCacheContainer<string, string>(StringComparer.OrdinalIgnoreCase, strKey => { nCalls++; return strKey == "none" ? null : strKey.ToUpper(); });
            Assert.Equal("ABC", objCache.GetUsingKey("abc"));
            Assert.Equal("ABC", objCache.GetUsingKey("ABC"));
            // The second lookup is served from the cache, so the loader has run once.
            Assert.Equal(1, nCalls);
            Assert.Null(objCache.GetUsingKey("none"));
            Assert.Null(objCache.GetUsingKey("none"));
            // A null result is not stored, so each lookup of none calls the loader again: 1 + 2 =
            // 3.
            Assert.Equal(3, nCalls);
        }
    }
}
