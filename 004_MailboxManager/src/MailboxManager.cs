/*
 * Stores each address's mail as files in that address's folder under a data root. inbox.dat,
 * sent.dat, email.dat and add.dat hold encrypted XML lists of entries, statistics.dat holds a
 * BinaryFormatter Statistics object, and contacts.bin holds an encrypted BinaryFormatter list of
 * addresses. The write methods read the current list, add an entry only when its gxkid is new,
 * update contacts caches and pass the list to writeListToFile, which rewrites the whole file and
 * then refreshes statistics.dat. writeGWAEntryWithHybridCheck and writeGWAEntryFromS3 put MySQL
 * lookups and an S3 download in front of this, and queue mail for hybrid accounts in a
 * domain_uploads table instead of writing it to disk. The readers decrypt and parse a file back
 * into a newest-first list, and the read, unread, notify, remove and revoke methods edit
 * statistics.dat and the lists in place. Failures are caught inside the methods and surface as a
 * false result with strError, as a log entry, or not at all.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using KSecure;
using KHelperFunctions;
using System.Text.RegularExpressions;
using System.Linq;
using MySql.Data.MySqlClient;
using GartaviaShareCommon.AmazonS3;
using GXK;
using System.Runtime.Serialization.Formatters.Binary;
using DaldeRen;
using Constants = KSecure.Constants;

namespace MailboxManager
{
    /// <summary>
    /// Keeps mailboxes as files under a data root, one folder per address, and derives from
    /// DBFileManager. File calls such as FileExists(path, root, email) pass the data root and the
    /// mailbox address along with the full path.
    /// </summary>
    public class MailboxManager : DBFileManager
    {
        /// <summary>
        /// Holds the message of the last failure seen by this instance. Write methods clear it on
        /// entry, but the read helpers they call put a "does not exists" message here when a
        /// mailbox file is missing. A method that returns true can therefore still leave text in
        /// it, so the boolean result is the success signal.
        /// </summary>
        public string strError = "";
        /// <summary>
        /// Delivers one entry to the sender's sent items and to each recipient. A recipient gets it
        /// either in a local inbox or, when the recipient's corporate account is hybrid, as a
        /// queued row in domain_uploads on the mail database. bIgnoreSenderEmail with
        /// strSenderEmailToIgnore skips one address, compared without regard to case, both as
        /// sender and as recipient. The method returns false with strError set when any step
        /// throws. Otherwise the value comes from the last inbox write or hybrid insert.
        /// </summary>
        public bool writeGWAEntryWithHybridCheck(GWAEntry entry, string strDataPath,MySqlConnection connectionMailDB,MySqlConnection connectionMain,bool bIgnoreSenderEmail=false,string strSenderEmailToIgnore="")
        {
            bool bReturn = true;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                Utility.fnCheckDirectory(strDataPath);

                this.strError = "";
                {
                    bool bProcessSender = true;
                    if (bIgnoreSenderEmail)
                    {
                        // With the ignore option on, a sender equal to the ignored address keeps
                        // no sent copy. Recipients are still processed.
                        if (entry.From.Equals(strSenderEmailToIgnore, StringComparison.OrdinalIgnoreCase))
                            bProcessSender = false;
                    }
                    // The sender is stored only when the address, joined to the root, resolves to
                    // a folder strictly inside it. fnIsInsideDataPath turns away empty addresses
                    // and values such as "..\x".
                    if (bProcessSender && fnIsInsideDataPath(strDataPath, entry.From))
                    {
                        // readSentItems returns an empty list for a new mailbox, so the first sent
                        // entry creates sent.dat. A null list comes only from a failure before
                        // parsing began, and it skips the sender instead of replacing the file.
                        List<GWAEntry> lstSendItems = this.readSentItems(entry.From, strDataPath);
                        if (lstSendItems != null)
                        {
                            // The gxkid, compared without regard to case, is the duplicate key.
                            // Delivering the same entry twice leaves sent.dat and the contacts
                            // cache unchanged on the second call.
                            if (lstSendItems.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                            {
                                lstSendItems.Add(entry);
                                // The sender's contacts cache takes in every address in the
                                // recipient list, so fnGetContactsList returns them later.
                                this.fnUpdateContactsCache(entry.From, strDataPath, entry.Recipients);
                                Utility.fnCheckDirectory(strDataPath + entry.From);
                                string strSentItemsPath = strDataPath + entry.From + "\\sent.dat";
                                // writeListToFile rewrites the whole file and then refreshes
                                // statistics.dat in this folder. Its result is not kept here, so
                                // the outcome of the sent write does not change the method's
                                // return value.
                                this.writeListToFile(strSentItemsPath, lstSendItems);
                            }
                        }
                    }
                }
                foreach (string strRecipient in entry.Recipients.Split(new char[] { ',', ' ',';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!strRecipient.Equals(entry.From, StringComparison.OrdinalIgnoreCase))
                    {
                        bool bProcessRecipient = true;
                        if (bIgnoreSenderEmail)
                        {
                            if (strRecipient.Equals(strSenderEmailToIgnore, StringComparison.OrdinalIgnoreCase))
                                bProcessRecipient = false;
                        }
                        // Recipients that fail the folder check are skipped silently and leave the
                        // result as it was.
                        if (bProcessRecipient && fnIsInsideDataPath(strDataPath, strRecipient))
                        {
                            // The domain is the text after the first "@"; an address with no "@"
                            // is taken whole.
                            string strRecipientDomain = strRecipient.Substring(strRecipient.IndexOf('@') + 1);
                            bool bIsHybrid = false;
                            long nCorporateID = -1;
                            // fnCheckHybridIdentity looks the recipient up in keysdata. When no
                            // row is found or the lookup fails, it reports non-hybrid with ID -1,
                            // which sends the entry to the local inbox.
                            this.fnCheckHybridIdentity(strRecipient, connectionMain, out bIsHybrid, out nCorporateID);
                            if (!bIsHybrid)
                            {
                                // Local delivery mirrors the sender side. The inbox is read and
                                // skipped on a null list; the entry is added only if its gxkid is
                                // new; then the recipient's contacts are updated and inbox.dat is
                                // rewritten. Unlike the sent write, this write result becomes the
                                // return value.
                                List<GWAEntry> lstReceivedItems = this.readInbox(strRecipient, strDataPath);
                                if (lstReceivedItems != null)
                                {
                                    if (lstReceivedItems.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                                    {
                                        lstReceivedItems.Add(entry);
                                        // The recipient's cache receives the same recipient list.
                                        // That list holds the recipient and any co-recipients, and
                                        // it holds the sender only when the sender is also listed.
                                        this.fnUpdateContactsCache(strRecipient, strDataPath, entry.Recipients);
                                        Utility.fnCheckDirectory(strDataPath + strRecipient);
                                        string strInboxPath = strDataPath + strRecipient + "\\inbox.dat";
                                        bReturn = this.writeListToFile(strInboxPath, lstReceivedItems);
                                    }
                                }
                                // Runs for every non-hybrid recipient that passed the checks, even
                                // when the entry was a duplicate. Any keysdata row for this email
                                // with invited_mode 1 moves to 2, and rows with other values stay
                                // as they are.
                                MySqlCommand commandRemoveInvitedMode = new MySqlCommand("UPDATE keysdata SET invited_mode=2 WHERE invited_mode=1 AND email=@email", connectionMain);
                                commandRemoveInvitedMode.Parameters.AddWithValue("@email", strRecipient);
                                commandRemoveInvitedMode.ExecuteNonQuery();
                            }
                            else
                            {
                                string strHybridPoint = "";
                                // For a hybrid recipient nothing is written to disk. The hybrid
                                // point URL comes from the first onsite_configuration row of the
                                // corporate account. With no row the URL stays empty, and the
                                // queued row carries an empty URL.
                                var commandGetHybridUrl = new MySqlCommand("SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id", connectionMain);
                                commandGetHybridUrl.Parameters.AddWithValue("@user_master_id", nCorporateID);
                                MySqlDataReader reader = commandGetHybridUrl.ExecuteReader();
                                if (reader.Read())
                                {
                                    strHybridPoint = reader["hybrid_point_url"].ToString();
                                }
                                // The reader must be closed before connectionMain runs another
                                // command, such as the next recipient's lookup, because a MySQL
                                // connection allows one open reader at a time.
                                if (reader != null)
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                string strHybridMailPayload = entry.getXML().fnConvertToBase64();
                                var command = new MySqlCommand("INSERT INTO `domain_uploads` (`domain`, `gwaentry`, `email`, `status`, `hybrid_point_url`) VALUES ( @domain, @gwaentry, @email, @status, @hybrid_point_url);", connectionMailDB);
                                command.Parameters.AddWithValue("@domain", strRecipientDomain);
                                command.Parameters.AddWithValue("@gwaentry", strHybridMailPayload);
                                command.Parameters.AddWithValue("@email", strRecipient);
                                command.Parameters.AddWithValue("@status", 0);
                                // New rows are inserted with status 0 and the URL looked up above,
                                // which may be empty.
                                command.Parameters.AddWithValue("@hybrid_point_url", strHybridPoint);
                                command.ExecuteNonQuery();
                                // A successful insert sets the result to true even if an earlier
                                // recipient's inbox write returned false.
                                bReturn = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole delivery where it occurs. Recipients after the
                // failing one get nothing, and writes already made stay on disk.
                bReturn = false;
                this.strError = e.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Looks up a domain rather than an email. It joins domains to user_master, ignores domains
        /// rows flagged deleted, and reports the first match's ishybrid flag and account ID. The
        /// outputs start as false and -1 and keep those values when no row matches.
        /// </summary>
        private void fnCheckHybridUser(string strDomain,MySqlConnection connectionMain,out bool bIsHybrid,out long nCorporateID)
        {
            bIsHybrid = false;
            nCorporateID = -1;
            MySqlDataReader reader = null;
            try
            {
                // The domain value is bound as a parameter, so the text is never spliced into the
                // SQL.
                var commandCheckIsHybrid = new MySqlCommand("SELECT user_master.ishybrid, user_master.user_master_id FROM user_master,domains WHERE domains.user_master_id=user_master.user_master_id AND domains.domain=@domain and domains.deleted=false", connectionMain);
                commandCheckIsHybrid.Parameters.AddWithValue("@domain", strDomain);
                reader = commandCheckIsHybrid.ExecuteReader();
                if (reader.Read())
                {
                    // Convert.ToBoolean on the text accepts only "True" or "False", in any case.
                    // Any other text throws, and the catch leaves the outputs with whatever had
                    // been set before the throw.
                    bIsHybrid = Convert.ToBoolean(reader["ishybrid"].ToString());
                    nCorporateID = Convert.ToInt64(reader["user_master_id"].ToString());
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            catch (Exception) { reader?.Close(); }
        }
        /// <summary>
        /// Does the same lookup keyed by the full email address. The keysdata row for the address
        /// supplies corporate_id, which is matched to user_master.user_master_id. When several rows
        /// match, only the first returned row is used.
        /// </summary>
        private void fnCheckHybridIdentity(string strEmail, MySqlConnection connectionMain, out bool bIsHybrid, out long nCorporateID)
        {
            bIsHybrid = false;
            nCorporateID = -1;
            MySqlDataReader reader = null;
            try
            {
                var commandCheckIsHybrid = new MySqlCommand("SELECT user_master.ishybrid, user_master.user_master_id FROM user_master,keysdata WHERE keysdata.email=@email AND keysdata.corporate_id=user_master.user_master_id", connectionMain);
                commandCheckIsHybrid.Parameters.AddWithValue("@email", strEmail);
                reader = commandCheckIsHybrid.ExecuteReader();
                if (reader.Read())
                {
                    // The same conversion rule applies here. If ishybrid parses but user_master_id
                    // does not, the caller sees true with ID -1.
                    bIsHybrid = Convert.ToBoolean(reader["ishybrid"].ToString());
                    nCorporateID = Convert.ToInt64(reader["user_master_id"].ToString());
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            catch (Exception) { reader?.Close(); }
        }

        private static bool fnIsInsideDataPath(string strDataPath, string strEmail)
        {
            try
            {
                if (string.IsNullOrEmpty(strEmail))
                    return false;
                // The root is normalised and given a trailing separator so that "C:\data" does not
                // count as containing "C:\database\x". The prefix test compares against
                // "C:\data\".
                var strRoot = Path.GetFullPath(strDataPath);
                if (!strRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    strRoot += Path.DirectorySeparatorChar;
                var strFolder = Path.GetFullPath(Path.Combine(strRoot, strEmail));
                return strFolder.Length > strRoot.Length && strFolder.StartsWith(strRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any exception from path handling, for example characters that GetFullPath
                // rejects, counts as outside.
                return false;
            }
        }

        /// <summary>
        /// Performs the same delivery as writeGWAEntryWithHybridCheck but without the hybrid
        /// lookup, the database work or the ignore option. The sender's sent items and each other
        /// recipient's inbox are updated, with duplicates caught by gxkid. The result is false only
        /// on an exception or when the last inbox write returns false.
        /// </summary>
        public bool writeGWAEntry(GWAEntry entry, string strDataPath)
        {
            bool bReturn = true;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                Utility.fnCheckDirectory(strDataPath);

                this.strError = "";
                if (fnIsInsideDataPath(strDataPath, entry.From))
                {
                    List<GWAEntry> lstSendItems = this.readSentItems(entry.From, strDataPath);
                    if (lstSendItems != null)
                    {
                        // Same gxkid duplicate test as in the hybrid variant. A repeated entry
                        // changes neither the file nor the contacts.
                        if (lstSendItems.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            lstSendItems.Add(entry);
                            this.fnUpdateContactsCache(entry.From, strDataPath, entry.Recipients);
                            Utility.fnCheckDirectory(strDataPath + entry.From);
                            string strSentItemsPath = strDataPath + entry.From + "\\sent.dat";
                            this.writeListToFile(strSentItemsPath, lstSendItems);
                        }
                    }
                }
                foreach (string strRecipient in entry.Recipients.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The sender check and the folder check are combined here. A recipient failing
                    // either one is skipped without affecting the result.
                    if (!strRecipient.Equals(entry.From, StringComparison.OrdinalIgnoreCase) && fnIsInsideDataPath(strDataPath, strRecipient))
                    {
                        List<GWAEntry> lstReceivedItems = this.readInbox(strRecipient, strDataPath);
                        if (lstReceivedItems != null)
                        {
                            if (lstReceivedItems.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                            {
                                lstReceivedItems.Add(entry);
                                this.fnUpdateContactsCache(strRecipient, strDataPath, entry.Recipients);
                                Utility.fnCheckDirectory(strDataPath + strRecipient);
                                string strInboxPath = strDataPath + strRecipient + "\\inbox.dat";
                                // Each recipient's write result overwrites the previous one, so
                                // the last recipient written decides the return value.
                                bReturn = this.writeListToFile(strInboxPath, lstReceivedItems);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                bReturn = false;
                this.strError = e.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Writes the entry only to strSender's sent items, whose contacts cache it updates.
        /// </summary>
        public bool writeGWAEntryOnSent(string strSender, GWAEntry entry, string strDataPath)
        {
            bool bReturn = true;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                Utility.fnCheckDirectory(strDataPath);
                if(entry.strType.Equals("cloud", StringComparison.OrdinalIgnoreCase))
                {
                    if(!entry.strPath.StartsWith(strSender, StringComparison.OrdinalIgnoreCase))
                    {
                        entry.strPath = strSender.Trim().ToLower() +"/Emails/" + entry.gxkid +".gxk";
                    }
                }
                this.strError = "";
                {
                    // The folder is named by strSender, not entry.From, so a sent copy can be
                    // filed under an address other than the entry's From.
                    List<GWAEntry> lstSendItems = this.readSentItems(strSender, strDataPath);
                    if (lstSendItems != null)
                    {
                        if (lstSendItems.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            lstSendItems.Add(entry);
                            this.fnUpdateContactsCache(strSender, strDataPath, entry.Recipients);
                            Utility.fnCheckDirectory(strDataPath + strSender);
                            string strSentItemsPath = strDataPath + strSender + "\\sent.dat";
                            this.writeListToFile(strSentItemsPath, lstSendItems);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                bReturn = false;
                this.strError = e.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Delivers the entry to one mailbox, strEmail. That happens only when strEmail appears in
        /// the entry's recipient list, is not the sender and passes the folder check. Otherwise
        /// nothing is written and true is returned. A cloud path is first rewritten under
        /// entry.From, in the same way readInbox does it.
        /// </summary>
        public bool writeGWAEntryOnInbox(string strEmail,GWAEntry entry, string strDataPath)
        {
            bool bReturn = true;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                Utility.fnCheckDirectory(strDataPath);

                this.strError = "";
                //Update the path to local format if the document is cloud type
                var strSender = entry.From;
                if (entry.strType.Equals("cloud", StringComparison.OrdinalIgnoreCase))
                {
                    if (!entry.strPath.StartsWith(strSender, StringComparison.OrdinalIgnoreCase))
                    {
                        entry.strPath = strSender.Trim().ToLower() + "/Emails/" + entry.gxkid + ".gxk";
                    }
                }
                // Recipients are split on commas, spaces and semicolons, as in the other delivery
                // methods.
                foreach (string strRecipient in entry.Recipients.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!strRecipient.Equals(entry.From, StringComparison.OrdinalIgnoreCase) && strRecipient.Equals(strEmail, StringComparison.OrdinalIgnoreCase) && fnIsInsideDataPath(strDataPath, strRecipient))
                    {
                        List<GWAEntry> lstReceivedItems = this.readInbox(strRecipient, strDataPath);
                        if (lstReceivedItems != null)
                        {
                            if (lstReceivedItems.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                            {
                                lstReceivedItems.Add(entry);
                                this.fnUpdateContactsCache(strRecipient, strDataPath, entry.Recipients);
                                Utility.fnCheckDirectory(strDataPath + strRecipient);
                                string strInboxPath = strDataPath + strRecipient + "\\inbox.dat";
                                // Only one recipient can match, so this write result is the
                                // method's result whenever a write happens.
                                bReturn = this.writeListToFile(strInboxPath, lstReceivedItems);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                bReturn = false;
                this.strError = e.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Downloads one stored message from S3 into strTempDownloadPath and loads it with GXKFile.
        /// It builds a GWAEntry from the file's owner, first document name and user list, and
        /// passes it to writeGWAEntryWithHybridCheck with no ignored sender. It returns false when
        /// the download leaves no file, when loading fails (strError then gets the loader's error)
        /// or when delivery fails.
        /// </summary>
        public bool writeGWAEntryFromS3(string strS3Key, string strAccessKey, string strSecretKey, string strBucket,string strRegion, string strTempDownloadPath, DateTime dtCreated, string strDataPath, MySqlConnection connectionMailDB,MySqlConnection connectionMain)
        {
            bool bReturn = false;
            try
            {
                S3Wrapper s3 = new S3Wrapper(strAccessKey, strSecretKey, strRegion);
                s3.BucketName = strBucket;
                // With an empty BasePath, strS3Key is used as the full object key.
                s3.BasePath = "";
                s3.getObject(strS3Key, "", strTempDownloadPath);
                // Download success is judged only by whether the temp file exists afterwards. A
                // missing file is logged, and the method returns false without setting strError.
                if (File.Exists(strTempDownloadPath))
                {
                    GXKFile gxkFile = new GXKFile();
                    // A return of 0 from fnLoadGXK is treated as a successful load, and any other
                    // value goes to the error branch.
                    if (gxkFile.fnLoadGXK(strTempDownloadPath) == 0)
                    {
                        GWAEntry entry = new GWAEntry();
                        entry.From = gxkFile.Owner;
                        if(string.IsNullOrEmpty(entry.From))
                        {
                            KHelper.fnCaptureInfoToLogs("Got email with no owner: " + strS3Key, false);
                            try
                            {
                                var strOwner = strS3Key.Substring(0,strS3Key.IndexOf('/'));
                                if(!string.IsNullOrEmpty(strOwner))
                                {
                                    KHelper.fnCaptureInfoToLogs("Setting owner from key, owner = : " + strOwner, false);
                                    entry.From = strOwner;
                                }
                            }
                            catch(Exception) { }
                        }
                        // The subject is the name of the first document in the file.
                        entry.Subject = gxkFile.fnGetDocumentAt(0).Name;
                        // Each user's EmailId is appended with a trailing ";" and the final one is
                        // trimmed, so users a and b give "a;b". If Recipients starts out null,
                        // string concatenation treats it as empty.
                        for (int nCounter = 0; nCounter < gxkFile.Users.Count; nCounter++)
                        {
                            QuatefenUser user = gxkFile.Users[nCounter] as QuatefenUser;
                            entry.Recipients += user.EmailId + ";";
                        }
                        entry.Recipients = entry.Recipients.TrimEnd(';');

                        string GXKID = strS3Key.Substring(strS3Key.LastIndexOf('/') + 1);
                        GXKID = GXKID.Substring(0, GXKID.LastIndexOf('.'));
                        entry.gxkid = GXKID;
                        // The caller's dtCreated becomes DateCreated, which decides where the
                        // entry sits in the newest-first listings.
                        entry.DateCreated = dtCreated;
                        entry.strPath = strS3Key;
                        // Marking the entry "cloud" with the S3 key as its path lets readers and
                        // writers rewrite the path under the sender when the key does not start
                        // with the sender's address.
                        entry.strType = "cloud";
                        // The two verification fields are read inside their own try. A failure
                        // there leaves them at their defaults, and the message is still delivered.
                        try
                        {
                            entry.bYotiVerificationNeeded = gxkFile.YotiVerifyRecipients;
                            entry.strReceiptID = gxkFile.YotiReceipt;
                        }
                        catch (Exception) { }
                        bReturn = this.writeGWAEntryWithHybridCheck(entry, strDataPath, connectionMailDB,connectionMain);
                    }
                    else
                    {
                        strError = "Failed to Load gxk file : " + strTempDownloadPath + ", error:" + gxkFile.Error;
                    }
                    // The temp copy is removed after the load attempt, whether the load succeeded
                    // or failed.
                    File.Delete(strTempDownloadPath);
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("Unable to download the file: " + strS3Key, false);
                }
            }
            catch(Exception e)
            {
                strError = e.Message;
            }
            return bReturn;
        }
        /// <summary>
        /// Merges addresses into strEmail's contacts.bin, an encrypted BinaryFormatter
        /// List&lt;string&gt; of quoted, lower-case addresses. Separators are comma, semicolon,
        /// space or "|". Nothing happens for null, empty or separator-only input. Failures are
        /// logged and swallowed, so the mail write that called this carries on.
        /// </summary>
        public void fnUpdateContactsCache(string strEmail, string strDataPath, string strEmailsToUpdate)
        {
            try
            {

                if (!string.IsNullOrEmpty(strEmailsToUpdate))
                {
                    var arrEmailsToUpdateContact = strEmailsToUpdate.Split(new char[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries);
                    if (arrEmailsToUpdateContact.Length <= 0)
                        return;

                    var lstEmails = new List<string>();
                    if (!strDataPath.EndsWith("\\"))
                        strDataPath += "\\";

                    Utility.fnCheckDirectory(strDataPath);

                    // Path.Combine supplies the separator, and the folder is made before
                    // contacts.bin is read or written.
                    var strFolder = Path.Combine(strDataPath, strEmail);
                    Utility.fnCheckDirectory(strFolder);
                    var strPath = Path.Combine(strFolder, "contacts.bin");
                    if (FileExists(strPath, strDataPath, strEmail))
                    {
                        var bytesEncyptedData = ReadAllBytes(strPath, strDataPath, strEmail);
                        byte[] arrJsonBytes = null;
                        // Decryption writes into arrJsonBytes. When it yields no bytes, the merge
                        // starts from an empty list and the file is rewritten with just the new
                        // addresses.
                        SymmIOS.Decrypt(bytesEncyptedData, Constants.IOSEXCHANGE, out arrJsonBytes);
                        if (arrJsonBytes != null && arrJsonBytes.Length > 0)
                        {
                            // The stored object must deserialize to List<string>. Anything else
                            // throws InvalidCastException into the catch, and the file is left as
                            // it was.
                            lstEmails = (List<string>)MailboxManager.fnDeSearaliseFromByteArray(arrJsonBytes);
                        }
                    }
                    for (int nCounter = 0; nCounter < arrEmailsToUpdateContact.Length; nCounter++)
                    {
                        string strEmailToAdd = arrEmailsToUpdateContact[nCounter];
                        strEmailToAdd = strEmailToAdd.ToLower().Trim();
                        strEmailToAdd = "'" + strEmailToAdd + "'";
                        bool bEmailAlreadyExists = false;
                        for (int nIndex = 0; nIndex < lstEmails.Count; nIndex++)
                        {
                            if (lstEmails[nIndex].Equals(strEmailToAdd))
                            {
                                bEmailAlreadyExists = true;
                                break;
                            }
                        }
                        if (!bEmailAlreadyExists)
                            lstEmails.Add(strEmailToAdd);
                    }
                    // The whole list is serialized, encrypted with the same key constant and
                    // written back, even when no address was new.
                    var emailListBytes = fnSeraliseIntoBase64Object(lstEmails);
                    byte[] arrEncryptedData = SymmIOS.Encrypt(emailListBytes, Constants.IOSEXCHANGE);
                    WriteAllBytes(strPath, strDataPath, strEmail, arrEncryptedData);
                }
            }
            catch(Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("MailboxManager", "MailboxManager", "fnUpdateEmailCache", e, "When adding email: " + strEmailsToUpdate + " for email address: " + strEmail);
            }
        }

        /// <summary>
        /// Reads the whole file into a buffer sized from the stream length.
        /// </summary>
        private byte[] ReadAllBytes(string fileName)
        {
            byte[] buffer = null;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                buffer = new byte[fs.Length];
                fs.Read(buffer, 0, (int)fs.Length);
            }
            return buffer;
        }

        public string fnGetContactsList(string strEmail, string strDataPath)
        {
            var strContacts = "";
            try
            {
                Utility.fnCheckDirectory(strDataPath);
                var strFolder = Path.Combine(strDataPath, strEmail);
                Utility.fnCheckDirectory(strFolder);
                var strPath = Path.Combine(strFolder, "contacts.bin");
                
                if (FileExists(strPath, strDataPath, strEmail))
                {
                    var lstEmails = new List<string>();
                    var bytesEncyptedData = ReadAllBytes(strPath, strDataPath, strEmail);
                    byte[] arrJsonBytes = null;
                    SymmIOS.Decrypt(bytesEncyptedData, Constants.IOSEXCHANGE, out arrJsonBytes);
                    if (arrJsonBytes != null && arrJsonBytes.Length > 0)
                    {
                        // The same List<string> cast as in fnUpdateContactsCache applies. A
                        // mismatch goes to the catch, and "" is returned.
                        lstEmails = (List<string>)MailboxManager.fnDeSearaliseFromByteArray(arrJsonBytes);
                    }
                    if (lstEmails.Count > 0)
                    {
                        strContacts = String.Join(",", lstEmails);
                    }
                }
            }
            catch(Exception e)
            {
                // Errors are logged together with the address, and the empty string is returned.
                KHelper.fnCaptureExceptionToLogs("MailboxManager", "MailboxManager", "fnGetContactsList", e, "When getting contact list for email: " + strEmail);
            }
            return strContacts;
        }

        /// <summary>
        /// Loads strEmail's inbox.dat, decrypts it and parses each child of the gwalist element
        /// into a GWAEntry, newest first. Each subject passes through fnRemoveScriptTags, gxkids
        /// found in the statistics read list are flagged bRead, and cloud paths are rewritten under
        /// the sender. A missing file gives an empty list and a message in strError. An exception
        /// gives null if it happens before the list is created, or otherwise the entries parsed so
        /// far.
        /// </summary>
        public List<GWAEntry> readInbox(string strEmail, string strDataPath)
        {
            List<GWAEntry> lstItems = null;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                string strInboxPath = strDataPath + strEmail + "\\inbox.dat";
                // bDoNotCreate is true, so reading the inbox never builds statistics.dat, since
                // building it would call readInbox again. The call does create the mailbox folder
                // if it is missing.
                var statistics = this.fnGetStatistics(strEmail, strDataPath, true);
                if (FileExists(strInboxPath, strDataPath, strEmail))
                {
                    string strData = ReadAllText(strInboxPath, strDataPath, strEmail);
                    
                    string strUnencryptedData = "";
                    // The decrypted text is expected to be the XML written by writeListToFile.
                    SymmIOS.Decrypt(strData, Constants.IOSEXCHANGE, out strUnencryptedData);

                    lstItems = new List<GWAEntry>();
                    XmlDocument xmlDoc = new XmlDocument();
                    // LoadXml throws on malformed text. The catch then returns the empty list
                    // created just above.
                    xmlDoc.LoadXml(strUnencryptedData);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNode nodeItem = null;
                        // A document without a gwalist element leaves this null, and the loop
                        // throws into the same catch.
                        XmlNode nodeWorkItemList = xmlDoc.SelectSingleNode("//gwalist");
                        for (int nTagCounter1 = 0; nTagCounter1 < nodeWorkItemList.ChildNodes.Count; nTagCounter1++)
                        {
                            nodeItem = nodeWorkItemList.ChildNodes[nTagCounter1];
                            if (nodeItem != null)
                            {
                                string strEntryXML = nodeItem.OuterXml;
                                GWAEntry entry = new GWAEntry();
                                entry.setXML(strEntryXML);
                                // Subjects are cleaned on every read, so a stored subject
                                // containing script or on-handler attributes is returned without
                                // them.
                                entry.Subject = fnRemoveScriptTags(entry.Subject);
                                if (statistics != null)
                                {
                                    // The read list is matched without regard to case. The LINQ
                                    // Contains overload with a comparer is used because
                                    // List.Contains has no comparer overload.
                                    if (statistics.lstReadGXK.Contains(entry.gxkid, StringComparer.OrdinalIgnoreCase))
                                    {
                                        entry.bRead = true;
                                    }
                                }
                                bool bEntryAdded = false;
                                //Update the path to local format if the document is cloud type
                                if (entry.strType.Equals("cloud", StringComparison.OrdinalIgnoreCase))
                                {
                                    var strSender = entry.From;
                                    if (!entry.strPath.StartsWith(strSender, StringComparison.OrdinalIgnoreCase))
                                    {
                                        entry.strPath = strSender.Trim().ToLower() + "/Emails/" + entry.gxkid + ".gxk";
                                    }
                                }

                                // Insertion keeps the list newest first: the entry goes in front
                                // of the first item with an earlier DateCreated. Reading entries
                                // dated 1, 3, 2 gives [1], then [3,1], then [3,2,1]. An entry
                                // equal in date to existing ones lands after them.
                                if (lstItems != null && lstItems.Count > 0)
                                {
                                    for (int nIndex = 0; nIndex < lstItems.Count; nIndex++)
                                    {
                                        if (entry.DateCreated > lstItems[nIndex].DateCreated)
                                        {
                                            lstItems.Insert(nIndex, entry);
                                            bEntryAdded = true;
                                            break;
                                        }
                                    }
                                }
                                if (!bEntryAdded &&  !string.IsNullOrEmpty(entry.From))
                                    lstItems.Add(entry);
                            }
                        }
                    }
                }
                else
                {
                    lstItems = new List<GWAEntry>();
                    strError = "Inbox file for " + strEmail + "does not exists, Path:" + strInboxPath;
                }
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
            return lstItems;
        }

        /// <summary>
        /// Loads and orders sent.dat the same way readInbox handles inbox.dat. Script tags are
        /// stripped from subjects, but no read flags are set and no cloud path is rewritten. A
        /// missing file gives an empty list and a strError message; an exception before the list
        /// exists gives null.
        /// </summary>
        public List<GWAEntry> readSentItems(string strEmail, string strDataPath)
        {
            List<GWAEntry> lstItems = null;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                string strSentItemsPath = strDataPath + strEmail + "\\sent.dat";
                if (FileExists(strSentItemsPath, strDataPath, strEmail))
                {
                    string strData = ReadAllText(strSentItemsPath, strDataPath, strEmail);
                    string strUnencryptedData = "";
                    SymmIOS.Decrypt(strData, Constants.IOSEXCHANGE, out strUnencryptedData);
                    // Once the list exists, a later parse failure returns the entries read so far
                    // rather than null.
                    lstItems = new List<GWAEntry>();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strUnencryptedData);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNode nodeItem = null;
                        XmlNode nodeWorkItemList = xmlDoc.SelectSingleNode("//gwalist");
                        for (int nTagCounter1 = 0; nTagCounter1 < nodeWorkItemList.ChildNodes.Count; nTagCounter1++)
                        {
                            nodeItem = nodeWorkItemList.ChildNodes[nTagCounter1];
                            if (nodeItem != null)
                            {
                                string strEntryXML = nodeItem.OuterXml;
                                GWAEntry entry = new GWAEntry();
                                entry.setXML(strEntryXML);
                                entry.Subject = fnRemoveScriptTags(entry.Subject);
                                bool bEntryAdded = false;
                                if (lstItems.Count > 0)
                                {
                                    for (int nIndex = 0; nIndex < lstItems.Count; nIndex++)
                                    {
                                        // Same newest-first insertion as readInbox: an entry is
                                        // placed before the first item with an earlier
                                        // DateCreated.
                                        if (entry.DateCreated > lstItems[nIndex].DateCreated)
                                        {
                                            lstItems.Insert(nIndex, entry);
                                            bEntryAdded = true;
                                            break;
                                        }
                                    }
                                }
                                if (!bEntryAdded)
                                    lstItems.Add(entry);
                            }
                        }
                    }
                }
                else
                {
                    lstItems = new List<GWAEntry>();
                    strError = "Sent Items file for " + strEmail + "does not exists, Path:" + strSentItemsPath;
                }
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
            return lstItems;
        }


        /// <summary>
        /// Rewrites the whole list as encrypted XML and then refreshes the statistics. It returns
        /// false, with the message in strError, when the encryption or the write fails.
        /// </summary>
        private bool writeListToFile(string strPath, List<GWAEntry> lstEntries)
        {
            bool bReturn = true;
            try
            {
                // Each entry's getXML output is concatenated inside one gwalist root. An empty
                // list gives "<gwalist></gwalist>", which the readers load as an empty mailbox.
                string strXML = "<gwalist>";
                for (int nIndex = 0; nIndex < lstEntries.Count; nIndex++)
                {
                    GWAEntry entry = lstEntries[nIndex];
                    strXML += entry.getXML();
                }
                strXML += "</gwalist>";
                var strEncryptedXML = SymmIOS.Encrypt(strXML, Constants.IOSEXCHANGE);

                var arrPath = strPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if(arrPath != null && arrPath.Length > 2)
                {
                    var strEmail = arrPath[arrPath.Length - 2];
                    if (!string.IsNullOrEmpty(strEmail) && strEmail.ValidateEmail())
                    {
                        // The root passed to WriteAllText is everything before the first
                        // occurrence of the address in the path, here "D:\mail\".
                        var indexpath = strPath.IndexOf(strEmail);
                        var rootpath = strPath.Substring(0, indexpath);
                        bReturn = WriteAllText(strPath, rootpath, strEmail, strEncryptedXML);
                    }
                }
                // The file name chooses the statistics update. A path containing "inbox.dat"
                // recounts the inbox figures. Any other path, including email.dat, goes through
                // the sent-items update. This step runs whether or not the write above took place.
                if (strPath.Contains("inbox.dat"))
                {
                    this.fnUpdateInboxStatistics(strPath, lstEntries);
                }
                else
                {
                    this.fnUpdateSentItemStatistics(strPath, lstEntries);
                }
            }
            catch (Exception e)
            {
                bReturn = false;
                strError = e.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Refreshes statistics.dat beside the given inbox file. With an existing file it recounts
        /// new mail from the list passed in; without one it builds fresh figures from both mailbox
        /// files. Failures are swallowed without logging.
        /// </summary>
        private void fnUpdateInboxStatistics(string strPath, List<GWAEntry> lstEntries)
        {
            try
            {
                var arrPath = strPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if(arrPath != null && arrPath.Length > 2)
                {
                    var strEmail = arrPath[arrPath.Length - 2];
                    if (!string.IsNullOrEmpty(strEmail) && strEmail.ValidateEmail())
                    {
                        var strFileName = Path.GetFileName(strPath);
                        var strStatPath = strPath.Replace(strFileName, "statistics.dat");
                        var indexpath = strPath.IndexOf(strEmail);
                        var rootpath = strPath.Substring(0, indexpath);
                        Statistics stats = null;
                        if (FileExists(strStatPath, rootpath, strEmail))
                        {
                            try
                            {
                                var bytes = ReadAllBytes(strStatPath, rootpath, strEmail);
                                stats = (Statistics)MailboxManager.fnDeSearaliseFromByteArray(bytes);
                                // New mail is recounted from scratch. Every entry whose gxkid is
                                // not in lstReadGXK, ignoring case, counts as new and is added to
                                // lstTop5NewEmails, which therefore holds all unread entries in
                                // list order. With 7 entries of which 2 are read, nNewInboxEmails
                                // becomes 5 and the list holds those 5.
                                stats.nNewInboxEmails = 0;
                                stats.nTotalInboxEmails = lstEntries.Count;
                                stats.lstTop5NewEmails = new List<GWAEntry>();
                                for (int nCounter = 0; nCounter < lstEntries.Count; nCounter++)
                                {
                                    var nIndex = -1;
                                    var entry = lstEntries[nCounter];
                                    var bHasRead = false;
                                    // The inner loop runs to the end even after a match. The flag
                                    // only records that some read gxkid matched.
                                    for (nIndex = 0; nIndex < stats.lstReadGXK.Count; nIndex++)
                                    {
                                        if (entry.gxkid.Equals(stats.lstReadGXK[nIndex], StringComparison.OrdinalIgnoreCase))
                                        {
                                            bHasRead = true;
                                        }
                                    }
                                    if (!bHasRead)
                                    {
                                        stats.nNewInboxEmails++;
                                        stats.lstTop5NewEmails.Add(lstEntries[nCounter]);
                                    }
                                }
                                // The updated object replaces statistics.dat. The read list and
                                // the other fields are carried over unchanged.
                                bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                                WriteAllBytes(strStatPath, rootpath, strEmail, bytes);
                            }
                            catch (Exception) { }
                        } else
                        {
                            // With no statistics file, every inbox entry counts as new. The top
                            // list takes the first five inbox entries, which readInbox returns
                            // newest first, so 3 entries give a list of 3 and 12 give 5.
                            stats = new Statistics();
                            // readInbox asks fnGetStatistics not to create the file, so it does
                            // not race this method in building statistics.dat.
                            var lstInbox = this.readInbox(strEmail, rootpath);
                            var lstSentItems = this.readSentItems(strEmail, rootpath);
                            if (lstInbox != null)
                            {
                                stats.nNewInboxEmails = lstInbox.Count;
                            }
                            else
                            {
                                stats.nNewInboxEmails = 0;
                            }
                            stats.nTotalInboxEmails = lstInbox?.Count ?? 0;

                            if (lstInbox != null)
                            {
                                stats.nTotalInboxEmails = lstInbox.Count;
                            }
                            else
                            {
                                stats.nTotalInboxEmails = 0;
                            }

                            if (lstSentItems != null)
                            {
                                stats.nTotalSentItemsEmails = lstSentItems.Count;
                            }
                            else
                            {
                                stats.nTotalSentItemsEmails = 0;
                            }

                            stats.lstTop5NewEmails = new List<GWAEntry>();
                            int nCounter = 5;
                            if (stats.nTotalInboxEmails < 5)
                            {
                                nCounter = stats.nTotalInboxEmails;
                            }
                            for (int i = 0; i < nCounter; i++)
                            {
                                stats.lstTop5NewEmails.Add(lstInbox[i]);
                            }
                            var bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                            // The freshly built object becomes the first statistics.dat for the
                            // folder, with an empty read list.
                            WriteAllBytes(strStatPath, rootpath, strEmail, bytes);
                        }
                    }
                }
                
            }
            catch(Exception)
            { }
        }

        /// <summary>
        /// With an existing file, only the sent total changes, and only for sent.dat. With no file,
        /// the statistics are built as in the inbox case.
        /// </summary>
        private void fnUpdateSentItemStatistics(string strPath, List<GWAEntry> lstEntries)
        {
            try
            {
                var arrPath = strPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (arrPath != null && arrPath.Length > 2)
                {
                    var strEmail = arrPath[arrPath.Length - 2];
                    if (!string.IsNullOrEmpty(strEmail) && strEmail.ValidateEmail())
                    {
                        var strFileName = Path.GetFileName(strPath);
                        // The statistics path is derived as in the inbox case, from the folder of
                        // the list file just written.
                        var strStatPath = strPath.Replace(strFileName, "statistics.dat");
                        var indexpath = strPath.IndexOf(strEmail);
                        var rootpath = strPath.Substring(0, indexpath);
                        Statistics stats = null;
                        if (FileExists(strStatPath, rootpath, strEmail))
                        {
                            try
                            {
                                var bytes = ReadAllBytes(strStatPath, rootpath, strEmail);
                                stats = (Statistics)MailboxManager.fnDeSearaliseFromByteArray(bytes);
                                if (strPath.Contains("sent.dat"))
                                    stats.nTotalSentItemsEmails = lstEntries.Count;
                                bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                                WriteAllBytes(strStatPath, rootpath, strEmail, bytes);
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            // Building from scratch here also fills in the inbox figures, so
                            // whichever mailbox file is written first creates the complete
                            // statistics.
                            stats = new Statistics();
                            var lstInbox = this.readInbox(strEmail, rootpath);
                            var lstSentItems = this.readSentItems(strEmail, rootpath);
                            if (lstInbox != null)
                            {
                                stats.nNewInboxEmails = lstInbox.Count;
                            }
                            else
                            {
                                stats.nNewInboxEmails = 0;
                            }
                            stats.nTotalInboxEmails = lstInbox?.Count ?? 0;

                            if (lstInbox != null)
                            {
                                stats.nTotalInboxEmails = lstInbox.Count;
                            }
                            else
                            {
                                stats.nTotalInboxEmails = 0;
                            }

                            if (lstSentItems != null)
                            {
                                stats.nTotalSentItemsEmails = lstSentItems.Count;
                            }
                            else
                            {
                                stats.nTotalSentItemsEmails = 0;
                            }

                            stats.lstTop5NewEmails = new List<GWAEntry>();
                            int nCounter = 5;
                            if (stats.nTotalInboxEmails < 5)
                            {
                                nCounter = stats.nTotalInboxEmails;
                            }
                            for (int i = 0; i < nCounter; i++)
                            {
                                stats.lstTop5NewEmails.Add(lstInbox[i]);
                            }
                            var bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                            WriteAllBytes(strStatPath, rootpath, strEmail, bytes);
                        }
                    }
                }
                
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Marks one gxkid as read in strEmail's statistics.dat. It is added to lstReadGXK if
        /// absent, and nNewInboxEmails drops by one but never goes below zero. Nothing happens when
        /// the statistics file does not exist. Calls after the first for the same gxkid change
        /// nothing.
        /// </summary>
        public void fnSetEmailRead(string strEmail, string strDataPath, string strGXKID)
        {
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                var strPath = strDataPath + strEmail + "\\statistics.dat";
                if (FileExists(strPath, strDataPath, strEmail))
                {
                    try
                    {
                        var bytes = ReadAllBytes(strPath, strDataPath, strEmail);
                        Statistics stats = (Statistics)MailboxManager.fnDeSearaliseFromByteArray(bytes);
                        var bAlreadyRead = false;
                        // The scan ignores case, so "ABC" and "abc" count as the same message.
                        for (int nCounter = stats.lstReadGXK.Count - 1; nCounter >= 0; nCounter--)
                        {
                            if (stats.lstReadGXK[nCounter].Equals(strGXKID, StringComparison.OrdinalIgnoreCase))
                            {
                                bAlreadyRead = true;
                                break;
                            }
                        }
                        // The file is rewritten only when the list has changed.
                        if (!bAlreadyRead)
                        {
                            stats.lstReadGXK.Add(strGXKID);
                            if (stats.nNewInboxEmails > 0)
                                stats.nNewInboxEmails--;
                            bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                            WriteAllBytes(strPath, strDataPath, strEmail, bytes);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs(e.Message);
            }
        }

        /// <summary>
        /// Reverses fnSetEmailRead. The last matching gxkid in lstReadGXK is removed, and
        /// nNewInboxEmails rises by one. A gxkid that is unread or unknown leaves the counts alone,
        /// but the file is still rewritten.
        /// </summary>
        public void fnSetEmailUnRead(string strEmail, string strDataPath, string strGXKID)
        {
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                var strPath = strDataPath + strEmail + "\\statistics.dat";
                if (FileExists(strPath, strDataPath, strEmail))
                {
                    try
                    {
                        var bytes = ReadAllBytes(strPath, strDataPath, strEmail);
                        Statistics stats = (Statistics)MailboxManager.fnDeSearaliseFromByteArray(bytes);
                        for (int nCounter = stats.lstReadGXK.Count - 1; nCounter >= 0; nCounter--)
                        {
                            if (stats.lstReadGXK[nCounter].Equals(strGXKID, StringComparison.OrdinalIgnoreCase))
                            {
                                stats.lstReadGXK.RemoveAt(nCounter);
                                stats.nNewInboxEmails++;
                                break;
                            }
                        }
                        bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                        WriteAllBytes(strPath, strDataPath, strEmail, bytes);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs(e.Message);
            }
        }

        /// <summary>
        /// Returns strEmail's statistics. It loads statistics.dat when present; otherwise it builds
        /// the figures from the inbox and sent items and saves them. When bDoNotCreate is true it
        /// instead returns a new default Statistics and writes nothing. The mailbox folder is
        /// created if missing. A file that fails to deserialize also gives the default object.
        /// </summary>
        public Statistics fnGetStatistics(string strEmail, string strDataPath, bool bDoNotCreate = false)
        {
            Statistics stats = new Statistics();
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                if (!Directory.Exists(strDataPath + strEmail))
                    Directory.CreateDirectory(strDataPath + strEmail);

                var strStatPath = strDataPath + strEmail + "\\statistics.dat";
                if (FileExists(strStatPath, strDataPath, strEmail))
                {
                    try
                    {
                        Byte[] bytes = ReadAllBytes(strStatPath, strDataPath, strEmail);
                        // A deserialization or cast failure is swallowed here, leaving stats as
                        // the new default object built at the start.
                        stats = (Statistics)fnDeSearaliseFromByteArray(bytes);
                    }
                    catch(Exception) { }
                } else
                {
                    if (!bDoNotCreate)
                    {
                        var lstInbox = this.readInbox(strEmail, strDataPath);
                        var lstSentItems = this.readSentItems(strEmail, strDataPath);
                        // Fresh figures count every inbox entry as new. lstTop5NewEmails takes the
                        // first min(5, count) entries of the newest-first inbox: 2 entries give 2,
                        // and 9 give 5.
                        stats.nNewInboxEmails = lstInbox.Count;
                        stats.nTotalInboxEmails = lstInbox.Count;
                        stats.nTotalSentItemsEmails = lstSentItems.Count;
                        stats.lstTop5NewEmails = new List<GWAEntry>();
                        int nCounter = 5;
                        if (stats.nTotalInboxEmails < 5)
                        {
                            nCounter = stats.nTotalInboxEmails;
                        }
                        for (int i = 0; i < nCounter; i++)
                        {
                            stats.lstTop5NewEmails.Add(lstInbox[i]);
                        }
                        var bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                        // Saving here means later calls load the file instead of rebuilding from
                        // the mailboxes.
                        WriteAllBytes(strStatPath, strDataPath, strEmail, bytes);
                    }
                }
            }
            catch(Exception e)
            {
                KHelper.fnCaptureInfoToLogs(e.Message);
            }
            return stats;
        }

        /// <summary>
        /// Serializes an object graph with BinaryFormatter and returns the raw bytes. The type must
        /// be marked [Serializable], as BinaryFormatter requires. statistics.dat is stored this
        /// way, and contacts.bin stores the same bytes encrypted. Exceptions are rethrown to the
        /// caller.
        /// </summary>
        public static byte[] fnSeraliseIntoBase64Object(object objectToSeralise)
        {
            byte[] fileData = null;
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream fs = new MemoryStream();
                formatter.Serialize(fs, objectToSeralise);
                fileData = fs.ToArray();
            }
            catch (Exception)
            {
                throw;
            }
            return fileData;
        }

        /// <summary>
        /// Rebuilds an object from BinaryFormatter bytes. Callers cast the result to Statistics or
        /// List&lt;string&gt;, so a type mismatch surfaces as InvalidCastException at the caller.
        /// Format errors are rethrown.
        /// </summary>
        public static object fnDeSearaliseFromByteArray(byte[] bytes)
        {
            object objSeralise = null;
            try
            {
                MemoryStream ms = new MemoryStream(bytes);

                BinaryFormatter bformatter = new BinaryFormatter();
                objSeralise = bformatter.Deserialize(ms);
            }
            catch (Exception)
            {
                throw;
            }
            return objSeralise;
        }

        /// <summary>
        /// Records in lstNotifiedGXK that a notification was sent for a gxkid, creating the list
        /// when a stored Statistics object has none. The membership check is case-sensitive, unlike
        /// the read list, so "ABC" and "abc" are kept as two items. The file is rewritten on every
        /// successful call.
        /// </summary>
        public void fnSetEmailNotified(string strEmail, string strDataPath, string strGXKID)
        {
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                var strPath = strDataPath + strEmail + "\\statistics.dat";
                if (FileExists(strPath, strDataPath, strEmail))
                {
                    try
                    {
                        var bytes = ReadAllBytes(strPath, strDataPath, strEmail);
                        Statistics stats = (Statistics)MailboxManager.fnDeSearaliseFromByteArray(bytes);
                        if (stats.lstNotifiedGXK == null)
                            stats.lstNotifiedGXK = new List<string>();
                        if (!stats.lstNotifiedGXK.Contains(strGXKID))
                        {
                            stats.lstNotifiedGXK.Add(strGXKID);
                        }
                        bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                        WriteAllBytes(strPath, strDataPath, strEmail, bytes);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs(e.Message);
            }
        }

        /// <summary>
        /// Deletes the first entry with the given gxkid from "INBOX" or "SENTITEMS", whose names
        /// are matched exactly and with case, and rewrites that file, which also refreshes
        /// statistics. The gxkid is then dropped from the read list. The result is the write
        /// result, or false when the id is not found. Any other folder name leaves the list null;
        /// the loop then throws, and the error is logged and false returned.
        /// </summary>
        public bool removeItem(string strEmailAddress, string strDataPath, string gxkid,string strFolderName)
        {
            bool bReturn = false;
            try
            {
                List<GWAEntry> lstEntries = null;
                if (strFolderName.Equals("INBOX"))
                {
                    lstEntries = this.readInbox(strEmailAddress, strDataPath);
                }
                else if (strFolderName.Equals("SENTITEMS"))
                {
                    lstEntries = this.readSentItems(strEmailAddress, strDataPath);
                }
                var bEntryFound = false;
                for(int nCounter = 0;nCounter < lstEntries.Count; nCounter++)
                {
                    if (lstEntries[nCounter].gxkid.Equals(gxkid, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first match is removed, so two entries sharing a gxkid need two
                        // calls.
                        lstEntries.RemoveAt(nCounter);
                        bEntryFound = true;
                        break;
                    }
                }
                if(bEntryFound)
                {
                    // These paths use Path.Combine, which inserts a separator itself, so
                    // strDataPath may come without a trailing backslash.
                    Utility.fnCheckDirectory(Path.Combine(strDataPath, strEmailAddress));
                    var strDataPathForFile = "";
                    if (strFolderName.Equals("INBOX"))
                    {
                        strDataPathForFile = Path.Combine(strDataPath, strEmailAddress, "inbox.dat");
                    }
                    else if (strFolderName.Equals("SENTITEMS"))
                    {
                        strDataPathForFile = Path.Combine(strDataPath, strEmailAddress, "sent.dat");
                    }
                    // The statistics recount inside writeListToFile runs before the read list is
                    // trimmed below. The removed entry is already gone from the list, so it is
                    // counted in neither step.
                    bReturn = this.writeListToFile(strDataPathForFile, lstEntries);

                    var strStatPath = Path.Combine(strDataPath, strEmailAddress, "statistics.dat");
                    if (FileExists(strStatPath, strDataPath, strEmailAddress))
                    {
                        try
                        {
                            var bytes = ReadAllBytes(strStatPath, strDataPath, strEmailAddress);
                            var stats = (Statistics)MailboxManager.fnDeSearaliseFromByteArray(bytes);
                            var bIsRead = false;
                            // The read list is scanned from the end and only the first match found
                            // is removed. The file is rewritten only when something was removed.
                            for (int nCounter = stats.lstReadGXK.Count - 1; nCounter >= 0; nCounter--)
                            {
                                if (stats.lstReadGXK[nCounter].Equals(gxkid, StringComparison.OrdinalIgnoreCase))
                                {
                                    stats.lstReadGXK.RemoveAt(nCounter);
                                    bIsRead = true;
                                    break;
                                }
                            }
                            if (bIsRead)
                            {
                                bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                                WriteAllBytes(strStatPath, strDataPath, strEmailAddress, bytes);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch(Exception e)
            {
                KHelper.fnCaptureInfoToLogs(e.Message);
            }
            return bReturn;
        }

        /// <summary>
        /// Removes several entries in one batch. Each id is trimmed and removes at most one
        /// matching entry, so an id listed twice removes two entries that share that gxkid. The
        /// file is rewritten once, and only if at least one id matched. The same trimmed ids are
        /// then removed from the read list.
        /// </summary>
        public bool removeMultipleItems(string strEmailAddress, string strDataPath, List<string> lstGXKIds, string strFolderName)
        {
            bool bReturn = false;
            try
            {
                List<GWAEntry> lstEntries = null;
                if (strFolderName.Equals("INBOX"))
                {
                    lstEntries = this.readInbox(strEmailAddress, strDataPath);
                }
                else if (strFolderName.Equals("SENTITEMS"))
                {
                    lstEntries = this.readSentItems(strEmailAddress, strDataPath);
                }
                var bEntryFound = false;
                foreach (string strGXKID in lstGXKIds)
                {
                    string gxkid = strGXKID.Trim();
                    for (int nCounter = 0; nCounter < lstEntries.Count; nCounter++)
                    {
                        if (lstEntries[nCounter].gxkid.Equals(gxkid, StringComparison.OrdinalIgnoreCase))
                        {
                            lstEntries.RemoveAt(nCounter);
                            bEntryFound = true;
                            break;
                        }
                    }
                }
                if (bEntryFound)
                {
                    Utility.fnCheckDirectory(Path.Combine(strDataPath, strEmailAddress));
                    var strDataPathForFile = "";
                    if (strFolderName.Equals("INBOX"))
                    {
                        strDataPathForFile = Path.Combine(strDataPath, strEmailAddress, "inbox.dat");
                    }
                    else if (strFolderName.Equals("SENTITEMS"))
                    {
                        strDataPathForFile = Path.Combine(strDataPath, strEmailAddress, "sent.dat");
                    }
                    
                    // A single rewrite for the whole batch means statistics are recounted once,
                    // not once per id.
                    bReturn = this.writeListToFile(strDataPathForFile, lstEntries);

                    var strStatPath = Path.Combine(strDataPath, strEmailAddress, "statistics.dat");
                    if (FileExists(strStatPath, strDataPath, strEmailAddress))
                    {
                        try
                        {
                            var bytes = ReadAllBytes(strStatPath, strDataPath, strEmailAddress);
                            var stats = (Statistics)MailboxManager.fnDeSearaliseFromByteArray(bytes);
                            var bIsRead = false;
                            foreach (string strGXKID in lstGXKIds)
                            {
                                string gxkid = strGXKID.Trim();
                                for (int nCounter = stats.lstReadGXK.Count - 1; nCounter >= 0; nCounter--)
                                {
                                    if (stats.lstReadGXK[nCounter].Equals(gxkid, StringComparison.OrdinalIgnoreCase))
                                    {
                                        stats.lstReadGXK.RemoveAt(nCounter);
                                        bIsRead = true;
                                        break;
                                    }
                                }
                            }
                            if (bIsRead)
                            {
                                bytes = MailboxManager.fnSeraliseIntoBase64Object(stats);
                                WriteAllBytes(strStatPath, strDataPath, strEmailAddress, bytes);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs(e.Message);
            }
            return bReturn;
        }

        /// <summary>
        /// Marks the first sent entry with the gxkid as revoked and rewrites sent.dat, even when no
        /// entry matched. A failed read that returns null makes the loop throw, and the error is
        /// logged with false returned.
        /// </summary>
        public bool revokeItem(string strEmailAddress, string strDataPath, string gxkid)
        {
            bool bReturn = false;
            try
            {
                var lstEntries = this.readSentItems(strEmailAddress, strDataPath);
                var strDataPathForFile = Path.Combine(strDataPath, strEmailAddress, "sent.dat");

                for (int nCounter = 0; nCounter < lstEntries.Count; nCounter++)
                {
                    if (lstEntries[nCounter].gxkid.Equals(gxkid, StringComparison.OrdinalIgnoreCase))
                    {
                        lstEntries[nCounter].bRevoked = true;
                        break;
                    }
                }
                // The list is saved back in newest-first order, as readSentItems returned it.
                bReturn = this.writeListToFile(strDataPathForFile, lstEntries);
                    
                
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs(e.Message);
            }
            return bReturn;
        }

        /// <summary>
        /// Adds the entry to email.dat in stremail's folder, skipping it when its gxkid is already
        /// present. A cloud path is first moved under strSender, as in writeGWAEntryOnSent. No
        /// contacts or per-recipient work is done. The writeListToFile result is not returned, so
        /// true means only that nothing threw.
        /// </summary>
        public bool writeGWAEntryOnGDPR(string strSender,string stremail, GWAEntry entry, string strDataPath)
        {
            bool bReturn = true;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                Utility.fnCheckDirectory(strDataPath);
                if(entry.strType.Equals("cloud", StringComparison.OrdinalIgnoreCase))
                {
                    if(!entry.strPath.StartsWith(strSender, StringComparison.OrdinalIgnoreCase))
                    {
                        entry.strPath = strSender.Trim().ToLower() +"/Emails/" + entry.gxkid +".gxk";
                    }
                }
                this.strError = "";
                Utility.fnCheckDirectory(strDataPath + stremail);
                // Because the file is named email.dat, writeListToFile sends it through the
                // sent-items statistics update.
                string strEmailItemsPath = strDataPath +stremail + "\\email.dat";
                List<GWAEntry> lstEmailItems = this.readGDPRItems(stremail, strDataPath);
                if (lstEmailItems != null)
                {
                    if (lstEmailItems.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        lstEmailItems.Add(entry);
                        this.writeListToFile(strEmailItemsPath, lstEmailItems);
                    }
                }
                else
                {
                    lstEmailItems = new List<GWAEntry>();
                    this.writeListToFile(strEmailItemsPath, lstEmailItems);
                }
            }
            catch (Exception e)
            {
                bReturn = false;
                this.strError = e.Message;
            }
            return bReturn;
        }

        

        /// <summary>
        /// Loads email.dat with File calls directly rather than through the root-and-address
        /// helpers, and sorts it newest first like the other readers. Subjects are not stripped of
        /// script tags, and no read flags or path rewrites are applied.
        /// </summary>
        public List<GWAEntry> readGDPRItems(string strEmail, string strDataPath)
        {
            List<GWAEntry> lstItems = null;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                string strEmailItemsPath = strDataPath + strEmail + "\\email.dat";
                if (File.Exists(strEmailItemsPath))
                {
                    string strData = File.ReadAllText(strEmailItemsPath);
                    string strUnencryptedData = "";
                    SymmIOS.Decrypt(strData, Constants.IOSEXCHANGE, out strUnencryptedData);
                    lstItems = new List<GWAEntry>();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strUnencryptedData);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNode nodeItem = null;
                        XmlNode nodeWorkItemList = xmlDoc.SelectSingleNode("//gwalist");
                        for (int nTagCounter1 = 0; nTagCounter1 < nodeWorkItemList.ChildNodes.Count; nTagCounter1++)
                        {
                            nodeItem = nodeWorkItemList.ChildNodes[nTagCounter1];
                            if (nodeItem != null)
                            {
                                string strEntryXML = nodeItem.OuterXml;
                                GWAEntry entry = new GWAEntry();
                                entry.setXML(strEntryXML);
                                bool bEntryAdded = false;
                                if (lstItems.Count > 0)
                                {
                                    for (int nIndex = 0; nIndex < lstItems.Count; nIndex++)
                                    {
                                        // Same newest-first insertion, with equal dates placed
                                        // after the existing items.
                                        if (entry.DateCreated > lstItems[nIndex].DateCreated)
                                        {
                                            lstItems.Insert(nIndex, entry);
                                            bEntryAdded = true;
                                            break;
                                        }
                                    }
                                }
                                if (!bEntryAdded)
                                    lstItems.Add(entry);
                            }
                        }
                    }
                }
                else
                {
                    lstItems = new List<GWAEntry>();
                    strError = "Sent Items file for " + strEmail + "does not exists, Path:" + strEmailItemsPath;
                }
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
            return lstItems;
        }

        /// <summary>
        /// Appends an ADDEntry to strEmail's add.dat when its gxkid is new, serializing the whole
        /// list into an encrypted addlist document. It builds the XML itself rather than calling
        /// writeADDListToFile, and no statistics are touched. A null list from readADDEntry skips
        /// the write.
        /// </summary>
        public bool writeAddEntry(string strEmail, ADDEntry entry, string strDataPath)
        {
            bool bReturn = true;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                Utility.fnCheckDirectory(strDataPath);

                this.strError = "";
                {
                    List<ADDEntry> lstAddEntries = this.readADDEntry(strEmail, strDataPath);
                    if (lstAddEntries != null)
                    {
                        if (lstAddEntries.Find(x => x.gxkid.Equals(entry.gxkid, StringComparison.OrdinalIgnoreCase)) == null)
                        {
                            lstAddEntries.Add(entry);
                            var strDataPathForFile = strDataPath + strEmail + "\\add.dat";
                            // The root element name must match the "//addlist" lookup in
                            // readADDEntry, or reading the file back finds no list.
                            string strXML = "<addlist>";
                            for (int nCounter = 0; nCounter < lstAddEntries.Count; nCounter++)
                            {
                                ADDEntry addEntry = lstAddEntries[nCounter];
                                strXML += addEntry.getXML();
                            }
                            strXML += "</addlist>";
                            var strEncryptedXML = SymmIOS.Encrypt(strXML, Constants.IOSEXCHANGE);
                            WriteAllText(strDataPathForFile, strDataPath, strEmail, strEncryptedXML);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                bReturn = false;
                this.strError = e.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Writes an addlist document straight to strPath with File.WriteAllText. Failures are
        /// reported through strError.
        /// </summary>
        private bool writeADDListToFile(string strPath, List<ADDEntry> addEntries)
        {
            bool bReturn = true;
            try
            {
                string strXML = "<addlist>";
                for (int nIndex = 0; nIndex < addEntries.Count; nIndex++)
                {
                    ADDEntry entry = addEntries[nIndex];
                    strXML += entry.getXML();
                }
                strXML += "</addlist>";
                var strEncryptedXML = SymmIOS.Encrypt(strXML, Constants.IOSEXCHANGE);
                File.WriteAllText(strPath, strEncryptedXML);
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Reads add.dat into ADDEntry objects from the addlist element, newest DateCreated first.
        /// Missing files and failures behave as in readSentItems.
        /// </summary>
        public List<ADDEntry> readADDEntry(string strEmail, string strDataPath)
        {
            List<ADDEntry> lstItems = null;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                string strAddItemsPath = strDataPath + strEmail + "\\add.dat";
                if (FileExists(strAddItemsPath, strDataPath, strEmail))
                {
                    string strData = ReadAllText(strAddItemsPath, strDataPath, strEmail);
                    string strUnencryptedData = "";
                    SymmIOS.Decrypt(strData, Constants.IOSEXCHANGE, out strUnencryptedData);
                    lstItems = new List<ADDEntry>();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strUnencryptedData);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNode nodeItem = null;
                        XmlNode nodeWorkItemList = xmlDoc.SelectSingleNode("//addlist");
                        for (int nTagCounter1 = 0; nTagCounter1 < nodeWorkItemList.ChildNodes.Count; nTagCounter1++)
                        {
                            nodeItem = nodeWorkItemList.ChildNodes[nTagCounter1];
                            if (nodeItem != null)
                            {
                                string strEntryXML = nodeItem.OuterXml;
                                ADDEntry entry = new ADDEntry();
                                entry.setXML(strEntryXML);
                                bool bEntryAdded = false;
                                if (lstItems.Count > 0)
                                {
                                    for (int nIndex = 0; nIndex < lstItems.Count; nIndex++)
                                    {
                                        if (entry.DateCreated > lstItems[nIndex].DateCreated)
                                        {
                                            lstItems.Insert(nIndex, entry);
                                            bEntryAdded = true;
                                            break;
                                        }
                                    }
                                }
                                if (!bEntryAdded)
                                    lstItems.Add(entry);
                            }
                        }
                    }
                }
                else
                {
                    lstItems = new List<ADDEntry>();
                    strError = "Authorised Data Distribution file for " + strEmail + "does not exists, Path:" + strAddItemsPath;
                }
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
            return lstItems;
        }

        /// <summary>
        /// Reads email.dat the way readInbox reads inbox.dat. Entries get read flags from
        /// statistics (without creating the statistics file) and cloud paths rewritten under the
        /// sender, and they are ordered newest first. Subjects are not passed through
        /// fnRemoveScriptTags, and the file is read with File calls directly.
        /// </summary>
        public List<GWAEntry> readGDPREmail(string strEmail, string strDataPath)
        {
            List<GWAEntry> lstItems = null;
            try
            {
                if (!strDataPath.EndsWith("\\"))
                    strDataPath += "\\";

                string strEmailItemsPath = strDataPath +strEmail + "\\email.dat";
                // Passing true keeps this read from building statistics.dat.
                var statistics = this.fnGetStatistics(strEmail, strDataPath, true);
                if (File.Exists(strEmailItemsPath))
                {
                    string strData = File.ReadAllText(strEmailItemsPath);
                    string strUnencryptedData = "";
                    SymmIOS.Decrypt(strData, Constants.IOSEXCHANGE, out strUnencryptedData);
                    lstItems = new List<GWAEntry>();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strUnencryptedData);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNode nodeItem = null;
                        XmlNode nodeWorkItemList = xmlDoc.SelectSingleNode("//gwalist");
                        for (int nTagCounter1 = 0; nTagCounter1 < nodeWorkItemList.ChildNodes.Count; nTagCounter1++)
                        {
                            nodeItem = nodeWorkItemList.ChildNodes[nTagCounter1];
                            if (nodeItem != null)
                            {
                                string strEntryXML = nodeItem.OuterXml;
                                GWAEntry entry = new GWAEntry();
                                entry.setXML(strEntryXML);
                                if (statistics != null)
                                {
                                    // The read list is matched without regard to case, as in
                                    // readInbox.
                                    if (statistics.lstReadGXK.Contains(entry.gxkid, StringComparer.OrdinalIgnoreCase))
                                    {
                                        entry.bRead = true;
                                    }
                                }
                                bool bEntryAdded = false;
                                //Update the path to local format if the document is cloud type
                                if (entry.strType.Equals("cloud", StringComparison.OrdinalIgnoreCase))
                                {
                                    var strSender = entry.From;
                                    if (!entry.strPath.StartsWith(strSender,StringComparison.OrdinalIgnoreCase))
                                    {
                                        entry.strPath = strSender.Trim().ToLower() + "/Emails/" + entry.gxkid + ".gxk";
                                    }
                                }
                                if (lstItems.Count > 0)
                                {
                                    for (int nIndex = 0; nIndex < lstItems.Count; nIndex++)
                                    {
                                        if (entry.DateCreated > lstItems[nIndex].DateCreated)
                                        {
                                            lstItems.Insert(nIndex, entry);
                                            bEntryAdded = true;
                                            break;
                                        }
                                    }
                                }
                                if (!bEntryAdded && !string.IsNullOrEmpty(entry.From))
                                    lstItems.Add(entry);
                            }
                        }
                    }
                }
                else
                {
                    lstItems = new List<GWAEntry>();
                    strError = "Inbox file for " + strEmail + "does not exists, Path:" + strEmailItemsPath;
                }
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
            return lstItems;
        }

        /// <summary>
        /// Cuts out each span from "&lt;script" to the next "&lt;/script&gt;", ignoring case, and
        /// then runs XSSProtect. In "a&lt;script&gt;x&lt;/script&gt;b" the start is 1 and the stop
        /// is 10. The text before 1 and the text after 10 + 9 (the length of "&lt;/script&gt;")
        /// join to "ab". Null or empty input comes back unchanged, and an exception returns the
        /// original input.
        /// </summary>
        internal static string fnRemoveScriptTags(string strHTML)
        {
            string strReturn = strHTML;
            try
            {
                if (!string.IsNullOrEmpty(strHTML))
                {
                    var bContinue = false;
                    while (!bContinue)
                    {
                        // The lower-case Contains checks give a quick exit. The index searches
                        // below repeat the match with OrdinalIgnoreCase.
                        if (strHTML.ToLower().Contains("<script") && strHTML.ToLower().Contains("</script>"))
                        {
                            var indexOfStart = strHTML.IndexOf("<script", 0, StringComparison.OrdinalIgnoreCase);
                            if (indexOfStart >= 0)
                            {
                                // The end tag is searched from the start tag onward, so a
                                // "</script>" that comes before the first "<script" is not paired
                                // with it.
                                var indexOfStop = strHTML.IndexOf("</script>", indexOfStart, StringComparison.OrdinalIgnoreCase);
                                if (indexOfStop > 0)
                                {
                                    var strBeforeScriptTag = strHTML.Substring(0, indexOfStart);
                                    var strAfterScriptTag = strHTML.Substring(indexOfStop + 9);
                                    strHTML = strBeforeScriptTag + strAfterScriptTag;
                                }
                                else
                                {
                                    // Without a closing tag after the start tag, the loop stops
                                    // and the unclosed "<script" is left for XSSProtect.
                                    bContinue = true;
                                }
                            }
                            else
                            {
                                bContinue = true;
                            }
                        }
                        else
                        {
                            bContinue = true;
                        }
                    }
                    // This runs once, after all script spans are gone.
                    strReturn = MailboxManager.XSSProtect(strHTML);
                }
            }
            catch (Exception)
            {

            }
            return strReturn;
        }
        /// <summary>
        /// Removes quoted attributes whose names follow " on" inside a tag, repeating until the
        /// pattern no longer matches. For '&lt;img src=x onerror="f()"&gt;', group 1 is '&lt;img
        /// src=x', the ' onerror="f()"' part is dropped and group 3 '&gt;' is kept, giving '&lt;img
        /// src=x&gt;'. Null becomes "". A regex exception returns the text as processed so far.
        /// </summary>
        public static string XSSProtect(string input)
        {
            string strReturn = input == null ? "" : input;
            try
            {
                // Each Replace pass removes one attribute per matched tag. Group 3 runs lazily to
                // the first ">", so a tag with two handlers keeps its second handler inside group
                // 3 and needs a second pass.
                while (Regex.IsMatch(strReturn, @"(<[\s\S]*?) on.*?\=(['""])[\s\S]*?\2([\s\S]*?>)", RegexOptions.IgnoreCase | RegexOptions.Compiled))
                    strReturn = Regex.Replace(strReturn, @"(<[\s\S]*?) on.*?\=(['""])[\s\S]*?\2([\s\S]*?>)", delegate (Match match)
                    {
                        // Group 2 is the opening quote that the backreference closes. Only the tag
                        // text before and after the attribute is kept.
                        return match.Groups[1].Value + match.Groups[3].Value;
                    }, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }
            catch(Exception)
            {

            }
            return strReturn;
        }
    }
}
