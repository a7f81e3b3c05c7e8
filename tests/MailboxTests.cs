/*
 * Exercises MailboxManager's file-based mail store, with each test working in its own folder from
 * TestPaths.NewFolder. The tests cover delivery of GWAEntry records into per-user inbox,
 * sent-items, GDPR and ADD lists; read and notified marks and the Statistics counters; removal and
 * revocation; the contacts cache; import of a secured GXK container; and the serialisation and XSS
 * helpers. fnEntry builds the entries, and its day number sets DateCreated, which drives the
 * newest-first order that most assertions check through fnIds. The hybrid and S3 tests also use
 * the MySQL test database through TestDb, and the hybrid test first clears its own rows so it can
 * be rerun.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GXK;
using KHelperFunctions;
using MailboxManager;
using QuatefenCore;
using Xunit;
using Mailbox = MailboxManager.MailboxManager;

namespace Backend.Tests
{
    public class MailboxTests
    {
        /// <summary>
        /// Every entry is dated 10:00 on the given day of January 2024, has type "local", and has a
        /// path made of the sender and the gxkid. Tests that need other values change the returned
        /// object.
        /// </summary>
        private static GWAEntry fnEntry(string strFrom, string strRecipients, string strGxkid, int nDay, string strSubject = "Subject")
        {
            return new GWAEntry { From = strFrom, Recipients = strRecipients, gxkid = strGxkid, Subject = strSubject, DateCreated = new DateTime(2024, 1, nDay, 10, 0, 0), strPath = strFrom + "/" + strGxkid + ".gxk", strType = "local" };
        }

        private static List<string> fnIds(List<GWAEntry> lstEntries)
        {
            return lstEntries.Select(e => e.gxkid).ToList();
        }

        [Fact]
        public void LocalDeliveryWritesSentInboxAndStatistics()
        {
            string strRoot = TestPaths.NewFolder("mailbox-local");
            Mailbox objMailbox = new Mailbox();
            // Recipients are split on ';' with surrounding spaces allowed, so g1 reaches both bob
            // and carl. The second argument to Assert.True is the failure message, so strError is
            // shown if delivery fails.
            Assert.True(objMailbox.writeGWAEntry(fnEntry("ann@example.com", "bob@example.com; carl@example.com", "g1", 1), strRoot), objMailbox.strError);
            // The subject carries an event-handler attribute and an upper-case closing script tag;
            // the inbox check below expects only "<b>Hi</b>" to remain.
            Assert.True(objMailbox.writeGWAEntry(fnEntry("ann@example.com", "bob@example.com", "g2", 3, "<b onclick='x()'>Hi</b><script>alert(1)</SCRIPT>"), strRoot), objMailbox.strError);
            // "G2" differs from the earlier "g2" only in case. The write still reports success,
            // but the inbox ends with three entries and keeps the first subject, so the second
            // write is treated as the same message.
            Assert.True(objMailbox.writeGWAEntry(fnEntry("ann@example.com", "bob@example.com", "G2", 3), strRoot));
            Assert.True(objMailbox.writeGWAEntry(fnEntry("dan@example.com", "bob@example.com", "g3", 2), strRoot));

            List<GWAEntry> lstInbox = objMailbox.readInbox("bob@example.com", strRoot);
            // The order is newest DateCreated first: g2 (day 3), then g3 (day 2), then g1 (day 1).
            Assert.Equal(new List<string> { "g2", "g3", "g1" }, fnIds(lstInbox));
            Assert.Equal("<b>Hi</b>", lstInbox[0].Subject);
            // ann's sent items hold only her own messages; g3 was sent by dan.
            Assert.Equal(new List<string> { "g2", "g1" }, fnIds(objMailbox.readSentItems("ann@example.com", strRoot)));
            Assert.Equal(new List<string> { "g1" }, fnIds(objMailbox.readInbox("carl@example.com", strRoot)));
            // The inbox file on disk is not expected to contain the text "gwalist".
            Assert.DoesNotContain("gwalist", File.ReadAllText(Path.Combine(strRoot, "bob@example.com", "inbox.dat")));

            // All three inbox entries are unread, so the new count equals the total. ann's sent
            // count of 2 is g1 and g2.
            Statistics objStats = objMailbox.fnGetStatistics("bob@example.com", strRoot);
            Assert.Equal(3, objStats.nTotalInboxEmails);
            Assert.Equal(3, objStats.nNewInboxEmails);
            Assert.Equal(2, objMailbox.fnGetStatistics("ann@example.com", strRoot).nTotalSentItemsEmails);

            // An inbox that cannot be written fails the delivery.
            Directory.CreateDirectory(Path.Combine(strRoot, "erin@example.com", "inbox.dat"));
            Assert.False(objMailbox.writeGWAEntry(fnEntry("ann@example.com", "erin@example.com", "g4", 4), strRoot));
        }

        [Fact]
        public void OnSentAndOnInboxWriteOneSideEach()
        {
            string strRoot = TestPaths.NewFolder("mailbox-sides");
            Mailbox objMailbox = new Mailbox();
            // Recipients here are comma-separated, and the entry has a cloud type and a path
            // unrelated to its sender.
            GWAEntry objEntry = fnEntry("ann@example.com", "bob@example.com,carl@example.com", "c1", 5);
            objEntry.strType = "cloud";
            objEntry.strPath = "elsewhere/c1.gxk";
            // Each call writes one mailbox only, either the named sender's sent items or the named
            // recipient's inbox, whatever other recipients the entry lists.
            Assert.True(objMailbox.writeGWAEntryOnSent("ann@example.com", objEntry, strRoot));
            Assert.True(objMailbox.writeGWAEntryOnInbox("carl@example.com", objEntry, strRoot));

            GWAEntry objSent = objMailbox.readSentItems("ann@example.com", strRoot).Single();
            // The stored sent path is rebuilt as sender/Emails/gxkid.gxk, replacing the path the
            // caller set, while the cloud type is kept.
            Assert.Equal("ann@example.com/Emails/c1.gxk", objSent.strPath);
            Assert.Equal("cloud", objSent.strType);
            Assert.Equal("c1", objMailbox.readInbox("carl@example.com", strRoot).Single().gxkid);
            // bob is listed in Recipients, but no inbox write was made for him, so his inbox is
            // empty.
            Assert.Empty(objMailbox.readInbox("bob@example.com", strRoot));

            // Another sender's copy goes to that sender's own sent items.
            Assert.True(objMailbox.writeGWAEntryOnSent("bob@example.com", fnEntry("ann@example.com", "carl@example.com", "c2", 6), strRoot));
            Assert.Equal("c1", objMailbox.readSentItems("ann@example.com", strRoot).Single().gxkid);
            Assert.Equal("c2", objMailbox.readSentItems("bob@example.com", strRoot).Single().gxkid);
        }

        [Fact]
        public void HybridCheckQueuesHybridRecipientsAndDeliversLocalOnes()
        {
            string strRoot = TestPaths.NewFolder("mailbox-hybrid");
            // keysdata and domain_uploads rows from earlier runs are removed so that the
            // single-row check on domain_uploads below still holds. The user_master and
            // onsite_configuration rows are inserted again on each run.
            TestDb.Execute("DELETE FROM keysdata WHERE email LIKE '%@hybrid.example' OR email LIKE '%@local.example'");
            TestDb.Execute("DELETE FROM domain_uploads WHERE domain='hybrid.example'");
            // The value returned by each insert is passed on as the corporate id. Only the hybrid
            // corporate gets a hybrid point URL.
            long nHybridCorp = TestDb.Execute("INSERT INTO user_master (loginid, ishybrid) VALUES ('admin@hybrid.example', 1)");
            long nLocalCorp = TestDb.Execute("INSERT INTO user_master (loginid, ishybrid) VALUES ('admin@local.example', 0)");
            TestDb.Execute("INSERT INTO onsite_configuration (user_master_id, hybrid_point_url) VALUES (@p0, 'https://hybrid.example/point')", nHybridCorp);
            // eve belongs to the hybrid corporate with invited_mode 0, and fay belongs to the
            // local one with invited_mode 1.
            TestDb.Execute("INSERT INTO keysdata (email, corporate_id, invited_mode) VALUES ('eve@hybrid.example', @p0, 0), ('fay@local.example', @p1, 1)", nHybridCorp, nLocalCorp);

            Mailbox objMailbox = new Mailbox();
            // Two separate connections are passed, one as the mail database and one as the main
            // database.
            using (var objMailDb = TestDb.Open())
            using (var objMainDb = TestDb.Open())
                Assert.True(objMailbox.writeGWAEntryWithHybridCheck(fnEntry("ann@local.example", "nobody;eve@hybrid.example;fay@local.example", "h1", 7, "Contrat signé – Q3"), strRoot, objMailDb, objMainDb), objMailbox.strError);

            // fay gets a local inbox entry and ann a sent entry. eve gets no local inbox entry;
            // instead, exactly one domain_uploads row is queued for her domain.
            Assert.Equal("h1", objMailbox.readInbox("fay@local.example", strRoot).Single().gxkid);
            Assert.Empty(objMailbox.readInbox("eve@hybrid.example", strRoot));
            Assert.Equal("h1", objMailbox.readSentItems("ann@local.example", strRoot).Single().gxkid);
            using (var objConnection = TestDb.Open())
            {
                var objReader = new MySql.Data.MySqlClient.MySqlCommand("SELECT gwaentry, email, status, hybrid_point_url FROM domain_uploads WHERE domain='hybrid.example'", objConnection).ExecuteReader();
                Assert.True(objReader.Read());
                GWAEntry objQueued = new GWAEntry();
                // The gwaentry column holds the entry's XML as base64 of its UTF-8 bytes. Decoding
                // it and calling setXML rebuilds the entry, and the accented subject must come
                // through intact.
                objQueued.setXML(KHelper.fnConvertFromBase64ForUTF8(objReader.GetString(0)));
                Assert.Equal("h1", objQueued.gxkid);
                Assert.Equal("Contrat signé – Q3", objQueued.Subject);
                Assert.Equal("eve@hybrid.example", objReader.GetString(1));
                // The queued row starts at status 0 and carries the URL set in
                // onsite_configuration for the hybrid corporate.
                Assert.Equal(0, objReader.GetInt32(2));
                Assert.Equal("https://hybrid.example/point", objReader.GetString(3));
                Assert.False(objReader.Read());
            }
            using (var objConnection = TestDb.Open())
                Assert.Equal(2, Convert.ToInt32(new MySql.Data.MySqlClient.MySqlCommand("SELECT invited_mode FROM keysdata WHERE email='fay@local.example'", objConnection).ExecuteScalar()));
        }

        [Fact]
        public void ReadStateAndCountersFollowTheMarks()
        {
            string strRoot = TestPaths.NewFolder("mailbox-read");
            Mailbox objMailbox = new Mailbox();
            objMailbox.writeGWAEntry(fnEntry("ann@example.com", "bob@example.com", "r1", 1), strRoot);
            objMailbox.writeGWAEntry(fnEntry("ann@example.com", "bob@example.com", "r2", 2), strRoot);

            // r1 is marked read twice, once upper-cased as "R1", and exactly one of the two
            // messages must still count as new.
            objMailbox.fnSetEmailRead("bob@example.com", strRoot, "R1");
            objMailbox.fnSetEmailRead("bob@example.com", strRoot, "r1");
            Statistics objStats = objMailbox.fnGetStatistics("bob@example.com", strRoot);
            Assert.Equal(1, objStats.nNewInboxEmails);
            Assert.True(objMailbox.readInbox("bob@example.com", strRoot).Single(e => e.gxkid == "r1").bRead);
            Assert.False(objMailbox.readInbox("bob@example.com", strRoot).Single(e => e.gxkid == "r2").bRead);

            // Once r3 arrives and r1 is marked unread again, all three messages count as new.
            objMailbox.writeGWAEntry(fnEntry("ann@example.com", "bob@example.com", "r3", 3), strRoot);
            objMailbox.fnSetEmailUnRead("bob@example.com", strRoot, "r1");
            Assert.Equal(3, objMailbox.fnGetStatistics("bob@example.com", strRoot).nNewInboxEmails);
            Assert.False(objMailbox.readInbox("bob@example.com", strRoot).Single(e => e.gxkid == "r1").bRead);

            // Notifying r2 twice lists it only once.
            objMailbox.fnSetEmailNotified("bob@example.com", strRoot, "r2");
            objMailbox.fnSetEmailNotified("bob@example.com", strRoot, "r2");
            Assert.Equal(new List<string> { "r2" }, objMailbox.fnGetStatistics("bob@example.com", strRoot).lstNotifiedGXK);
        }

        [Fact]
        public void ItemsAreRemovedAndRevoked()
        {
            string strRoot = TestPaths.NewFolder("mailbox-remove");
            Mailbox objMailbox = new Mailbox();
            // m1 to m4 are dated days 1 to 4, so later lists run m4 first.
            for (int i = 1; i <= 4; i++)
                objMailbox.writeGWAEntry(fnEntry("ann@example.com", "bob@example.com", "m" + i, i), strRoot);
            objMailbox.fnSetEmailRead("bob@example.com", strRoot, "m1");

            // Removal matches "M1" to m1. A second removal of the item, now gone, returns false.
            Assert.True(objMailbox.removeItem("bob@example.com", strRoot, "M1", "INBOX"));
            Assert.False(objMailbox.removeItem("bob@example.com", strRoot, "m1", "INBOX"));
            // Removing an inbox item also drops its read mark from the statistics.
            Assert.DoesNotContain("m1", objMailbox.fnGetStatistics("bob@example.com", strRoot).lstReadGXK);
            Assert.True(objMailbox.removeMultipleItems("bob@example.com", strRoot, new List<string> { "m2", "m4" }, "INBOX"));
            Assert.Equal(new List<string> { "m3" }, fnIds(objMailbox.readInbox("bob@example.com", strRoot)));
            // Removing bob's inbox items left ann's sent items intact, and removing from her
            // SENTITEMS touches only her list, so m3 is the only entry gone from it.
            Assert.True(objMailbox.removeMultipleItems("ann@example.com", strRoot, new List<string> { "m3" }, "SENTITEMS"));
            Assert.Equal(new List<string> { "m4", "m2", "m1" }, fnIds(objMailbox.readSentItems("ann@example.com", strRoot)));

            // Revocation flags the sent entry with bRevoked instead of deleting it, and only m2 is
            // flagged.
            Assert.True(objMailbox.revokeItem("ann@example.com", strRoot, "m2"));
            Assert.Equal(new List<string> { "m2" }, objMailbox.readSentItems("ann@example.com", strRoot).Where(e => e.bRevoked).Select(e => e.gxkid).ToList());
        }

        [Fact]
        public void ContactsCacheKeepsEachAddressOnce()
        {
            string strRoot = TestPaths.NewFolder("mailbox-contacts");
            Mailbox objMailbox = new Mailbox();
            objMailbox.fnUpdateContactsCache("ann@example.com", strRoot, "Bob@example.com; carl@example.com");
            objMailbox.fnUpdateContactsCache("ann@example.com", strRoot, "bob@example.com|dan@example.com");
            // The cache comes back as single-quoted, comma-joined, lower-case addresses in
            // first-seen order. A user with no cache gets an empty string.
            Assert.Equal("'bob@example.com','carl@example.com','dan@example.com'", objMailbox.fnGetContactsList("ann@example.com", strRoot));
            Assert.Equal("", objMailbox.fnGetContactsList("nobody@example.com", strRoot));
        }

        [Fact]
        public void GDPRMailIsWrittenAndRead()
        {
            string strRoot = TestPaths.NewFolder("mailbox-gdpr");
            Mailbox objMailbox = new Mailbox();
            objMailbox.writeGWAEntry(fnEntry("subject@example.com", "bob@example.com", "s1", 1), strRoot);
            Assert.True(objMailbox.writeGWAEntryOnGDPR("ann@example.com", "subject@example.com", fnEntry("ann@example.com", "subject@example.com", "d1", 1), strRoot));
            Assert.True(objMailbox.writeGWAEntryOnGDPR("ann@example.com", "subject@example.com", fnEntry("ann@example.com", "subject@example.com", "d2", 2), strRoot));
            // d2 is written a second time; every call succeeds, yet d2 is listed once.
            Assert.True(objMailbox.writeGWAEntryOnGDPR("ann@example.com", "subject@example.com", fnEntry("ann@example.com", "subject@example.com", "d2", 2), strRoot));
            // readGDPRItems and readGDPREmail both list the subject's GDPR entries newest first.
            Assert.Equal(new List<string> { "d2", "d1" }, fnIds(objMailbox.readGDPRItems("subject@example.com", strRoot)));
            Assert.Equal(new List<string> { "d2", "d1" }, fnIds(objMailbox.readGDPREmail("subject@example.com", strRoot)));
            Assert.Empty(objMailbox.readGDPREmail("other@example.com", strRoot));
            // GDPR entries do not add to the sent-items count, which stays at s1 alone.
            Assert.Equal(1, objMailbox.fnGetStatistics("subject@example.com", strRoot).nTotalSentItemsEmails);

            Assert.True(objMailbox.writeGWAEntryOnGDPR("ann@example.com", "new@example.com", fnEntry("ann@example.com", "new@example.com", "g1", 1), strRoot));
            objMailbox.fnSetEmailRead("new@example.com", strRoot, "g1");
            Assert.True(objMailbox.readGDPREmail("new@example.com", strRoot).Single().bRead);
        }

        [Fact]
        public void ADDEntriesAreWrittenOnceAndReadNewestFirst()
        {
            string strRoot = TestPaths.NewFolder("mailbox-add");
            Mailbox objMailbox = new Mailbox();
            Assert.True(objMailbox.writeAddEntry("ann@example.com", new ADDEntry { gxkid = "a1", DateCreated = new DateTime(2024, 3, 1) }, strRoot));
            Assert.True(objMailbox.writeAddEntry("ann@example.com", new ADDEntry { gxkid = "a2", DateCreated = new DateTime(2024, 3, 2) }, strRoot));
            // A1 repeats a1 in another case with a later date, and the call still succeeds. Had
            // the repeat added an entry or moved a1 to 3 March, a1 would be listed first. Instead
            // a2 (2 March) leads and a1 keeps its place.
            Assert.True(objMailbox.writeAddEntry("ann@example.com", new ADDEntry { gxkid = "A1", DateCreated = new DateTime(2024, 3, 3) }, strRoot));
            List<ADDEntry> lstEntries = objMailbox.readADDEntry("ann@example.com", strRoot);
            Assert.Equal(new[] { "a2", "a1" }, lstEntries.Select(e => e.gxkid));
            Assert.Equal(new DateTime(2024, 3, 2), lstEntries[0].DateCreated);
        }

        [Fact]
        public void ImportFromS3DeliversTheContainer()
        {
            string strRoot = TestPaths.NewFolder("mailbox-s3");
            // The container is placed under the bucket name and then the key's folders, so it
            // matches the object key passed to writeGWAEntryFromS3 below.
            string strBucket = Path.Combine(TestPaths.NewFolder("s3"), "mailbucket", "owner@example.com", "Emails");
            Directory.CreateDirectory(strBucket);
            GXKFile objGxk = new GXKFile { InputData = Encoding.UTF8.GetBytes("message body") };
            // The document's name becomes the subject of the imported entry.
            objGxk.fnAddDocument(new SecuredDocument { Type = GXKFILETYPE.NORMAL, Name = "Quarterly report" });
            foreach (string strUser in new[] { "owner@example.com", "bob@example.com", "carl@example.com" })
                using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider(1024))
                    objGxk.fnAddUser(new QuatefenUser { EmailId = strUser, AsymmKey = objRsa.ToXmlString(false), Owner = strUser.StartsWith("owner") });
            // fnSecureBuffer must return 0 before OutputData is written to disk as the container
            // file.
            Assert.Equal(0, objGxk.fnSecureBuffer());
            File.WriteAllBytes(Path.Combine(strBucket, "msg.42.gxk"), objGxk.OutputData);

            Mailbox objMailbox = new Mailbox();
            string strTemp = Path.Combine(strRoot, "download.gxk");
            using (var objMailDb = TestDb.Open())
            using (var objMainDb = TestDb.Open())
            {
                // strTemp is the local download path, and it must not remain after either call,
                // whether the call succeeds or fails.
                Assert.True(objMailbox.writeGWAEntryFromS3("owner@example.com/Emails/msg.42.gxk", "key", "secret", "mailbucket", "eu-west-1", strTemp, new DateTime(2024, 6, 1), strRoot, objMailDb, objMainDb), objMailbox.strError);
                // A key that names no object returns false.
                Assert.False(objMailbox.writeGWAEntryFromS3("owner@example.com/Emails/none.gxk", "key", "secret", "mailbucket", "eu-west-1", strTemp, new DateTime(2024, 6, 1), strRoot, objMailDb, objMainDb));
            }
            Assert.False(File.Exists(strTemp));

            GWAEntry objSent = objMailbox.readSentItems("owner@example.com", strRoot).Single();
            // The gxkid is the file name without its final ".gxk", so "msg.42" keeps its inner
            // dot.
            Assert.Equal("msg.42", objSent.gxkid);
            Assert.Equal("Quarterly report", objSent.Subject);
            Assert.Equal("cloud", objSent.strType);
            // Recipients lists every container user, owner included, joined by ';' in the order
            // they were added. The owner gets the sent entry, and each other user gets an inbox
            // entry whose path is the object key.
            Assert.Equal("owner@example.com;bob@example.com;carl@example.com", objSent.Recipients);
            Assert.Equal("msg.42", objMailbox.readInbox("bob@example.com", strRoot).Single().gxkid);
            Assert.Equal("owner@example.com/Emails/msg.42.gxk", objMailbox.readInbox("carl@example.com", strRoot).Single().strPath);
        }

        [Fact]
        public void SerialisationRoundTripsAndXSSIsRemoved()
        {
            Statistics objStats = new Statistics { nTotalInboxEmails = 4 };
            objStats.lstReadGXK.Add("x1");
            // A Statistics object is serialised and read back, keeping both its counter and its
            // read list.
            Statistics objBack = (Statistics)Mailbox.fnDeSearaliseFromByteArray(Mailbox.fnSeraliseIntoBase64Object(objStats));
            Assert.Equal(4, objBack.nTotalInboxEmails);
            Assert.Equal(new List<string> { "x1" }, objBack.lstReadGXK);

            // Event-handler attributes such as onerror are dropped, while the tag and its other
            // attributes remain. A null input gives an empty string.
            Assert.Equal("<img src=\"a.png\">", Mailbox.XSSProtect("<img src=\"a.png\" onerror=\"steal()\">"));
            Assert.Equal("", Mailbox.XSSProtect(null));
        }
    }
}
