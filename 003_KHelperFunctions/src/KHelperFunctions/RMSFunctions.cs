/*
 * Keeps a store of requests, each a request element with requester, requestid, gxkid, emails,
 * reasonforrequest, status, reasonfordeny, created, modified, sender, subject and an optional
 * senton. The store is either a local file read through KSecure.SymmIOS.Decrypt or rows of a MySQL
 * rms table. Each operation has a file form and a _Cloud form that takes a MySqlConnection: adding
 * a request (or reusing a non-denied one with the same requester, gxkid and email set), looking up
 * requests by request id or requester, listing requests, and changing a status. The file forms
 * load an XmlDocument rooted at rms; those that write save it and then pass the path to
 * KHelper.EncryptFileData. Cloud rows hold only the inner XML of one request, encrypted with
 * KSecure.SymmIOS.Encrypt, and every cloud method closes the connection it was given before
 * returning.
 */
using System;
using System.IO;
using System.Xml;
using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using Newtonsoft.Json;
using System.Data.SqlClient;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using System.Reflection;

namespace KHelperFunctions
{
    /// <summary>
    /// Holds only static methods and no fields, so nothing is cached between calls; the file or the
    /// rms table is the only state the methods share, and each call reads it afresh.
    /// </summary>
    public class RMSFunctions
    {
        /// <summary>
        /// Core function of Request middleware Server, Adds the request to the XML
        /// </summary>
        /// <param name="RMSFilePath"></param>
        /// <param name="strRequester"></param>
        /// <param name="gxkid"></param>
        /// <param name="reasonforrequest"></param>
        /// <param name="emails"></param>
        /// <param name="requestid"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool fnAddRMSRequest(string sender, string RMSFilePath,string strRequester,string gxkid, string reasonforrequest, string emails,string strsubject,string senton, out string requestid, out string strerror)
        {
            // Returns true when a request was either created or matched, with requestid holding
            // the new GUID or the id of the matched request. False with an empty strerror means
            // the existing file could not be decrypted. False with strerror set means an exception
            // was caught, for example from an unparseable senton.
            bool blnret = false;
            requestid = string.Empty;

            strerror = string.Empty;
            try
            {

                // The GUID is made before any lookup. It is used only when a new request is
                // written, and is replaced by the stored id when an existing request matches.
                string Requestid = System.Guid.NewGuid().ToString();
                requestid = Requestid;
                // dt only feeds the optional senton element; when senton is empty it keeps the
                // current time but is never written anywhere.
                DateTime dt = DateTime.Now;
                if (!string.IsNullOrEmpty(senton))
                {
                    // Parsing with the invariant culture makes the result independent of the
                    // server's culture settings. Text that does not parse throws, is caught at the
                    // end, and nothing is written.
                    dt = Convert.ToDateTime(senton, System.Globalization.CultureInfo.InvariantCulture);
                }
                //Firstly check if file is present or not 

                if (File.Exists(RMSFilePath))
                {
                    // The whole file is read and decrypted in one piece; the decrypted text is
                    // expected to be an rms root holding request elements.
                    string text = File.ReadAllText(RMSFilePath);
                    string strtext = string.Empty;
                    // On decrypt failure the method only logs and falls through with blnret false
                    // and strerror empty; the file is left as it was.
                    if (!KSecure.SymmIOS.Decrypt(text, KSecure.Constants.IOSEXCHANGE, out strtext))
                    {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");

                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        // The test is on the raw file text, not on the decrypted text. An empty
                        // file leaves doc with no root, so the query below finds nothing and the
                        // empty-file branch further down rebuilds the document.
                        if (!string.IsNullOrEmpty(text))
                        {
                            doc.LoadXml(strtext);
                        }
                        XmlNodeList nodelist = doc.SelectNodes("/rms/request");

                        // With no request elements, control goes to the else branch, which either
                        // writes a new document (empty file) or appends to the existing rms root.
                        if (nodelist.Count > 0)
                        {
                            bool blnFound = false;
                            // Split always yields at least one entry, so emaillist.Count is at
                            // least 1 and a stored request with an empty emails element can never
                            // be treated as a match.
                            List<string> emaillist = emails.Split(';').ToList();
                            // The first stored request that matches wins; the break after saving
                            // stops the scan, so later requests with the same values are not
                            // touched.
                            foreach (XmlNode node in nodelist)
                            {
                                //Check if node contains the same gxkid,emails
                                // Further check if gxkid and emails are same with same status of other requestid and not requested or denied 
                                //if the above statement is true then there is no need to create a new request and there is already a request created for the same gxkid and emails.

                                XmlNode subNode = node;
                                XmlNode nodegxkid = node.SelectSingleNode("gxkid");
                                XmlNode xmlnodestatus = node.SelectSingleNode("status");
                                string gxkidfromxml = string.Empty;
                                if (nodegxkid != null)
                                {
                                    gxkidfromxml = nodegxkid.InnerText;
                                }

                                // A request without an emails element reads as an empty string
                                // here, which can never satisfy the email comparison below.
                                XmlNode nodeEmails = node.SelectSingleNode("emails");
                                string emailfromxml = string.Empty;
                                if (nodeEmails != null)
                                {
                                    emailfromxml = nodeEmails.InnerText;
                                }
                                string strStatus = xmlnodestatus.InnerText;
                                XmlNode xmlnoderequester = node.SelectSingleNode("requester");
                                string requesterfromxml = string.Empty;
                                if (xmlnoderequester != null)
                                {
                                    requesterfromxml = xmlnoderequester.InnerText;
                                }
                                // A stored request is a candidate only when gxkid and requester
                                // match ignoring case and its status is anything other than
                                // Denied. Requested and any other status both count, so only a
                                // denied request leads to a fresh one being created.
                                if (gxkidfromxml.Equals(gxkid, StringComparison.OrdinalIgnoreCase) && !strStatus.Equals("Denied", StringComparison.OrdinalIgnoreCase)&& requesterfromxml.Equals(strRequester, StringComparison.OrdinalIgnoreCase))
                                {
                                    // icount counts incoming entries found in the stored list, and
                                    // only when both lists have the same length. Example: stored
                                    // "p;q" and incoming "Q;p" give lengths 2 and 2, both entries
                                    // found, icount 2, a match regardless of order; incoming "p"
                                    // against the same stored value gives lengths 1 and 2, so
                                    // icount stays 0 and there is no match.
                                    int icount = 0;
                                    if (!string.IsNullOrEmpty(emailfromxml))
                                    {
                                        List<string> emailfromlist = emailfromxml.Split(';').ToList();
                                        foreach (string stremail in emaillist)
                                        {
                                            if (emailfromlist.Contains(stremail, StringComparer.OrdinalIgnoreCase) && emailfromlist.Count == emaillist.Count)
                                            {
                                                icount++;
                                            }
                                        }
                                    }

                                    // On a match nothing new is created: the stored request id is
                                    // returned, modified is set to now, and the reason is replaced
                                    // only if a non-empty one was passed. created, status, emails
                                    // and the other elements keep their values.
                                    if (icount == emaillist.Count)
                                    {
                                        blnret = true;
                                        // Overwrites the fresh GUID assigned earlier, so the
                                        // caller receives the id of the request already on file.
                                        requestid = node.SelectSingleNode("requestid").InnerText;
                                        XmlNode subnode2 = doc.SelectSingleNode("/rms");
                                        XmlNode subnode3 = doc.SelectSingleNode("/rms");
                                        XmlNode modifiedtime = node.SelectSingleNode("modified");
                                        XmlNode OldModifiedTime = node.SelectSingleNode("modified");
                                        XmlNode reasonnode = node.SelectSingleNode("reasonforrequest");
                                        XmlNode oldReasonNode = node.SelectSingleNode("reasonforrequest");
                                        if (modifiedtime != null)
                                        {
                                            // Timestamps use the local clock in yyyy/MM/dd
                                            // HH:mm:ss, the format written everywhere in this
                                            // class; being fixed-width and year first, these
                                            // strings sort in time order.
                                            modifiedtime.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                            node.ReplaceChild(modifiedtime, OldModifiedTime);
                                            subnode3.ReplaceChild(node, subNode);
                                            doc.ReplaceChild(subnode3, subnode2);
                                        }
                                        // An empty reason keeps the stored reason rather than
                                        // blanking it.
                                        if (!string.IsNullOrEmpty(reasonforrequest))
                                        {
                                            reasonnode.InnerText = reasonforrequest;
                                            node.ReplaceChild(reasonnode, oldReasonNode);
                                            subnode3.ReplaceChild(node, subNode);
                                            doc.ReplaceChild(subnode3, subnode2);
                                        }
                                        blnFound = true;
                                        // Save writes the edited XML to the same path, and the
                                        // path is then handed to KHelper.EncryptFileData. The
                                        // readers pass the file text to Decrypt, so these two
                                        // calls stay together and in this order.
                                        doc.Save(RMSFilePath);
                                       KHelper.EncryptFileData(RMSFilePath);
                                        break;
                                    }
                                }
                            }

                            // Reached when no stored request matched. The new request is appended
                            // as the last child of the rms root, so this branch depends on that
                            // root being present.
                            if (!blnFound)
                            {
                                //Create node under Request
                                XmlNode newrequestnode = doc.CreateNode(XmlNodeType.Element, "request", null);
                                // Create requester
                                XmlNode newrequester = doc.CreateNode(XmlNodeType.Element, "requester", null);
                                newrequester.InnerText = strRequester;

                                //Create RequestID
                                XmlNode newrequestidnode = doc.CreateNode(XmlNodeType.Element, "requestid", null);
                                newrequestidnode.InnerText = Requestid;
                                //Create GXKID
                                XmlNode newxmlnodeGXKID = doc.CreateNode(XmlNodeType.Element, "gxkid", null);
                                newxmlnodeGXKID.InnerText = gxkid;

                                //Create newemailnode
                                XmlNode newxmlnodeEmails = doc.CreateNode(XmlNodeType.Element, "emails", null);
                                newxmlnodeEmails.InnerText = emails;

                                //Create newreasoncodenode
                                XmlNode newxmlnodereasoncodenode = doc.CreateNode(XmlNodeType.Element, "reasonforrequest", null);
                                newxmlnodereasoncodenode.InnerText = reasonforrequest;

                                XmlNode newstatusnode = doc.CreateNode(XmlNodeType.Element, "status", null);
                                // Every new request starts as Requested with an empty
                                // reasonfordeny; fnChangeRMSStatus later rewrites both.
                                newstatusnode.InnerText = "Requested";

                                XmlNode newdeniedreasonnode = doc.CreateNode(XmlNodeType.Element, "reasonfordeny", null);
                                newdeniedreasonnode.InnerText = "";

                                XmlNode newcreatenode = doc.CreateNode(XmlNodeType.Element, "created", null);
                                // created and modified come from separate DateTime.Now calls, so
                                // they can differ by a second if the clock ticks between them.
                                newcreatenode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode newmodifiednode = doc.CreateNode(XmlNodeType.Element, "modified", null);
                                newmodifiednode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode newsendernode = doc.CreateNode(XmlNodeType.Element, "sender", null);
                                newsendernode.InnerText = sender;

                                XmlNode newsubjectnode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                                newsubjectnode.InnerText = strsubject;

                                // Children are appended in the same order in which the
                                // KParameterXmlGenerator branches add their parameters. All
                                // readers in this class look elements up by name.
                                newrequestnode.AppendChild(newrequester);
                                newrequestnode.AppendChild(newrequestidnode);
                                newrequestnode.AppendChild(newxmlnodeGXKID);
                                newrequestnode.AppendChild(newxmlnodeEmails);
                                newrequestnode.AppendChild(newxmlnodereasoncodenode);
                                newrequestnode.AppendChild(newstatusnode);
                                newrequestnode.AppendChild(newdeniedreasonnode);
                                newrequestnode.AppendChild(newcreatenode);
                                newrequestnode.AppendChild(newmodifiednode);
                                newrequestnode.AppendChild(newsendernode);
                                newrequestnode.AppendChild(newsubjectnode);
                                // senton is written only when one was supplied, reformatted from
                                // the parsed dt, so readers must allow it to be absent.
                                if (!string.IsNullOrEmpty(senton))
                                {
                                    //Create Senton node
                                    XmlNode sentonnode = doc.CreateNode(XmlNodeType.Element, "senton", null);
                                    sentonnode.InnerText = dt.ToString("yyyy/MM/dd HH:mm:ss");
                                    newrequestnode.AppendChild(sentonnode);
                                }

                                // oldnode and newnode refer to the same rms element. The request
                                // is appended to it directly, and the ReplaceChild call then
                                // passes that element as both arguments.
                                XmlNode oldnode = doc.SelectSingleNode("/rms");
                                XmlNode newnode = doc.SelectSingleNode("/rms");
                                newnode.AppendChild(newrequestnode);

                                doc.ReplaceChild(newnode, oldnode);
                                // Same save-then-KHelper.EncryptFileData pair as the match path
                                // above.
                                doc.Save(RMSFilePath);
                                KHelper.EncryptFileData(RMSFilePath);
                                blnret = true;
                            }
                        }
                        else
                        {
                            // An empty file gets a complete new document built as text; a
                            // non-empty file that has a root but no requests gets the request
                            // appended through the DOM in the else part.
                            if (string.IsNullOrEmpty(text))
                            {
                                // Parameters are added in the same order as the DOM branches use,
                                // and the generator output is wrapped by hand in rms and request
                                // elements so the file has one shape whichever branch wrote it.
                                KParameterXmlGenerator param = new KParameterXmlGenerator();
                                param.fnAddParameter("requester", strRequester, true);
                                param.fnAddParameter("requestid", Requestid, true);
                                param.fnAddParameter("gxkid", gxkid, true);
                                param.fnAddParameter("emails", emails, true);
                                param.fnAddParameter("reasonforrequest", reasonforrequest, true);
                                param.fnAddParameter("status", "Requested", true);
                                param.fnAddParameter("reasonfordeny", "", true);
                                param.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);
                                param.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);
                                param.fnAddParameter("sender", sender, true);
                                param.fnAddParameter("subject", strsubject, true);
                                if (!string.IsNullOrEmpty(senton))
                                {
                                    param.fnAddParameter("senton", dt.ToString("yyyy/MM/dd HH:mm:ss"), true);
                                }
                                string strxml = "<rms>" + "<request>" + param.fnGetXml("", false) + "</request></rms>";
                                // WriteAllText replaces any previous content; the path is then
                                // passed to KHelper.EncryptFileData like every other write in this
                                // class.
                                File.WriteAllText(RMSFilePath, strxml);
                                KHelper.EncryptFileData(RMSFilePath);
                                blnret = true;
                            }

                            else
                            {
                                //Create node under Request
                                XmlNode newrequestnode = doc.CreateNode(XmlNodeType.Element, "request", null);
                                // Create requester
                                XmlNode newrequester = doc.CreateNode(XmlNodeType.Element, "requester", null);
                                // This block repeats the append logic of the matched-list branch.
                                // A change to the request layout has to be made there, here and in
                                // both KParameterXmlGenerator blocks.
                                newrequester.InnerText = strRequester;
                                //Create RequestID
                                XmlNode newrequestidnode = doc.CreateNode(XmlNodeType.Element, "requestid", null);
                                newrequestidnode.InnerText = Requestid;
                                //Create GXKID
                                XmlNode newxmlnodeGXKID = doc.CreateNode(XmlNodeType.Element, "gxkid", null);
                                newxmlnodeGXKID.InnerText = gxkid;

                                //Create newemailnode
                                XmlNode newxmlnodeEmails = doc.CreateNode(XmlNodeType.Element, "emails", null);
                                newxmlnodeEmails.InnerText = emails;

                                //Create newreasoncodenode
                                XmlNode newxmlnodereasoncodenode = doc.CreateNode(XmlNodeType.Element, "reasonforrequest", null);
                                newxmlnodereasoncodenode.InnerText = reasonforrequest;

                                XmlNode newstatusnode = doc.CreateNode(XmlNodeType.Element, "status", null);
                                newstatusnode.InnerText = "Requested";

                                XmlNode newdeniedreasonnode = doc.CreateNode(XmlNodeType.Element, "reasonfordeny", null);
                                newdeniedreasonnode.InnerText = "";

                                XmlNode newcreatenode = doc.CreateNode(XmlNodeType.Element, "created", null);
                                newcreatenode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode newmodifiednode = doc.CreateNode(XmlNodeType.Element, "modified", null);
                                newmodifiednode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode newsendernode = doc.CreateNode(XmlNodeType.Element, "sender", null);
                                newsendernode.InnerText = sender;

                                XmlNode newsubjectnode = doc.CreateNode(XmlNodeType.Element, "subject", null);
                                newsubjectnode.InnerText = strsubject;

                                newrequestnode.AppendChild(newrequester);
                                newrequestnode.AppendChild(newrequestidnode);
                                newrequestnode.AppendChild(newxmlnodeGXKID);
                                newrequestnode.AppendChild(newxmlnodeEmails);
                                newrequestnode.AppendChild(newxmlnodereasoncodenode);
                                newrequestnode.AppendChild(newstatusnode);
                                newrequestnode.AppendChild(newdeniedreasonnode);
                                newrequestnode.AppendChild(newcreatenode);
                                newrequestnode.AppendChild(newmodifiednode);
                                newrequestnode.AppendChild(newsendernode);
                                newrequestnode.AppendChild(newsubjectnode);

                                if (!string.IsNullOrEmpty(senton))
                                {
                                    //Create Senton node
                                    XmlNode sentonnode = doc.CreateNode(XmlNodeType.Element, "senton", null);
                                    sentonnode.InnerText = dt.ToString("yyyy/MM/dd HH:mm:ss");
                                    newrequestnode.AppendChild(sentonnode);
                                }

                                XmlNode oldnode = doc.SelectSingleNode("/rms");
                                XmlNode newnode = doc.SelectSingleNode("/rms");
                                newnode.AppendChild(newrequestnode);

                                doc.ReplaceChild(newnode, oldnode);
                                // After appending, the document is saved and passed to
                                // KHelper.EncryptFileData before true is returned.
                                doc.Save(RMSFilePath);
                                KHelper.EncryptFileData(RMSFilePath);
                                blnret = true;

                            }

                        }
                    }
                }
                else
                {
                    //Create node under Request
                    KParameterXmlGenerator param = new KParameterXmlGenerator();
                    // A missing file is created from scratch holding this one request. The folder
                    // in RMSFilePath must already exist, or WriteAllText throws and the catch
                    // returns false.
                    param.fnAddParameter("requester", strRequester, true);
                    param.fnAddParameter("requestid", Requestid, true);
                    param.fnAddParameter("gxkid", gxkid, true);
                    param.fnAddParameter("emails", emails, true);
                    param.fnAddParameter("reasonforrequest", reasonforrequest, true);
                    param.fnAddParameter("status", "Requested", true);
                    param.fnAddParameter("reasonfordeny", "", true);
                    param.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);
                    param.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);
                    param.fnAddParameter("sender", sender, true);
                    param.fnAddParameter("subject", strsubject, true);
                    if (!string.IsNullOrEmpty(senton))
                    {
                        param.fnAddParameter("senton", dt.ToString("yyyy/MM/dd HH:mm:ss"), true);
                    }
                    string strxml = "<rms>" + "<request>" + param.fnGetXml("", false) + "</request></rms>";
                    File.WriteAllText(RMSFilePath, strxml);
                    KHelper.EncryptFileData(RMSFilePath);
                    blnret = true;
                }
            }
            catch (Exception ex)
            {
                // requestid was already set to the GUID before anything could throw, so callers
                // must check the result and not just whether requestid is non-empty.
                strerror = ex.Message;
            }
            return blnret;
        }

        public static bool fnAddRMSRequest_Cloud(MySqlConnection connection, string sender, string strRequester, string gxkid, string reasonforrequest, string emails, out string requestid, string strsubject, string senton, out string strerror)
        {
            // Cloud form of fnAddRMSRequest. It looks for a non-denied row with the same gxkid,
            // requester and email set, updates that row when a reason is given, and otherwise
            // inserts a new row. Unlike the file form, exceptions are rethrown after strerror is
            // set, and the connection is closed on every exit.
            bool blnret = false;
            MySqlDataReader ldrreader = null;
            strerror = string.Empty;
            requestid = string.Empty;
            strerror = string.Empty;
            try
            {
                // Rows are chosen by gxkid alone, ignoring case; requester, status and emails are
                // compared in C# after each row's xmldata is decrypted.
                MySqlCommand ldcmd = new MySqlCommand("SELECT requestid,xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid)", connection);
                ldcmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                ldrreader = ldcmd.ExecuteReader();

                while (ldrreader.Read())
                {
                    string xmldata = ldrreader["xmldata"].ToString();
                    string strxmldata = string.Empty;
                    // The Decrypt result is not checked. Whatever lands in strxmldata is parsed,
                    // and an empty result wraps to an empty request element that matches nothing.
                    KSecure.SymmIOS.Decrypt(xmldata, KSecure.Constants.IOSEXCHANGE, out strxmldata);
                    
                    // With an empty strRequester no row is examined, so the method always ends up
                    // inserting a new request.
                    if (!string.IsNullOrEmpty(strRequester))
                    {
                        // Rows store only the inner XML of a request, the same text the update and
                        // insert below write, so a request element is wrapped around it to give
                        // the node queries a root.
                        strxmldata = "<request>" + strxmldata + "</request>";
                        XmlDocument doc1 = new XmlDocument();
                        if (!string.IsNullOrEmpty(strxmldata))
                        {
                            doc1.LoadXml(strxmldata);
                        }
                        XmlNodeList nodelist = doc1.SelectNodes("/request");
                        foreach (XmlNode node in nodelist)
                        {
                            if (nodelist.Count > 0)
                            {
                                // The incoming email list is rebuilt for every node; it depends
                                // only on the emails argument, so each build gives the same list.
                                List<string> emaillist = emails.Split(';').ToList();
                                //Check if node contains the same gxkid,emails
                                // Further check if gxkid and emails are same with same status of other requestid and not requested or denied 
                                //if the above statement is true then there is no need to create a new request and there is already a request created for the same gxkid and emails.
                                XmlNode requesterxmlnode = node.SelectSingleNode("requester");
                                XmlNode nodegxkidnode = node.SelectSingleNode("gxkid");
                                XmlNode nodeEmails = node.SelectSingleNode("emails");
                                XmlNode xmlnodestatus = node.SelectSingleNode("status");
                                XmlNode xmlnoderequester = node.SelectSingleNode("requester");
                                string strrequester = string.Empty;
                                if (xmlnoderequester != null)
                                {
                                    strrequester = xmlnoderequester.InnerText;
                                }

                                // A row whose XML lacks requester, gxkid or emails is skipped
                                // without error.
                                if (requesterxmlnode != null && nodegxkidnode != null && nodeEmails != null)
                                {
                                    string requesterinxml = requesterxmlnode.InnerText;
                                    string gxkidfromxml = nodegxkidnode.InnerText;
                                    string emailfromxml = nodeEmails.InnerText;
                                    string strStatus = xmlnodestatus.InnerText;
                                    // Both requester values come from the same requester element.
                                    // A row qualifies when requester and gxkid match ignoring case
                                    // and its status is not Denied, as in the file form.
                                    if (requesterinxml.Equals(strRequester, StringComparison.OrdinalIgnoreCase) && gxkid.Equals(gxkidfromxml, StringComparison.OrdinalIgnoreCase) && !strStatus.Equals("Denied", StringComparison.OrdinalIgnoreCase)&& strrequester.Equals(strRequester, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Same email rule as the file form: both lists must have
                                        // equal length, and every incoming entry must appear in
                                        // the stored list, in any order and ignoring case.
                                        // Example: stored "p;q" and incoming "q" give lengths 2
                                        // and 1, so icount stays 0 and there is no match.
                                        int icount = 0;
                                        if (!string.IsNullOrEmpty(emailfromxml))
                                        {
                                            List<string> emailfromlist = emailfromxml.Split(';').ToList();
                                            foreach (string stremail in emaillist)
                                            {
                                                if (emailfromlist.Contains(stremail, StringComparer.OrdinalIgnoreCase) && emailfromlist.Count == emaillist.Count)
                                                {
                                                    icount++;
                                                }
                                            }
                                        }

                                        if (icount == emaillist.Count)
                                        {
                                            blnret = true;
                                            // The id is taken from the row's requestid column
                                            // rather than from the XML.
                                            requestid = ldrreader["requestid"].ToString();
                                            // break leaves only the node loop. The outer while
                                            // keeps reading rows, so if several rows qualify,
                                            // requestid ends up holding the last one read.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // A MySqlConnection allows one open data reader at a time, so this reader is
                // closed before any further command runs on the same connection.
                if (ldrreader != null)
                {
                    ldrreader.Close();
                    ldrreader = null;
                }

                // A non-empty requestid here means a matching row was found; that row is fetched
                // again by gxkid and requestid so its XML can be edited.
                if (!string.IsNullOrEmpty(requestid))
                {
                    MySqlCommand cmdget = new MySqlCommand("SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)", connection);
                    cmdget.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                    cmdget.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid;
                    ldrreader = cmdget.ExecuteReader();
                    string strxmldata = string.Empty;
                    // If several rows share this gxkid and requestid, only the last one read is
                    // kept in strxmldata.
                    while (ldrreader.Read())
                    {
                        KSecure.SymmIOS.Decrypt(ldrreader["xmldata"].ToString(), KSecure.Constants.IOSEXCHANGE, out strxmldata);
                        strxmldata = "<request>" + strxmldata + "</request>";
                    }
                    if (ldrreader != null)
                    {
                        ldrreader.Close();
                        ldrreader = null;
                    }
                    XmlDocument doc1 = new XmlDocument();
                    if (!string.IsNullOrEmpty(strxmldata))
                    {
                        doc1.LoadXml(strxmldata);
                    }
                    XmlNodeList nodelist = doc1.SelectNodes("/request");
                    foreach (XmlNode node in nodelist)
                    {
                        if (nodelist.Count > 0)
                        {
                            XmlNode modifiedtime = node.SelectSingleNode("modified");
                            XmlNode OldModifiedTime = node.SelectSingleNode("modified");
                            XmlNode reasonnode = node.SelectSingleNode("reasonforrequest");
                            XmlNode oldReasonNode = node.SelectSingleNode("reasonforrequest");
                            // Only a non-empty reason leads to a write. With an empty reason,
                            // blnret stays true from the match, no UPDATE runs, and, unlike the
                            // file form, modified is not refreshed.
                            if (!string.IsNullOrEmpty(reasonforrequest))
                            {
                                reasonnode.InnerText = reasonforrequest;
                                node.ReplaceChild(reasonnode, oldReasonNode);
                                if (modifiedtime != null)
                                {
                                    modifiedtime.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                    node.ReplaceChild(modifiedtime, OldModifiedTime);
                                }

                                // node.InnerXml is the request's children without the wrapper,
                                // which is the stored row format, so later reads can wrap it
                                // again.
                                string xmldata = KSecure.SymmIOS.Encrypt(node.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                // Only the column side uses Lower here, so gxkid and requestid are
                                // lowercased in C# before binding. modification_date is kept as a
                                // column next to the modified element inside the XML.
                                MySqlCommand ldcmd1 = new MySqlCommand("UPDATE rms SET xmldata=@xmldata, modification_date=@modification_date WHERE Lower(gxkid)=@gxkid AND Lower(requestid)=@requestid", connection);
                                ldcmd1.Parameters.Add("@xmldata", MySqlDbType.VarChar).Value = xmldata;
                                ldcmd1.Parameters.Add("@modification_date", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                ldcmd1.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid.ToLower();
                                ldcmd1.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid.ToLower();
                                int iret = ldcmd1.ExecuteNonQuery();
                                // If the UPDATE touched no row, blnret becomes false and the
                                // insert branch below creates a new request with a new id.
                                if (iret >= 1)
                                {
                                    blnret = true;
                                    break;
                                }
                                else
                                {
                                    blnret = false;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Reached when no row matched, when strRequester was empty, or when the UPDATE
                // changed nothing; requestid is replaced by a new GUID in every case.
                if(!blnret)
                { 
                    //Create new request id
                    string Requestid = System.Guid.NewGuid().ToString();
                    requestid = Requestid;
                    // Here there is a need to create a new request
                    KParameterXmlGenerator param = new KParameterXmlGenerator();
                       // Parameter order differs from the file form: sender and subject come
                       // before created and modified. Every reader in this class looks elements up
                       // by name, so the order does not affect them.
                       param.fnAddParameter("requester", strRequester, true);
                       param.fnAddParameter("requestid", Requestid, true);
                       param.fnAddParameter("gxkid", gxkid, true);
                       param.fnAddParameter("emails", emails, true);
                       param.fnAddParameter("reasonforrequest", reasonforrequest, true);
                       param.fnAddParameter("status", "Requested", true);
                    param.fnAddParameter("sender", sender, true);
                    param.fnAddParameter("reasonfordeny", "", true);
                    param.fnAddParameter("subject", strsubject, true);
                    if (!string.IsNullOrEmpty(senton))
                    {
                        // senton is parsed only on this insert path in the cloud form, so an
                        // unparseable value fails only when a new row is about to be written.
                        DateTime dt = Convert.ToDateTime(senton, System.Globalization.CultureInfo.InvariantCulture);
                        param.fnAddParameter("senton", dt.ToString("yyyy/MM/dd HH:mm:ss"), true);
                    }
                       param.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);
                       param.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);
                       // The stored text is the generator output with no request or rms wrapper,
                       // the same form the readers wrap in a request element.
                       string strxml = param.fnGetXml("", false);
                    string xmldata = KSecure.SymmIOS.Encrypt(strxml, KSecure.Constants.IOSEXCHANGE);
                    // gxkid, requestid and sender are stored both as columns and inside the
                    // encrypted XML. The SELECTs filter on the columns, and
                    // fnAllRequestforSender_Cloud finds this row through the sender column.
                    MySqlCommand ldcmd1 = new MySqlCommand("INSERT INTO rms (creation_date,modification_date,gxkid,requestid,sender,xmldata) VALUES (@creation_date,@modification_date,@gxkid,@requestid,@sender,@xmldata)", connection);
                    ldcmd1.Parameters.Add("@creation_date", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    ldcmd1.Parameters.Add("@modification_date", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    ldcmd1.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                    ldcmd1.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid;
                    ldcmd1.Parameters.Add("@sender", MySqlDbType.VarChar).Value = sender;
                    ldcmd1.Parameters.Add("@xmldata", MySqlDbType.VarChar).Value = xmldata;
                    ldcmd1.ExecuteNonQuery();
                    blnret = true;
                }
                }
            catch (Exception exe)
            {
                // strerror is set before rethrowing, but the caller receives the exception and not
                // the out values.
                blnret = false;
                strerror = exe.Message;
                throw;
            }
            finally
            {
                if (ldrreader != null)
                {
                    ldrreader.Close();
                    ldrreader = null;
                }
                if(connection!=null)
                {
                    // The caller's connection is closed on success and failure alike; it has to be
                    // opened again before it is passed to another method here.
                    connection.Close();
                }
            }
            return blnret;
        }


        /// <summary>
        /// Gets the status of the file, this can be requester or the GXK ID
        /// </summary>
        /// <param name="gxkid"></param>
        /// <returns></returns>
        public static bool fnCheckRMSStatus_Cloud(MySqlConnection connection, string gxkid,string requestid, string  requster, out string strerror, out string requestxml)
        {
            // Looks up requests for gxkid either by request id, returning that one request, or by
            // requester, returning every matching request. It returns false with a message only
            // when a request id was given and not found. A requester with no requests yields true
            // and an empty requestxml.
            bool blnret = false;
            MySqlDataReader ldrreader = null;
            MySqlCommand ldcmd = null;
            strerror = string.Empty;
            requestxml = string.Empty;
            try
            {
                // requestid takes precedence over requster. When both are empty no command is
                // built, so one of them must be set.
                if (!string.IsNullOrEmpty(requestid))
                {
                    ldcmd = new MySqlCommand("SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)", connection);
                    ldcmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                    ldcmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid;
                }
                    else if(!string.IsNullOrEmpty(requster))
                    {
                    ldcmd = new MySqlCommand("SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid)", connection);
                    ldcmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                }
                ldrreader = ldcmd.ExecuteReader();
                
                while (ldrreader.Read())
                {
                    string xmldata = ldrreader["xmldata"].ToString();
                    string strxmldata = string.Empty;
                    KSecure.SymmIOS.Decrypt(xmldata, KSecure.Constants.IOSEXCHANGE, out strxmldata);
                    // With a request id, the first row returned is the answer; its text is wrapped
                    // but neither parsed nor checked.
                    if (!string.IsNullOrEmpty(requestid))
                    {
                        blnret = true;
                        requestxml = "<request>" + strxmldata + "</request>";
                        break;
                    }
                    else if (!string.IsNullOrEmpty(requster))
                    {
                        // Matching rows are concatenated as consecutive request elements with no
                        // enclosing root. For example, two matches give
                        // "<request>…</request><request>…</request>", so a caller must add a root
                        // before loading requestxml as one document.
                        strxmldata = "<request>" + strxmldata + "</request>";
                        XmlDocument doc1 = new XmlDocument();
                        if (!string.IsNullOrEmpty(strxmldata))
                        {
                            doc1.LoadXml(strxmldata);
                        }
                        XmlNodeList nodelist = doc1.SelectNodes("/request");
                        foreach (XmlNode node in nodelist)
                        {
                            if (nodelist.Count > 0)
                            {
                                XmlNode requesterxmlnode = node.SelectSingleNode("requester");
                                XmlNode nodegxkidnode = node.SelectSingleNode("gxkid");
                                if (requesterxmlnode != null && nodegxkidnode != null)
                                {
                                    string requesterinxml = requesterxmlnode.InnerText;
                                    string gxkidfromxml = nodegxkidnode.InnerText;
                                    // The row is taken only when both requester and gxkid inside
                                    // the XML match ignoring case; the SQL filter only ensured the
                                    // gxkid column matched.
                                    if (requesterinxml.Equals(requster, StringComparison.OrdinalIgnoreCase) && gxkid.Equals(gxkidfromxml, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // strxmldata already carries the request wrapper added
                                        // above, so each appended piece is a complete request
                                        // element.
                                        string strstatus = strxmldata;
                                        requestxml = requestxml + strstatus;
                                        blnret = true;
                                    }
                                }
                            }
                        }
                    }
                }
                // A request id that is not found is an error. A requester with no requests is not,
                // and the method returns true with empty XML.
                if (!blnret)
                {
                    if (!string.IsNullOrEmpty(requestid))
                    {
                        strerror = "There is no request present with the id:" + requestid;
                    }
                    else
                    {
                        requestxml = string.Empty;
                        blnret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The out values are reset, and then the exception is rethrown to the caller.
                requestxml = string.Empty;
                blnret = false;
                strerror = ex.Message;
                throw;
            }
            finally
            {
                if (ldrreader != null)
                {
                    ldrreader.Close();
                    ldrreader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return blnret;
        }

        /// <summary>
        /// Gets the status of the file, this can be requester or the GXK ID
        /// </summary>
        /// <param name="RMSFilePath"></param>
        /// <param name="gxkid"></param>
        /// <returns></returns>
        public static bool fnCheckRMSStatus(string RMSFilePath, string gxkid, string requestid, string requester,out string strerror, out string requestxml)
        {
            // File form of the status lookup, with the same result rules as
            // fnCheckRMSStatus_Cloud. A missing file is treated as having no requests, and
            // exceptions are caught instead of rethrown.
            bool blnret = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            //Read the file and check if gxkid exists or not if exists return the status
            try
            {
                if (File.Exists(RMSFilePath))
                {
                    string text = File.ReadAllText(RMSFilePath);
                    string strtext = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(text, KSecure.Constants.IOSEXCHANGE, out strtext))
                    {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");
                        strerror = "Unable to get the status of file";
                    }
                    else
                    {
                        XmlDocument doc1 = new XmlDocument();
                        // As in fnAddRMSRequest, the guard is on the raw text. An empty file
                        // leaves an empty document, and the lookup falls through to the no-match
                        // handling.
                        if (!string.IsNullOrEmpty(text))
                        {
                            doc1.LoadXml(strtext);
                        }
                        XmlNodeList nodelist = doc1.SelectNodes("/rms/request");

                        if (nodelist.Count > 0)
                        {
                            for (int i = 0; i < nodelist.Count; i++)
                            {
                                XmlNode node = nodelist.Item(i);
                                // Requests without a requestid or gxkid element are skipped.
                                if (node.SelectSingleNode("requestid") != null && node.SelectSingleNode("gxkid") != null)
                                {
                                    string strrequestid = node.SelectSingleNode("requestid").InnerText;
                                    string strgxkid = node.SelectSingleNode("gxkid").InnerText;
                                    string strrequester = node.SelectSingleNode("requester").InnerText;
                                    // A request id takes precedence. With one set, the loop stops
                                    // at the first match; with only a requester, it keeps going
                                    // and collects every match.
                                    if (!string.IsNullOrEmpty(requestid))
                                    {
                                        if (string.Compare(strrequestid, requestid, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(gxkid, strgxkid, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            // node.InnerXml is wrapped again, so the result has
                                            // the same form as the cloud version, which wraps the
                                            // stored row text.
                                            requestxml = "<request>" + node.InnerXml + "</request>";
                                            blnret = true;
                                            break;
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(requester))
                                    {
                                        if (requester.Equals(strrequester, StringComparison.OrdinalIgnoreCase) && gxkid.Equals(strgxkid, StringComparison.OrdinalIgnoreCase))
                                        {
                                            string strstatus = "<request>" + node.InnerXml + "</request>";
                                            requestxml = requestxml + strstatus;
                                            blnret = true;
                                        }
                                    }



                                }
                            }
                        }
                        // With both requestid and requester empty nothing can match, and this
                        // block returns true with empty XML.
                        if (!blnret)
                        {
                            if (!string.IsNullOrEmpty(requestid))
                            {
                                strerror = "There is no request present with the id:" + requestid;
                            }
                            else
                            {
                                requestxml = string.Empty;
                                blnret = true;
                            }
                        }
                    }

                }
                else
                {
                    // A missing file means nothing has been requested yet, which is reported as
                    // success with empty XML.
                    requestxml = string.Empty;
                    blnret = true;
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                requestxml = string.Empty;
                blnret = false;
            }

            return blnret;
        }

        /// <summary>
        /// Function gets all the request for the sender
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool fnAllRequestforSender_Cloud(MySqlConnection connection, string email, out string strerror, out string requestxml)
        {
            // Returns every row whose sender column equals email ignoring case, each wrapped in a
            // request element and concatenated without a root. False with an empty strerror means
            // no rows were found. An empty email leaves no command built, so a non-empty email is
            // required.
            bool blnret = false;
            MySqlDataReader ldrreader = null;
            MySqlCommand ldcmd = null;
            strerror = string.Empty;
            requestxml = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(email))
                {
                    ldcmd = new MySqlCommand("SELECT xmldata FROM rms WHERE Lower(sender)=Lower(@sender)", connection);
                    ldcmd.Parameters.Add("@sender", MySqlDbType.VarChar).Value = email;
                }

                ldrreader = ldcmd.ExecuteReader();

                while (ldrreader.Read())
                {
                    string xmldata = ldrreader["xmldata"].ToString();
                    string strxmldata = string.Empty;
                    // The Decrypt result is not checked; each row adds a request element whatever
                    // text came out.
                    KSecure.SymmIOS.Decrypt(xmldata, KSecure.Constants.IOSEXCHANGE, out strxmldata);
                    blnret = true;
                    requestxml = requestxml + "<request>" + strxmldata + "</request>";
                    
                }
            }
            catch (Exception ex)
            {
                requestxml = string.Empty;
                blnret = false;
                strerror = ex.Message;
                // As in the other cloud lookups, the out values are cleared and the exception is
                // passed on, after which the finally block closes the connection.
                throw;
            }
            finally
            {
                if (ldrreader != null)
                {
                    ldrreader.Close();
                    ldrreader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return blnret;
        }
        public static bool fnAllRequestforSender(string RMSFolderPath,out string strerror, out string requestxml)
        {
            // Gathers every request from every .rms file in RMSFolderPath with no filter on
            // sender; the folder the caller passes is what limits the set.
            bool blnret = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            try
            {
                if (Directory.Exists(RMSFolderPath))
                {
                    // Directory.GetFiles without a search option lists only the top level of the
                    // folder; the .rms suffix test ignores case.
                    string[] files = Directory.GetFiles(RMSFolderPath);
                    foreach (string strfilename in files)
                    {
                        if (strfilename.EndsWith(".rms", StringComparison.OrdinalIgnoreCase))
                        {
                            string text = File.ReadAllText(strfilename);
                            string strtext = string.Empty;
                            // A file that fails to decrypt is logged and skipped with strerror
                            // set, but the scan continues. True can therefore come back together
                            // with a non-empty strerror when other files held requests.
                            if (!KSecure.SymmIOS.Decrypt(text, KSecure.Constants.IOSEXCHANGE, out strtext))
                            {
                                KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");
                                strerror = "Unable to get the status of file";
                            }
                            else
                            {
                                XmlDocument doc1 = new XmlDocument();
                                if (!string.IsNullOrEmpty(text))
                                {
                                    doc1.LoadXml(strtext);
                                }
                                XmlNodeList nodelist = doc1.SelectNodes("/rms/request");

                                if (nodelist.Count > 0)
                                {
                                    foreach (XmlNode node in nodelist)
                                    {
                                        // Requests are concatenated as request elements without a
                                        // root, file by file in the order GetFiles returns them
                                        // and then in document order within each file.
                                        requestxml = requestxml + "<request>" + node.InnerXml + "</request>";
                                        blnret = true;
                                    }
                                    
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A missing folder is reported as failure, unlike fnCheckRMSStatus, which
                    // treats a missing file as having no requests. An existing folder with no
                    // requests also returns false, but with strerror empty.
                    strerror = "No request for the logged in user";
                    blnret = false;
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                requestxml = string.Empty;
                blnret = false;
            }

            return blnret;
        }
        /// <summary>
        /// Function to change the request status
        /// </summary>
        /// <param name="RMSFilePath"></param>
        /// <param name="gxkid"></param>
        /// <param name="status"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool fnChangeRMSStatus(string RMSFilePath, string gxkid,string status, string requestid, string reasonfordeny, out string strerror)
        {
            // Finds the request whose requestid and gxkid both match ignoring case, sets its
            // status to the given text, stamps modified, and replaces reasonfordeny when a
            // non-empty one is given. It then saves the file and passes it to
            // KHelper.EncryptFileData. Every path that returns false also sets a message in
            // strerror.
            bool blnret = false;
            strerror = string.Empty;
            try
            {
                if (File.Exists(RMSFilePath))
                {
                    string text = File.ReadAllText(RMSFilePath);
                    string strtext = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(text, KSecure.Constants.IOSEXCHANGE, out strtext))
                    {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");
                        strerror = "Unable to change the status of file";
                    }
                    else
                    {
                        XmlDocument doc1 = new XmlDocument();
                        if (!string.IsNullOrEmpty(text))
                        {
                            doc1.LoadXml(strtext);
                        }
                        XmlNodeList nodelist = doc1.SelectNodes("/rms/request");

                        if (nodelist.Count > 0)
                        {
                            bool blnFound = false;
                            for (int i = 0; i < nodelist.Count; i++)
                            {
                                XmlNode node = nodelist.Item(i);
                                XmlNode subNode = nodelist.Item(i);
                                // Requests lacking a requestid or gxkid element are skipped.
                                if (node.SelectSingleNode("requestid") != null && node.SelectSingleNode("gxkid") != null)
                                {
                                    XmlNode node1 = doc1.SelectSingleNode("/rms");
                                    XmlNode node2 = doc1.SelectSingleNode("/rms");
                                    string strrequestid = node.SelectSingleNode("requestid").InnerText;
                                    string strgxkid = node.SelectSingleNode("gxkid").InnerText;
                                    // Both ids must match. The status string is stored as given,
                                    // and any value other than Denied keeps the request eligible
                                    // for reuse by fnAddRMSRequest.
                                    if (string.Compare(strrequestid, requestid, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(gxkid, strgxkid, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        blnFound = true;
                                        XmlNode xmlnodestatus = node.SelectSingleNode("status");
                                        XmlNode Oldxmlnodestatus = node.SelectSingleNode("status");
                                        XmlNode modifiedtime = node.SelectSingleNode("modified");
                                        XmlNode OldModifiedTime = node.SelectSingleNode("modified");
                                        XmlNode reasonnode = node.SelectSingleNode("reasonfordeny");
                                        XmlNode oldReasonNode = node.SelectSingleNode("reasonfordeny");
                                        if (xmlnodestatus != null)
                                        {
                                            // The new status is written verbatim, with no check on
                                            // which values are allowed.
                                            xmlnodestatus.InnerText = status;
                                            node.ReplaceChild(xmlnodestatus, Oldxmlnodestatus);
                                            if (modifiedtime != null)
                                            {
                                                modifiedtime.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                                node.ReplaceChild(modifiedtime, OldModifiedTime);
                                            }
                                            // An empty reasonfordeny keeps whatever reason was
                                            // stored before.
                                            if (!string.IsNullOrEmpty(reasonfordeny))
                                            {
                                                reasonnode.InnerText = reasonfordeny;
                                                node.ReplaceChild(reasonnode, oldReasonNode);
                                            }
                                            node2.ReplaceChild(node, subNode);
                                            doc1.ReplaceChild(node2, node1);
                                            blnret = true;
                                            // The same save-then-KHelper.EncryptFileData pair used
                                            // by fnAddRMSRequest, so the file stays in the form
                                            // the readers expect.
                                            doc1.Save(RMSFilePath);
                                            KHelper.EncryptFileData(RMSFilePath);
                                            break;
                                        }
                                        else
                                        {
                                            // A matching request without a status element sets an
                                            // error but does not stop the loop. blnFound is
                                            // already true, so the not-found message below is
                                            // skipped.
                                            blnret = false;
                                            strerror = "Unable to change the status of the request: " + requestid;
                                        }
                                    }

                                }
                                
                            }
                            // Set only when no request had both ids matching.
                            if(!blnFound)
                            {
                                blnret = false;
                                strerror = "Unable to change the status of the request: " + requestid + " as no such request present";
                            }
                        }
                        else
                        {
                            // A file that decrypts but holds no request elements is reported
                            // separately from a request id that is not found.
                            blnret = false;
                            strerror = "Unable to change the status of the request: " + requestid + " as no such request present in the file";
                        }
                    }

                }
                else
                {
                    blnret = false;
                    // Unlike fnCheckRMSStatus, a missing file is an error here, since there is
                    // nothing to change.
                    strerror = "Unable to change the status of the request: " + requestid + " as file is not present";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                blnret = false;
            }

            return blnret;
        }

        /// <summary>
        /// Function to change the request status
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="gxkid"></param>
        /// <param name="status"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool fnChangeRMSStatus_cloud(MySqlConnection connection, string gxkid, string status, string requestid, string reasonfordeny, out string strerror)
        {
            // Cloud form of fnChangeRMSStatus. Unlike the other cloud methods, the inner handler's
            // rethrow is caught by the outer try, so exceptions come back as false with strerror
            // set instead of propagating; the inner finally still closes the connection first.
            bool blnret = false;
            strerror = string.Empty;
            try
            {
                MySqlDataReader ldrreader = null;
                strerror = string.Empty;
                strerror = string.Empty;
                try
                {
                    // The row is selected by both gxkid and requestid, ignoring case, through
                    // Lower on both sides.
                    MySqlCommand ldcmd = new MySqlCommand("SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)", connection);
                    ldcmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                    ldcmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid;
                    ldrreader = ldcmd.ExecuteReader();

                    string strxmldata = string.Empty;
                    // If several rows share the ids, the last one read is the one edited. With no
                    // row, strxmldata stays empty, the loop below never runs, and false comes back
                    // with strerror empty.
                    while (ldrreader.Read())
                    {
                        KSecure.SymmIOS.Decrypt(ldrreader["xmldata"].ToString(), KSecure.Constants.IOSEXCHANGE, out strxmldata);
                        strxmldata = "<request>" + strxmldata + "</request>";
                        
                    }
                    // Closed here because the UPDATE below needs the connection, which allows only
                    // one open reader.
                    if (ldrreader != null)
                    {
                        ldrreader.Close();
                        ldrreader = null;
                    }
                    XmlDocument doc1 = new XmlDocument();
                    if (!string.IsNullOrEmpty(strxmldata))
                    {
                        doc1.LoadXml(strxmldata);
                    }
                    XmlNodeList nodelist = doc1.SelectNodes("/request");


                    foreach (XmlNode node in nodelist)
                    {
                        if (nodelist.Count > 0)
                        {
                            XmlNode xmlnodestatus = node.SelectSingleNode("status");
                            XmlNode Oldxmlnodestatus = node.SelectSingleNode("status");
                            XmlNode modifiedtime = node.SelectSingleNode("modified");
                            XmlNode OldModifiedTime = node.SelectSingleNode("modified");
                            XmlNode reasonnode = node.SelectSingleNode("reasonfordeny");
                            XmlNode oldReasonNode = node.SelectSingleNode("reasonfordeny");
                            if (xmlnodestatus != null)
                            {
                                xmlnodestatus.InnerText = status;
                                node.ReplaceChild(xmlnodestatus, Oldxmlnodestatus);
                                if (modifiedtime != null)
                                {
                                    modifiedtime.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                    node.ReplaceChild(modifiedtime, OldModifiedTime);
                                }
                                // An empty reasonfordeny keeps the stored reason, as in the file
                                // form.
                                if (!string.IsNullOrEmpty(reasonfordeny))
                                {
                                    reasonnode.InnerText = reasonfordeny;
                                    node.ReplaceChild(reasonnode, oldReasonNode);
                                }

                                // The edited children are encrypted without the request wrapper,
                                // the same row format the add method writes.
                                string xmldata = KSecure.SymmIOS.Encrypt(node.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                // Same lowercased binding as the UPDATE in fnAddRMSRequest_Cloud;
                                // zero affected rows gives false with strerror empty.
                                MySqlCommand ldcmd1 = new MySqlCommand("UPDATE rms SET xmldata=@xmldata, modification_date=@modification_date WHERE Lower(gxkid)=@gxkid AND Lower(requestid)=@requestid", connection);
                                ldcmd1.Parameters.Add("@xmldata", MySqlDbType.VarChar).Value = xmldata;
                                ldcmd1.Parameters.Add("@modification_date", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                ldcmd1.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid.ToLower();
                                ldcmd1.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid.ToLower();
                                int iret = ldcmd1.ExecuteNonQuery();
                                if (iret >= 1)
                                {
                                    blnret = true;
                                    break;
                                }
                                else
                                {
                                    blnret = false;
                                    break;
                                }
                            }
                            else
                            {
                                // A row whose XML has no status element is left unchanged and
                                // reported as false.
                                blnret = false;
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    blnret = false;
                    strerror = ex.Message;
                    throw;
                }
                finally
                {
                    if (ldrreader != null)
                    {
                        ldrreader.Close();
                        ldrreader = null;
                    }
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }

                // Returned from inside the outer try; the final return is reached only after the
                // outer catch has run.
                return blnret;
            }
            catch (Exception ex)
            {
                // Receives the exception rethrown by the inner catch and sets strerror to its
                // message again, so the caller gets false instead of the exception.
                strerror = ex.Message;
                blnret = false;
            }

            return blnret;
        }
    }
}
