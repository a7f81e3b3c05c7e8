using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;


namespace KHelperFunctions
{

    /// <summary>
    /// Holds no fields and every member is static, so nothing is kept between calls except what the
    /// methods write to files and database rows.
    /// </summary>
    public class GDPRFunctions
    {
        /// <summary>
        /// Returns the decrypted text of GdprUsers.xml in the given folder, or an empty string. A
        /// missing file or a failed decrypt also puts a message in strerror. An exception is only
        /// logged, so an empty result together with an empty strerror means an exception happened
        /// rather than an empty user list.
        /// </summary>
        public static string GetAllIdentities(string GdprFolderPath, out string strerror)
        {
            string strResult = string.Empty;
            strerror = string.Empty;
            try
            {
                // The same file name is combined in SaveuserInfoToGdprUserXml, UpdateUser and
                // DeleteUser, so renaming the file means changing all four methods.
                string gdprUserInfo = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                if (File.Exists(gdprUserInfo))
                {
                    string data = File.ReadAllText(gdprUserInfo);
                    string strdecr = string.Empty;
                    // The bool result of Decrypt decides the branch; when it is false, strdecr is
                    // not used and the result stays empty.
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        strerror = "Unable to decrypt the file: " + gdprUserInfo;
                    }
                    else
                    {
                        strResult = strdecr;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + gdprUserInfo + " does not exists";
                }
            }
            catch (Exception ex)
            {
                // strerror is not set here, so callers only see the empty string.
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            return strResult;
        }

        /// <summary>
        /// Adds one user element to GdprUsers.xml, creating the file when it does not exist, and
        /// returns true once the document is saved and its path is passed to
        /// KHelper.EncryptFileData. It returns false with "User already Exists" when a stored email
        /// matches emailid ignoring case. When the file cannot be decrypted, it only logs this and
        /// returns false with strerror empty. Exceptions from parsing, saving or encryption are
        /// reported through strerror.
        /// </summary>
        public static bool SaveuserInfoToGdprUserXml(string emailid, string name, string groupname, string GdprFolderPath, out string strerror)
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // The file sits directly in GdprFolderPath; that folder must already exist,
                // because XmlDocument.Save does not create directories.
                string gdprUserInfo = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                DateTime currDateTime = DateTime.Now;

                if (File.Exists(gdprUserInfo))
                {
                    // The whole file is read into memory and rewritten in full on every save, so
                    // each call costs time in proportion to the number of stored users.
                    string data = File.ReadAllText(gdprUserInfo);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        // LoadXml is skipped when the file text is empty. That leaves the document
                        // without a root, so SelectNodes below finds nothing and the empty-file
                        // branch builds a new userlist.
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }

                        // Duplicate detection runs only when at least one user already exists. An
                        // existing but empty userlist falls through to the last branch, which
                        // appends without checking, because there is nothing to compare against.
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/userlist/user");
                        if(xmlNodeList!= null  && xmlNodeList.Count > 0)
                        {
                            foreach(XmlNode updatenode in xmlNodeList)
                            {
                               XmlNode updatenodechild = updatenode.SelectSingleNode("email");
                                if(updatenodechild !=null && updatenodechild.InnerText.Equals(emailid, StringComparison.OrdinalIgnoreCase))
                                {
                                    strerror = "User already Exists";
                                    return result;
                                }
                            }
                            // Each user element gets its children in this order: email, name,
                            // createdon, updatedon, group. UpdateUser later looks these up by name
                            // rather than by position, and it appends isrequestpending, which is
                            // not written here.
                            XmlNode userelem = xmlDoc.CreateNode(XmlNodeType.Element, "user", null);

                            XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "email", null);
                            useremail.InnerText = emailid;

                            XmlNode username = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                            username.InnerText = name;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            // The timestamp is taken from DateTime.UtcNow and formatted as
                            // yyyy/MM/dd HH:mm:ss, with a four-digit year and a 24-hour clock.
                            createdon.InnerText = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode usergroup = xmlDoc.CreateNode(XmlNodeType.Element, "group", null);
                            usergroup.InnerText = groupname;

                            userelem.AppendChild(useremail);
                            userelem.AppendChild(username);
                            userelem.AppendChild(createdon);

                            // updatedon starts as a copy of createdon's text, so a user that was
                            // never updated has the two values equal.
                            XmlNode userupdatedon = xmlDoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            userupdatedon.InnerText = createdon.InnerText;
                            userelem.AppendChild(userupdatedon);
                            userelem.AppendChild(usergroup);

                            // The new user goes last under the existing userlist root, after every
                            // user already in the file.
                            XmlNode searelem = xmlDoc.SelectSingleNode("/userlist");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/userlist");
                            rootNode.AppendChild(userelem);
                            xmlDoc.ReplaceChild(rootNode, searelem);
                            // Save must come before EncryptFileData, which receives only the path
                            // and so works on the XML text that was just written.
                            xmlDoc.Save(gdprUserInfo);
                            KHelper.EncryptFileData(gdprUserInfo);
                            result = true;
                        }
                        else if (string.IsNullOrEmpty(data))
                        {
                            // Reached when the file exists but its text is empty. Nothing was
                            // loaded, so a userlist root is created holding this single user, and
                            // appending it to the document makes it the document element.
                            XmlNode userlistelem = xmlDoc.CreateNode(XmlNodeType.Element, "userlist", null);
                            XmlNode userelem = xmlDoc.CreateNode(XmlNodeType.Element, "user", null);

                            XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "email", null);
                            useremail.InnerText = emailid;

                            XmlNode username = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                            username.InnerText = name;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            // This branch stamps createdon from the local clock, DateTime.Now, in
                            // the same yyyy/MM/dd HH:mm:ss format.
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode usergroup = xmlDoc.CreateNode(XmlNodeType.Element, "group", null);
                            usergroup.InnerText = groupname;

                            userelem.AppendChild(useremail);
                            userelem.AppendChild(username);
                            userelem.AppendChild(createdon);

                            XmlNode userupdatedon = xmlDoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            userupdatedon.InnerText = createdon.InnerText;
                            userelem.AppendChild(userupdatedon);
                            userelem.AppendChild(usergroup);

                            userlistelem.AppendChild(userelem);

                            // The document has no root yet, so appending userlistelem makes it the
                            // root that later calls select as /userlist.
                            xmlDoc.AppendChild(userlistelem);
                            xmlDoc.Save(gdprUserInfo);
                            KHelper.EncryptFileData(gdprUserInfo);
                            result = true;
                        }
                        else
                        {

                            // Reached when the decrypted XML has no user elements, for example an
                            // empty userlist. The user is appended under /userlist. If the
                            // decrypted XML has a different root, that lookup returns null, the
                            // append throws, and the catch reports the error through strerror.
                            XmlNode userelem = xmlDoc.CreateNode(XmlNodeType.Element, "user", null);

                            XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "email", null);
                            useremail.InnerText = emailid;

                            XmlNode username = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                            username.InnerText = name;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode usergroup = xmlDoc.CreateNode(XmlNodeType.Element, "group", null);
                            usergroup.InnerText = groupname;

                            userelem.AppendChild(useremail);
                            userelem.AppendChild(username);
                            userelem.AppendChild(createdon);

                            XmlNode userupdatedon = xmlDoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            userupdatedon.InnerText = createdon.InnerText;
                            userelem.AppendChild(userupdatedon);
                            userelem.AppendChild(usergroup);


                            XmlNode searelem = xmlDoc.SelectSingleNode("/userlist");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/userlist");
                            rootNode.AppendChild(userelem);
                            xmlDoc.ReplaceChild(rootNode, searelem);
                            xmlDoc.Save(gdprUserInfo);
                            KHelper.EncryptFileData(gdprUserInfo);
                            result = true;
                        }

                    }


                }
                else
                {
                    // There is no file yet, so a new document is built with a userlist root
                    // holding this one user, and the file is created on save.
                    XmlDocument xmlDoc = new XmlDocument();

                    XmlNode userlistelem = xmlDoc.CreateNode(XmlNodeType.Element, "userlist", null);
                    XmlNode userelem = xmlDoc.CreateNode(XmlNodeType.Element, "user", null);

                    XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "email", null);
                    useremail.InnerText = emailid;

                    XmlNode username = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                    username.InnerText = name;

                    XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode usergroup = xmlDoc.CreateNode(XmlNodeType.Element, "group", null);
                    usergroup.InnerText = groupname;

                    userelem.AppendChild(useremail);
                    userelem.AppendChild(username);
                    userelem.AppendChild(createdon);

                    XmlNode userupdatedon = xmlDoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                    userupdatedon.InnerText = createdon.InnerText;
                    userelem.AppendChild(userupdatedon);


                    userelem.AppendChild(usergroup);

                    userlistelem.AppendChild(userelem);
                    xmlDoc.AppendChild(userlistelem);
                    xmlDoc.Save(gdprUserInfo);
                    KHelper.EncryptFileData(gdprUserInfo);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions reach only strerror; this method does not write them to the log.
                strerror = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Finds the user in GdprUsers.xml whose email matches ignoring case and either renames and
        /// regroups it or sets its isrequestpending flag, then saves and re-encrypts the file. When
        /// name and group are both non-empty and the user has a name element, name, group and
        /// updatedon change and the method stops without touching isrequestpending. Otherwise only
        /// isrequestpending is written, as "True" or "False". For example, UpdateUser(folder,
        /// email, "", "", out e, true) skips the rename and stores True.
        /// </summary>
        public static bool UpdateUser(string GdprFolderPath, string email, string name, string group, out string strerror, bool isrequestpending)
        {
            bool result = false;
            strerror = string.Empty;
            // The path is built before the try, so if Path.Combine throws, for example on a null
            // folder, the exception reaches the caller instead of strerror.
            string gdprUserInfo = Path.Combine(GdprFolderPath, "GdprUsers.xml");
            try
            {
                if (File.Exists(gdprUserInfo))
                {
                    string data = File.ReadAllText(gdprUserInfo);
                    string strdecr = string.Empty;
                    // A failed decrypt is logged and reported with a message naming the email;
                    // result stays false.
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                        strerror = "Unable to change the name of " + email;
                    }
                    else
                    {
                        // As in SaveuserInfoToGdprUserXml, empty file text leaves the document
                        // without a root, so the node list below is empty and the "no such user
                        // present in the file" message is returned.
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }

                        // Users are selected by absolute path under the userlist root; users under
                        // any other root are not found.
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/userlist/user");
                        if( xmlNodeList.Count > 0)
                        {
                            bool userpresent = false;
                            // Item(i) reads the node list in document order. Every path that
                            // changes the document breaks out of the loop right after saving, so
                            // the list is not read again after a change.
                            for (int i = 0; i < xmlNodeList.Count; i++)
                            {
                                XmlNode updatenode = xmlNodeList.Item(i);
                                XmlNode updatenodeParent = xmlNodeList.Item(i);
                                // Only user elements that have an email child are compared; others
                                // are skipped without any message.
                                if (updatenode.SelectSingleNode("email") != null)
                                {
                                    XmlNode rootNode = xmlDoc.SelectSingleNode("/userlist");
                                    XmlNode searelem = xmlDoc.SelectSingleNode("/userlist");
                                    if (string.Compare(updatenode.SelectSingleNode("email").InnerText, email, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        userpresent = true;
                                        // Both name and group must be non-empty for the rename. If
                                        // either is empty, the whole block is skipped and control
                                        // goes straight to the isrequestpending update.
                                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(group))
                                        {
                                            XmlNode usernamesel = updatenode.SelectSingleNode("name");
                                            XmlNode userchangedsel = updatenode.SelectSingleNode("name");

                                            XmlNode groupsel = updatenode.SelectSingleNode("group");
                                            XmlNode changedgroupelem = updatenode.SelectSingleNode("group");

                                            XmlNode updatedOnNode = updatenode.SelectSingleNode("updatedon");
                                            // updatedOneNode is the existing updatedon element
                                            // when there is one; otherwise it is a new detached
                                            // element that is appended below. Either way it
                                            // receives the current UTC time in yyyy/MM/dd HH:mm:ss
                                            // form.
                                            XmlNode updatedOneNode = (updatedOnNode != null) ? updatenode.SelectSingleNode("updatedon") : xmlDoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                                            updatedOneNode.InnerText = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

                                            // The rename requires a name element. Without one,
                                            // strerror is set and control falls through to the
                                            // isrequestpending update below.
                                            if (usernamesel != null)
                                            {
                                                usernamesel.InnerText = name;
                                                updatenode.ReplaceChild(usernamesel, userchangedsel);

                                                // The group element is expected to exist. For a user
                                                // without one, changedgroupelem is null, the
                                                // assignment throws, and the catch logs the
                                                // exception and returns it in strerror.
                                                changedgroupelem.InnerText = group;
                                                updatenode.ReplaceChild(changedgroupelem, groupsel);

                                                // Users written before updatedon existed have no
                                                // such element, so it is appended and comes last
                                                // among the user's children.
                                                if (updatedOnNode == null)
                                                {
                                                    updatenode.AppendChild(updatedOneNode);
                                                }
                                                else
                                                {
                                                    updatenode.ReplaceChild(updatedOneNode, updatedOnNode);
                                                }


                                                rootNode.ReplaceChild(updatenode, updatenodeParent);
                                                xmlDoc.ReplaceChild(rootNode, searelem);
                                                result = true;
                                                // The save happens only after every change to the
                                                // user's children, so a failure partway leaves the
                                                // file on disk unchanged.
                                                xmlDoc.Save(gdprUserInfo);
                                                KHelper.EncryptFileData(gdprUserInfo);
                                                break;
                                            }
                                            else
                                            {
                                                result = false;
                                                strerror = "Unable to change the name of the " + email;
                                            }

                                        }

                                        // Reached when name or group is empty or when the user has
                                        // no name element. The flag text comes from bool.ToString,
                                        // so the element holds exactly "True" or "False".
                                        XmlNode isrequestpendingelem = updatenode.SelectSingleNode("isrequestpending");
                                        XmlNode isrequestpendingparentelem = updatenode.SelectSingleNode("isrequestpending");

                                        if (isrequestpendingelem != null)
                                        {
                                            isrequestpendingelem.InnerText = isrequestpending.ToString();
                                            updatenode.ReplaceChild(isrequestpendingelem, isrequestpendingparentelem);
                                            rootNode.ReplaceChild(updatenode, updatenodeParent);
                                            xmlDoc.ReplaceChild(rootNode, searelem);
                                            result = true;
                                            xmlDoc.Save(gdprUserInfo);
                                            KHelper.EncryptFileData(gdprUserInfo);
                                            break;
                                        }
                                        else
                                        {
                                            // Users saved by SaveuserInfoToGdprUserXml have no
                                            // isrequestpending element, so the first call for such
                                            // a user appends it as the last child.
                                            XmlNode isrequestpendingnode = xmlDoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                            isrequestpendingnode.InnerText = isrequestpending.ToString();
                                            updatenode.AppendChild(isrequestpendingnode);

                                            rootNode.ReplaceChild(updatenode, updatenodeParent);
                                            xmlDoc.ReplaceChild(rootNode, searelem);
                                            result = true;
                                            xmlDoc.Save(gdprUserInfo);
                                            KHelper.EncryptFileData(gdprUserInfo);
                                            break;
                                        }
                                    }
                                }
                            }
                            // No email matched, so result stays false and the message names the
                            // address.
                            if (!userpresent)
                            {
                                result = false;
                                strerror = "Unable to change the name of  " + email + " as no such user present";
                            }
                        }
                        else
                        {
                            result = false;
                            strerror = "Unable to change the name of the " + email + " as no such user present in the file";
                        }
                    }

                }
                else
                {
                    // A missing file is not created here; only SaveuserInfoToGdprUserXml creates
                    // GdprUsers.xml.
                    result = false;
                    strerror = "Unable to change the name of the " + email + " as file is not present";
                }

            }
            catch (Exception ex)
            {
                // Unlike SaveuserInfoToGdprUserXml, an exception here is both returned in strerror
                // and logged.
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "Exception occured on updating GdprUsers.xml", "");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Removes the first user in GdprUsers.xml whose email matches ignoring case, then saves
        /// and re-encrypts the file. It returns false with a message when the list is empty or no
        /// email matches. When the file does not exist, it returns false and strerror stays empty,
        /// because that case has no else branch.
        /// </summary>
        public static bool DeleteUser(string GdprFolderPath, string email, out string strerror)
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                string gdprUserInfo = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                DateTime currDateTime = DateTime.Now;
                if (File.Exists(gdprUserInfo))
                {
                    string data = File.ReadAllText(gdprUserInfo);
                    string strdecr = string.Empty;
                    // A decrypt failure sets a message but is not logged, and result stays false.
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        strerror = "Unable to change the name of " + email;
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // Empty file text means nothing is loaded, so the list is empty and the
                        // "no such user" message follows.
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/userlist/user");
                        if(xmlNodeList!=null && xmlNodeList.Count > 0)
                        {
                            bool userpresent = false;
                            // The loop breaks right after RemoveChild, so the node list is not
                            // enumerated again after the document has changed.
                            foreach (XmlNode nres in xmlNodeList)
                            {
                                if (nres.SelectSingleNode("email") != null)
                                {
                                    XmlNode searelem = xmlDoc.SelectSingleNode("/userlist");
                                    XmlNode rootNode = xmlDoc.SelectSingleNode("/userlist");
                                    // Matching ignores case, so any spelling of the same address
                                    // removes the stored user. Only the first match is removed; a
                                    // second entry with the same email stays.
                                    if (string.Compare(nres.SelectSingleNode("email").InnerText, email, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        userpresent = true;
                                        // Removing the user element also drops all of its
                                        // children, including isrequestpending and the timestamps.
                                        rootNode.RemoveChild(nres);
                                        xmlDoc.ReplaceChild(rootNode, searelem);
                                        xmlDoc.Save(gdprUserInfo);
                                        KHelper.EncryptFileData(gdprUserInfo);
                                        result = true;
                                        break;
                                    }
                                }
                            }
                            if(!userpresent)
                            {
                                result = false;
                                strerror = "Unable to delete " + email + " as no such user present in the file";
                            }
                           
                        }
                        else
                        {
                            result = false;
                            strerror = "Unable to delete " + email + " as no such user present in the file";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strerror = "Unable to delete " + email + " " +  ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Removes a company from the encrypted companylist XML stored in
        /// gdpr_user_company_info.metadata for emailid, matching its companyurl against managerUrl
        /// ignoring case, and writes the re-encrypted XML back with an UPDATE. Only the first row
        /// read for the email is used. The caller's connection must be open and is closed in
        /// finally, so it cannot be reused without reopening. It returns false with strerror empty
        /// when there is no row for the email or the decrypt fails.
        /// </summary>
        public static bool DeleteUserFromCompanyXml(string emailid, string managerUrl, out string strerror, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            bool result = false;
            strerror = string.Empty;
            MySql.Data.MySqlClient.MySqlDataReader objMySqlDataReader = null;
            string strSql = "";
            try
            {
                DateTime currDateTime = DateTime.Now;
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }

                // Lower on both sides makes the lookup ignore case, however the email was stored.
                // The value goes in as a parameter, not as concatenated text.
                strSql = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";
                MySql.Data.MySqlClient.MySqlCommand objMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSql, connection);
                objMySqlCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = emailid;
                objMySqlDataReader = objMySqlCommand.ExecuteReader();

                // Only the first row is read; if several rows share the email, the others are
                // ignored here and are also changed by the UPDATE below, which matches on the same
                // condition.
                if (objMySqlDataReader.Read())
                {
                    // The metadata blob is expected to be a non-NULL byte array. A SQL NULL
                    // arrives as DBNull, which passes the null test below, fails the byte[] cast
                    // and ends in the catch.
                    object companyXmlData =  objMySqlDataReader["metadata"];
                    string data = "";

                    if (companyXmlData != null)
                    {
                        // The bytes are decoded as UTF-8 to get the encrypted text; an empty blob
                        // leaves data empty, and the decrypt then decides whether anything is
                        // parsed.
                        byte[] companyData =  (byte[])companyXmlData;
                        if (companyData != null && companyData.Length > 0)
                        {
                            data = System.Text.Encoding.UTF8.GetString(companyData);
                        }
                    }
                   

                    // The reader must be closed before the UPDATE, because a MySQL connection
                    // allows only one open data reader at a time. The finally block closes it
                    // again only if an exception skipped this step.
                    if (objMySqlDataReader != null)
                    {
                        objMySqlDataReader.Close();
                        objMySqlDataReader = null;
                    }

                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        // Empty metadata leaves the document without a root, so the company list
                        // is empty and the "no such company" message follows.
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }

                        // The root is companylist, and each company element carries companyname,
                        // companyurl and companylogo children as built by CreateCompanyNode.
                        XmlNodeList nodesel = xmlDoc.SelectNodes("/companylist/company");
                        
                        if (nodesel != null && nodesel.Count > 0)
                        {
                            bool companypresent = false;
                            foreach (XmlNode node in nodesel)
                            {
                                // A company without a companyurl child can never match and is
                                // skipped.
                                XmlNode singelnodesel = node.SelectSingleNode("companyurl");
                                XmlNode rootNode = xmlDoc.SelectSingleNode("/companylist");
                                XmlNode searelem = xmlDoc.SelectSingleNode("/companylist");
                                if (singelnodesel != null)
                                {
                                    string companyUrl = singelnodesel.InnerText;
                                    KHelper.fnCaptureInfoToLogs("companyurlndInXml: " + companyUrl, false, "");
                                    // The URL comparison ignores case, so managerUrl must
                                    // otherwise be the exact stored text; a trailing slash or a
                                    // different scheme does not match.
                                    if (companyUrl.Equals(managerUrl, StringComparison.OrdinalIgnoreCase))
                                    {
                                        companypresent = true;
                                        rootNode.RemoveChild(node);
                                        xmlDoc.ReplaceChild(rootNode, searelem);
                                        // The whole document is serialized with InnerXml,
                                        // encrypted with SymmIOS.Encrypt and stored as the UTF-8
                                        // bytes of that text, which is the reverse of the read
                                        // path above.
                                        string xml = KSecure.SymmIOS.Encrypt(xmlDoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                        // The UPDATE matches the row by the same lowercased email
                                        // comparison as the SELECT, so it changes exactly the rows
                                        // the lookup would find.
                                        strSql = "UPDATE gdpr_user_company_info SET metadata=@metadata,modified=@modified  WHERE Lower(email)=Lower(@email)";
                                        MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(strSql, connection);
                                        byte[] strData = System.Text.Encoding.UTF8.GetBytes(xml);
                                        MySql.Data.MySqlClient.MySqlCommand objUpdateMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand();
                                        objUpdateMySqlCommand.Connection = connection;
                                        objUpdateMySqlCommand.CommandText = strSql;

                                        MySql.Data.MySqlClient.MySqlParameter objMySqlParamUserlist = new MySql.Data.MySqlClient.MySqlParameter("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                                        MySql.Data.MySqlClient.MySqlParameter objMySqlParammodified = new MySql.Data.MySqlClient.MySqlParameter("@modified", MySql.Data.MySqlClient.MySqlDbType.DateTime);
                                        // The LongBlob parameter is declared with the byte array's
                                        // length, so the whole encrypted payload is sent.
                                        MySql.Data.MySqlClient.MySqlParameter objMySqlParamMetaData = new MySql.Data.MySqlClient.MySqlParameter("@metadata", MySql.Data.MySqlClient.MySqlDbType.LongBlob, strData.Length);

                                        objMySqlParamUserlist.Value = emailid;
                                        objMySqlParammodified.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                        objMySqlParamMetaData.Value = strData;

                                        objUpdateMySqlCommand.Parameters.Add(objMySqlParamUserlist);
                                        objUpdateMySqlCommand.Parameters.Add(objMySqlParammodified);
                                        objUpdateMySqlCommand.Parameters.Add(objMySqlParamMetaData);

                                        int iResult = objUpdateMySqlCommand.ExecuteNonQuery();
                                      
                                        if (iResult >= 1)
                                        {
                                            result = true;
                                        }
                                        else
                                        {
                                            result = false;
                                        }
                                        result = true;
                                        break;
                                    }
                                }
                            }
                            // No company URL matched, so the row is left as it was and result
                            // stays false.
                            if(!companypresent)
                            {
                                strerror = "Unable to delete as no such company present in the file";
                            }
                        }
                        else
                        {
                            strerror = "Unable to delete  as no such company present in the file";
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // The exception message is appended directly after "Unable to delete" with no
                // space between them.
                strerror = "Unable to delete" + ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            finally
            {
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }
                // The caller's connection is closed here on every path, including success.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the decrypted text of GdprCustomFields.xml in GdprFolderPath. The outcomes match
        /// GetAllIdentities: an empty string plus a message when the file is missing or fails to
        /// decrypt, and an empty string with only a log entry on an exception.
        /// </summary>
        public static string GetAllCustomFields(string GdprFolderPath, out string strerror)
        {
            string strResult = string.Empty;
            strerror = string.Empty;
            try
            {
                // The file name matches the one used by AddCustomField and DeleteCustomField
                // directly in the given folder.
                string gdprCustomFieldInfo = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
                if (File.Exists(gdprCustomFieldInfo))
                {
                    string data = File.ReadAllText(gdprCustomFieldInfo);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        strerror = "Unable to decrypt the file: " + gdprCustomFieldInfo;
                    }
                    else
                    {
                        strResult = strdecr;
                    }
                }
                else
                {
                    strerror = "Can not list the customfields , file: " + gdprCustomFieldInfo + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            return strResult;
        }


        /// <summary>
        /// Adds a customfield element to GdprCustomFields.xml, creating the file when it does not
        /// exist, and uses the label, compared ignoring case, as the key. The children are label,
        /// type, isconcent, consents_count starting at 0, isrequired and createdon, then an
        /// optional defaultvalue and an optional items list. Only the branch that adds to a
        /// non-empty list also writes updatedon after createdon. A duplicate label returns false
        /// with "Custom field already exists."; a failed decrypt returns false with strerror empty.
        /// </summary>
        public static bool AddCustomField(string field_label, string field_type, string defaultValue, bool isrequired, List<string> items, string GdprFolderPath, bool isconcent, out string strerror)
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // The file lies directly in GdprFolderPath, which must already exist for Save to
                // succeed.
                string gdprCustomInfo = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
                DateTime currDateTime = DateTime.Now;

                if (File.Exists(gdprCustomInfo))
                {
                    string data = File.ReadAllText(gdprCustomInfo);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }

                        // Fields are read from the fieldlist root. A file with a different root
                        // yields an empty list and reaches the last branch, where selecting
                        // /fieldlist returns null.
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/fieldlist/customfield");
                        if (xmlNodeList.Count > 0)
                        {
                            foreach (XmlNode updatenode in xmlNodeList)
                            {
                                XmlNode updatenodechild = updatenode.SelectSingleNode("label");
                                // Labels are unique ignoring case, so adding "Email" when "email"
                                // exists is rejected before anything is written.
                                if (updatenodechild != null && updatenodechild.InnerText.Equals(field_label, StringComparison.OrdinalIgnoreCase))
                                {
                                    strerror = "Custom field already exists.";
                                    return result;
                                }
                            }
                            // In this branch the children are label, type, isconcent,
                            // consents_count, isrequired, createdon and updatedon, followed by the
                            // optional elements.
                            XmlNode customfieldelem = xmlDoc.CreateNode(XmlNodeType.Element, "customfield", null);

                            XmlNode labelelem = xmlDoc.CreateNode(XmlNodeType.Element, "label", null);
                            labelelem.InnerText = field_label;

                            XmlNode type = xmlDoc.CreateNode(XmlNodeType.Element, "type", null);
                            type.InnerText = field_type;

                            XmlNode isrequiredelem = xmlDoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                            isrequiredelem.InnerText = isrequired.ToString();

                            // Both flags are stored as bool.ToString text, so the elements hold
                            // exactly "True" or "False".
                            XmlNode isconcentelem = xmlDoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                            isconcentelem.InnerText = isconcent.ToString();

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");


                            customfieldelem.AppendChild(labelelem);
                            customfieldelem.AppendChild(type);

                            customfieldelem.AppendChild(isconcentelem);

                            // consents_count always starts as the text "0"; nothing in this class
                            // changes it later.
                            XmlNode consentcount = xmlDoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                            consentcount.InnerText = "0";
                            customfieldelem.AppendChild(consentcount);

                            customfieldelem.AppendChild(isrequiredelem);
                            customfieldelem.AppendChild(createdon);

                            XmlNode customfieldupdatedon = xmlDoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            customfieldupdatedon.InnerText = createdon.InnerText;
                            customfieldelem.AppendChild(customfieldupdatedon);

                            // defaultvalue is left out entirely when the value is null or empty,
                            // so a missing element means no default was given.
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                XmlNode defaultvalueelem = xmlDoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                defaultvalueelem.InnerText = defaultValue;
                                customfieldelem.AppendChild(defaultvalueelem);
                            }

                            // Each string becomes one item element, in list order. For items Yes
                            // and No, the field gains an items element holding item Yes then item
                            // No. A null or empty list writes no items element at all.
                            if (items != null && items.Count > 0)
                            {
                                XmlNode itemselem = xmlDoc.CreateNode(XmlNodeType.Element, "items", null);
                                foreach(string item in items)
                                {
                                    XmlNode itemelem = xmlDoc.CreateNode(XmlNodeType.Element, "item", null);
                                    itemelem.InnerText = item;
                                    itemselem.AppendChild(itemelem);
                                }
                                customfieldelem.AppendChild(itemselem);
                            }


                            XmlNode searelem = xmlDoc.SelectSingleNode("/fieldlist");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/fieldlist");

                            // PrependChild places the new field before the existing ones, so in a
                            // file built up this way the most recent field comes first.
                            rootNode.PrependChild(customfieldelem);
                          
                            // Save writes the plain XML, and EncryptFileData then receives the
                            // same path.
                            xmlDoc.Save(gdprCustomInfo);
                            KHelper.EncryptFileData(gdprCustomInfo);
                            result = true;

                        }
                        else if (string.IsNullOrEmpty(data))
                        {
                            // The file exists but its text is empty, so a new fieldlist root is
                            // built around this single field, without an updatedon element.
                            XmlNode fieldlistelem = xmlDoc.CreateNode(XmlNodeType.Element, "fieldlist", null);

                            XmlNode customfieldelem = xmlDoc.CreateNode(XmlNodeType.Element, "customfield", null);

                            XmlNode customfield = xmlDoc.CreateNode(XmlNodeType.Element, "label", null);
                            customfield.InnerText = field_label;

                            XmlNode type = xmlDoc.CreateNode(XmlNodeType.Element, "type", null);
                            type.InnerText = field_type;

                            XmlNode isrequiredelem = xmlDoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                            isrequiredelem.InnerText = isrequired.ToString();

                            XmlNode isconcentelem = xmlDoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                            isconcentelem.InnerText = isconcent.ToString();

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            // This branch and the two below stamp createdon from the local clock
                            // in yyyy/MM/dd HH:mm:ss form.
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");


                            customfieldelem.AppendChild(customfield);
                            customfieldelem.AppendChild(type);
                            customfieldelem.AppendChild(isconcentelem);

                            XmlNode consentcount = xmlDoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                            consentcount.InnerText = "0";
                            customfieldelem.AppendChild(consentcount);

                            customfieldelem.AppendChild(isrequiredelem);
                            customfieldelem.AppendChild(createdon);

                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                XmlNode defaultvalueelem = xmlDoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                defaultvalueelem.InnerText = defaultValue;
                                customfieldelem.AppendChild(defaultvalueelem);
                            }

                            if (items != null && items.Count > 0)
                            {
                                XmlNode itemselem = xmlDoc.CreateNode(XmlNodeType.Element, "items", null);
                                foreach (string item in items)
                                {
                                    XmlNode itemselem2 = xmlDoc.CreateNode(XmlNodeType.Element, "item", null);
                                    itemselem2.InnerText = item;
                                    itemselem.AppendChild(itemselem2);
                                }
                                customfieldelem.AppendChild(itemselem);
                            }

                            fieldlistelem.AppendChild(customfieldelem);

                            xmlDoc.AppendChild(fieldlistelem);
                            xmlDoc.Save(gdprCustomInfo);
                            KHelper.EncryptFileData(gdprCustomInfo);
                            result = true;
                        }
                        else
                        {
                            // The decrypted XML has no customfield elements, for example an empty
                            // fieldlist, so the field is appended under the existing root with no
                            // duplicate check needed.
                            XmlNode customfieldelem = xmlDoc.CreateNode(XmlNodeType.Element, "customfield", null);

                            XmlNode customfield = xmlDoc.CreateNode(XmlNodeType.Element, "label", null);
                            customfield.InnerText = field_label;

                            XmlNode type = xmlDoc.CreateNode(XmlNodeType.Element, "type", null);
                            type.InnerText = field_type;

                            XmlNode isrequiredelem = xmlDoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                            isrequiredelem.InnerText = isrequired.ToString();

                            XmlNode isconcentelem = xmlDoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                            isconcentelem.InnerText = isconcent.ToString();

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");


                            customfieldelem.AppendChild(customfield);
                            customfieldelem.AppendChild(type);

                            customfieldelem.AppendChild(isconcentelem);


                            XmlNode consentcount = xmlDoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                            consentcount.InnerText = "0";
                            customfieldelem.AppendChild(consentcount);


                            customfieldelem.AppendChild(isrequiredelem);
                            customfieldelem.AppendChild(createdon);

                            
                          
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                XmlNode defaultvalueelem = xmlDoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                defaultvalueelem.InnerText = defaultValue;
                                customfieldelem.AppendChild(defaultvalueelem);
                            }

                            if (items != null && items.Count > 0)
                            {
                                XmlNode itemselem = xmlDoc.CreateNode(XmlNodeType.Element, "items", null);
                                foreach (string item in items)
                                {
                                    XmlNode itemselem2 = xmlDoc.CreateNode(XmlNodeType.Element, "item", null);
                                    itemselem2.InnerText = item;
                                    itemselem.AppendChild(itemselem2);
                                }
                                customfieldelem.AppendChild(itemselem);
                            }

                            XmlNode searelem = xmlDoc.SelectSingleNode("/fieldlist");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/fieldlist");
                            // If the root is not fieldlist, rootNode is null here and the append
                            // throws; the catch reports the error through strerror.
                            rootNode.AppendChild(customfieldelem);
                            xmlDoc.ReplaceChild(rootNode, searelem);
                            xmlDoc.Save(gdprCustomInfo);
                            KHelper.EncryptFileData(gdprCustomInfo);
                            result = true;
                        }
                    }


                }
                else
                {
                    // There is no file yet, so a new document with a fieldlist root holding this
                    // one field is saved, creating the file.
                    XmlDocument xmlDoc = new XmlDocument();

                    XmlNode fieldlistelem = xmlDoc.CreateNode(XmlNodeType.Element, "fieldlist", null);
                    XmlNode customfieldelem = xmlDoc.CreateNode(XmlNodeType.Element, "customfield", null);

                    XmlNode customfield = xmlDoc.CreateNode(XmlNodeType.Element, "label", null);
                    customfield.InnerText = field_label;

                    XmlNode type = xmlDoc.CreateNode(XmlNodeType.Element, "type", null);
                    type.InnerText = field_type;

                    XmlNode isrequiredelem = xmlDoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                    isrequiredelem.InnerText = isrequired.ToString();

                    XmlNode isconcentelem = xmlDoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                    isconcentelem.InnerText = isconcent.ToString();

                    XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");


                    customfieldelem.AppendChild(customfield);
                    customfieldelem.AppendChild(type);
                    customfieldelem.AppendChild(isconcentelem);

                    XmlNode consentcount = xmlDoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                    consentcount.InnerText = "0";
                    customfieldelem.AppendChild(consentcount);

                    customfieldelem.AppendChild(isrequiredelem);
                    customfieldelem.AppendChild(createdon);

                    if (!string.IsNullOrEmpty(defaultValue))
                    {
                        XmlNode defaultvalueelem = xmlDoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                        defaultvalueelem.InnerText = defaultValue;
                        customfieldelem.AppendChild(defaultvalueelem);
                    }

                    if (items != null && items.Count > 0)
                    {
                        XmlNode itemselem = xmlDoc.CreateNode(XmlNodeType.Element, "items", null);
                        foreach (string item in items)
                        {
                            XmlNode itemselem2 = xmlDoc.CreateNode(XmlNodeType.Element, "item", null);
                            itemselem2.InnerText = item;
                            itemselem.AppendChild(itemselem2);
                        }
                        customfieldelem.AppendChild(itemselem);
                    }

                    fieldlistelem.AppendChild(customfieldelem);
                    xmlDoc.AppendChild(fieldlistelem);
                    xmlDoc.Save(gdprCustomInfo);
                    KHelper.EncryptFileData(gdprCustomInfo);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions reach strerror only and are not logged.
                strerror = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Replaces all children of the customfield whose label matches strlabel ignoring case with
        /// the XML fragment in strxml, then saves and re-encrypts. The file is looked for inside a
        /// GDPR subfolder of GdprFolderPath, while AddCustomField, GetAllCustomFields and
        /// DeleteCustomField use GdprFolderPath itself, so callers pass different folders to them.
        /// strerror is set only when the file is missing, holds no fields or an exception occurs;
        /// an unmatched label returns false with strerror empty.
        /// </summary>
        public static bool UpdateCustomField(string GdprFolderPath, string strxml, string strlabel, out string strerror)
        {

            bool result = false;
            strerror = string.Empty;
            // For a folder F, the path becomes F, then the GDPR subfolder, then
            // GdprCustomFields.xml, joined with a backslash.
            string gdprFilePath = Path.Combine(GdprFolderPath, "GDPR");
            gdprFilePath = gdprFilePath + "\\GdprCustomFields.xml";

            try
            {
                // The folder and the whole replacement XML are written to the info log on every
                // call.
                KHelper.fnCaptureInfoToLogs(GdprFolderPath, false, "");
                KHelper.fnCaptureInfoToLogs(strxml, false, "");

                // The File.Exists check and the message both use the full path, so a missing
                // subfolder shows up in strerror as a file that was not found.
                if (File.Exists(gdprFilePath))
                {
                    string data = File.ReadAllText(gdprFilePath);

                    string decstrToGDPRDataXml = string.Empty;
                    KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out decstrToGDPRDataXml);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(decstrToGDPRDataXml);
                    XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/fieldlist/customfield");

                    if (xmlNodeList.Count > 0)
                    {
                        for (int i = 0; i < xmlNodeList.Count; i++)
                        {
                            XmlNode nres = xmlNodeList.Item(i);
                            // The indexer nres["label"] returns the first child element named
                            // label, or null when there is none.
                            if (nres["label"] != null && nres["label"].InnerText.Equals(strlabel, StringComparison.OrdinalIgnoreCase))
                            {
                                XmlNode searelem = xmlDoc.SelectSingleNode("/fieldlist");
                                XmlNode rootNode = xmlDoc.SelectSingleNode("/fieldlist");

                                XmlNode previousNode = nres;

                                XmlNode changedNode = nres;
                                // Setting InnerXml parses strxml and replaces every child,
                                // including the label. A malformed fragment throws XmlException
                                // before anything is saved. If strxml has no label element, later
                                // lookups by label no longer find this field.
                                changedNode.InnerXml =  strxml;
                                rootNode.ReplaceChild(changedNode, previousNode);
                                xmlDoc.ReplaceChild(rootNode, searelem);
                                // The save only happens for a match, and the loop stops at the
                                // first match, so a duplicate label further down is not changed.
                                xmlDoc.Save(gdprFilePath);
                                KHelper.EncryptFileData(gdprFilePath);
                                result = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Only an empty field list produces this message; a non-empty list with no
                        // matching label leaves strerror empty.
                        strerror = "Unable to update custom field, no such label present: " + strlabel;
                    }
                }
                else
                {
                    strerror = "Unable to edit custom field, file:" + gdprFilePath + " not found";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                result = false;
            }
        
            return result;
        }

        /// <summary>
        /// Removes the first customfield whose label matches strlabel ignoring case from
        /// GdprCustomFields.xml directly inside GdprFolderPath, then saves and re-encrypts. As in
        /// UpdateCustomField, no match returns false with strerror empty, while a missing file or
        /// an empty list sets a message.
        /// </summary>
        public static bool DeleteCustomField(string GdprFolderPath, string strlabel, out string strerror)
        {
            bool result = false;
            strerror = string.Empty;
            // The parameter itself is extended to the full file path, so the log lines, the save
            // and the error message below all use that path.
            GdprFolderPath += "\\GdprCustomFields.xml";
            try
            {
                KHelper.fnCaptureInfoToLogs(GdprFolderPath, false, "");
                KHelper.fnCaptureInfoToLogs(strlabel, false, "");

                if (File.Exists(GdprFolderPath))
                {
                    string data = File.ReadAllText(GdprFolderPath);

                    string decstrToGDPRDataXml = string.Empty;
                    KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out decstrToGDPRDataXml);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(decstrToGDPRDataXml);
                    XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/fieldlist/customfield");
                    if (xmlNodeList.Count > 0)
                    {
                        for (int i = 0; i < xmlNodeList.Count; i++)
                        {
                            XmlNode nres = xmlNodeList.Item(i);
                            // Label matching ignores case, consistent with the duplicate check in
                            // AddCustomField, so at most one stored field is expected to match.
                            if (nres["label"] != null && nres["label"].InnerText.Equals(strlabel, StringComparison.OrdinalIgnoreCase))
                            {
                                XmlNode searelem = xmlDoc.SelectSingleNode("/fieldlist");
                                XmlNode rootNode = xmlDoc.SelectSingleNode("/fieldlist");
                                // Removing the element drops its items and defaultvalue together
                                // with it.
                                rootNode.RemoveChild(nres);
                                xmlDoc.ReplaceChild(rootNode, searelem);
                                xmlDoc.Save(GdprFolderPath);
                                KHelper.EncryptFileData(GdprFolderPath);
                                result = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        strerror = "Unable to delete custom field, no such label present: " + strlabel;
                    }
                }
                else
                {
                    strerror = "Unable to edit delete field, file:" + GdprFolderPath + " not found";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Builds an XML string listing every GDPR group owned by the corporate user strloginid,
        /// with each group's name, group email and member emails. It first looks up user_master_id
        /// for the login, ignoring case. With several matching rows the last one read wins, and
        /// with none the id stays 0. Exceptions are rethrown rather than put in strError, and the
        /// reader is closed in finally while the connection is left open.
        /// </summary>
        public static bool GetAllGdprGroups(string strloginid, MySql.Data.MySqlClient.MySqlConnection connection, out string strError, out string strResult)
        {
            bool result = false;
            strError = "";
            strResult = "";
            MySql.Data.MySqlClient.MySqlDataReader objMySqlDataReader = null;
            List<string> lstgroups = new List<string>();

            try
            {
                // The login is passed as a parameter, and Lower on both sides makes the lookup
                // ignore case.
                MySql.Data.MySqlClient.MySqlCommand objUserMasterReadmsCommand = new MySql.Data.MySqlClient.MySqlCommand("SELECT * FROM user_master WHERE Lower(loginid)=Lower(@corporateloginid)", connection);
                objUserMasterReadmsCommand.Parameters.Add("@corporateloginid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strloginid;
                objMySqlDataReader = objUserMasterReadmsCommand.ExecuteReader();

                // An id of 0 is used when the login is not found; the second query then runs with
                // 0 and normally returns no rows, which yields an empty grouplist.
                Int64 corporateId = 0;
                while(objMySqlDataReader.Read())
                {
                    corporateId = Convert.ToInt64(objMySqlDataReader["user_master_id"]);
                }

                // The first reader must be closed before the second command runs, because a
                // connection supports only one open reader.
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }

                // The inner join leaves out groups that have no members. Ordering by gdpr_group_id
                // is what the grouping loop below relies on.
                MySql.Data.MySqlClient.MySqlCommand objMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand("SELECT a.gdpr_group_id as gId,a.gdpr_group_name as name,a.gdpr_group_email_id as GroupEmail, b.gdpr_user_email  as userEmail FROM gdpr_groups a inner join gdpr_group_user b on a.gdpr_group_id = b.gdpr_group_id where a.gdpr_corporate_user_id=Lower(@strloginid) order by a.gdpr_group_id", connection);
                objMySqlCommand.Parameters.Add("@strloginid", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = corporateId;
                objMySqlDataReader = objMySqlCommand.ExecuteReader();

                string strgId = string.Empty;
                // For rows (7, Sales, G1, U1), (7, Sales, G1, U2) and (9, HR, G2, U3), the loop
                // produces a grouplist holding a Sales groupinfo with corporateadminemail G1 and
                // members U1 and U2, followed by an HR groupinfo with G2 and member U3.
                strResult = "<grouplist>";

                // With no rows, the result is an empty grouplist and true. It returns before the
                // closing tags below are added, so no groupinfo element appears.
                if (!objMySqlDataReader.HasRows)
                {
                    strResult = strResult + "</grouplist>";
                    return true;
                }

                while(objMySqlDataReader.Read())
                {
                    // Column 0 is the group id, kept as a string so it can be looked up in
                    // lstgroups.
                    strgId = objMySqlDataReader[0].ToString();
                    
                    // A groupinfo element is opened the first time a group id is seen, and the
                    // previous one is closed first unless this is the first group. Members are
                    // always appended to the most recently opened group; the query orders the rows
                    // by group id, so the rows of one group arrive together.
                    if (!lstgroups.Contains(strgId))
                    {
                        if (lstgroups.Count == 0)
                        {
                            strResult = strResult + "<groupinfo>";
                        }
                        else
                        {
                            strResult = strResult + "</members></groupinfo><groupinfo>";
                        }

                        // SecurityElement.Escape replaces <, >, &, quotes and apostrophes with
                        // entities, so names and emails that contain them keep the hand-built XML
                        // well-formed.
                        strResult = strResult + "<name>" + System.Security.SecurityElement.Escape(objMySqlDataReader[1].ToString()) + "</name>";
                        strResult = strResult + "<corporateadminemail>" + System.Security.SecurityElement.Escape(objMySqlDataReader[2].ToString()) + "</corporateadminemail>";
                        strResult = strResult + "<members>";
                        lstgroups.Add(strgId);
                    }
                    
                    // Column 3 is the member email. Each row adds one member, so a user listed
                    // twice in the same group appears twice.
                    strResult = strResult + "<member>" + System.Security.SecurityElement.Escape(objMySqlDataReader[3].ToString()) + "</member>";
                    
                  
                }


                // This closes the last open group and is reached only after at least one row, so
                // the members and groupinfo tags always come in pairs.
                strResult = strResult + "</members></groupinfo></grouplist>";
                result = true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The reader is closed here on every path; the caller's connection stays open.
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }
                if(lstgroups != null && lstgroups.Count > 0)
                {
                    lstgroups.Clear();
                }
            }


            return result;
        }

        /// <summary>
        /// Joins parts under baseFolder and throws ArgumentException unless the resolved full path
        /// lies strictly below the resolved base folder. It returns the combined path as built, not
        /// the resolved one. An empty baseFolder is treated as the current directory.
        /// </summary>
        private static string CombineUnderFolder(string baseFolder, params string[] parts)
        {
            // Path.Combine drops everything before a rooted part, so an email value that is itself
            // an absolute path replaces the base completely; the check below then rejects it. A
            // null part makes Path.Combine throw ArgumentNullException.
            string combined = Path.Combine(baseFolder, Path.Combine(parts));
            // GetFullPath resolves "." and ".." segments, so the comparison works on real
            // locations rather than on the text as written.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The prefix always ends in a directory separator. With a base of C:\gdpr, the prefix
            // C:\gdpr\ admits C:\gdpr\a\Data.xml but rejects the sibling C:\gdpr2\x, which a bare
            // prefix test would accept.
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            // The comparison ignores case. A path that resolves to the base folder itself, or that
            // climbs out through "..", such as a\..\..\x resolving to C:\x, fails this test.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The path is outside of the GDPR folder.");
            }
            return combined;
        }

        /// <summary>
        /// Returns the decrypted Data.xml from the subfolder named after sEmail, with the same
        /// outcomes as GetAllIdentities. If sEmail resolves outside GdprFolderPath,
        /// CombineUnderFolder throws; the exception is logged and the method returns an empty
        /// string with strerror empty.
        /// </summary>
        public static string GetAllGDPRFiles(string GdprFolderPath, string sEmail, out string strerror)
        {
            string strResult = string.Empty;
            strerror = string.Empty;

            try
            {
                // With a folder F and an email E, the path is F, then E, then Data.xml, which is
                // the same file SaveFileInfoToXml, DeleteFileInfoFromXml and UpdateFileInfoFromXml
                // use.
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, sEmail, "Data.xml");
                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);

                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        strerror = "Unable to decrypt the file: " + gdprInfopath;
                    }
                    else
                    {
                      
                        strResult = strdecr;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + gdprInfopath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                // Path-check failures also land here, so they appear only in the log.
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            return strResult;
        }

        /// <summary>
        /// groupname may hold several names separated by commas. It is lowercased and matched with
        /// MySQL find_in_set against each lowercased group name, so "Sales,HR" selects members of
        /// the groups named sales or hr in any case. A space after a comma becomes part of the next
        /// name, so "Sales, HR" matches only Sales. A user who belongs to two of the matched groups
        /// is listed twice.
        /// </summary>
        public static bool GetAllGdprGroupMembers(string groupname, MySql.Data.MySqlClient.MySqlConnection connection, out string strerror, out string strReturnvalue)
        {
            bool result = false;
            strerror = "";
            MySql.Data.MySqlClient.MySqlDataReader objMySqlDataReader = null;
            strReturnvalue = string.Empty;

            try
            {
                // A null groupname throws here, and the exception is rethrown to the caller.
                groupname = groupname.ToLower();
                // find_in_set returns the position of the group name within the comma-separated
                // list, or 0 when it is absent, and 0 excludes the row.
                MySql.Data.MySqlClient.MySqlCommand objMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(@"select a.gdpr_user_email from gdpr_group_user a inner join gdpr_groups b on a.gdpr_group_id = b.gdpr_group_id WHERE find_in_set(lower(b.gdpr_group_name),@groupnames)", connection);
                objMySqlCommand.Parameters.Add("@groupnames", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = groupname;

                objMySqlDataReader = objMySqlCommand.ExecuteReader();
                strReturnvalue = "<members>";

                // HasRows is checked before reading, so a group list with no matches returns false
                // instead of an empty members element.
                if (objMySqlDataReader.HasRows)
                {
                    while (objMySqlDataReader.Read())
                    {
                        // Each member is escaped the same way as in GetAllGdprGroups, so special
                        // characters in stored emails do not break the result XML.
                        strReturnvalue = strReturnvalue + "<member>" + System.Security.SecurityElement.Escape(objMySqlDataReader["gdpr_user_email"]?.ToString()) + "</member>";
                    }

                    result = true;
                    strReturnvalue = strReturnvalue + "</members>";
                    KHelper.fnCaptureInfoToLogs(strReturnvalue, false, "");
                }
                else
                {
                    // No rows were found, so result is false, and strerror echoes the lowercased
                    // names that were searched for.
                    result = false;

                    strerror = "No suct group(s) present with name(s): " + groupname;
                    KHelper.fnCaptureInfoToLogs(strerror, false, "");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }
                // The caller's connection is closed on every path, including when an exception is
                // rethrown.
                if (connection != null)
                    connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Adds a fileinfo entry to Data.xml in the emailid subfolder, rejecting a second entry
        /// whose name matches ignoring case. The children are name, createdon, modifeidon,
        /// currentfilepath from gxkpath, extension, refno and filesize, followed by status and
        /// isrequestpending; request_ref is written only when appending to a non-empty list. The
        /// emailid subfolder must already exist, because Save does not create directories. A failed
        /// decrypt returns false with strerror empty.
        /// </summary>
        public static bool SaveFileInfoToXml(string emailid, string name, string gxkpath, string GdprFolderPath, string extension, string refno, string filestatus, out string strerror, long filesize, bool isrequestpending, string request_ref = "")
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // If emailid resolves outside GdprFolderPath, CombineUnderFolder throws, and the
                // catch below turns the exception into strerror.
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, emailid, "Data.xml");
                DateTime currDateTime = DateTime.Now;

                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }

                        // The root is filelist with fileinfo children; the same paths are used by
                        // DeleteFileInfoFromXml and UpdateFileInfoFromXml.
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/filelist/fileinfo");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            foreach (XmlNode updatenode in xmlNodeList)
                            {
                                XmlNode updatenodechild = updatenode.SelectSingleNode("name");
                                // The uniqueness key here is the file name, while the delete and
                                // update methods find entries by refno, so two entries may share a
                                // refno.
                                if (updatenodechild != null && updatenodechild.InnerText.Equals(name, StringComparison.OrdinalIgnoreCase))
                                {
                                    strerror = "File already Exists";
                                    return result;
                                }
                            }

                            // createdon and modifeidon both start from the local clock at the
                            // moment they are built, in yyyy/MM/dd HH:mm:ss form.
                            XmlNode fileinfoelem = xmlDoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                            XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                            useremail.InnerText = name;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            // The element is spelled modifeidon, and UpdateFileInfoFromXml looks
                            // it up under the same spelling, so the two must change together.
                            XmlNode modifeidon = xmlDoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                            modifeidon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            // gxkpath is stored as given; it is not checked against the GDPR
                            // folder.
                            XmlNode currentfilepath = xmlDoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                            currentfilepath.InnerText = gxkpath;

                            XmlNode extensionel = xmlDoc.CreateNode(XmlNodeType.Element, "extension", null);
                            extensionel.InnerText = extension;

                            XmlNode refnoel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            refnoel.InnerText = refno;

                            XmlNode filesizeel = xmlDoc.CreateNode(XmlNodeType.Element, "filesize", null);
                            // filesize is a long and is written as plain decimal digits, for
                            // example 2048 becomes "2048".
                            filesizeel.InnerText = filesize.ToString();

                            fileinfoelem.AppendChild(useremail);
                            fileinfoelem.AppendChild(createdon);
                            fileinfoelem.AppendChild(modifeidon);
                            fileinfoelem.AppendChild(currentfilepath);
                            fileinfoelem.AppendChild(extensionel);
                            fileinfoelem.AppendChild(refnoel);
                            fileinfoelem.AppendChild(filesizeel);

                            // request_ref is written only in this branch. UpdateFileInfoFromXml
                            // appends it when it is missing, so entries created by the other
                            // branches can gain it later.
                            XmlNode requestrefel = xmlDoc.CreateNode(XmlNodeType.Element, "request_ref", null);
                            requestrefel.InnerText = request_ref;
                            fileinfoelem.AppendChild(requestrefel);

                            XmlNode statusel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                            statusel.InnerText = filestatus;
                            fileinfoelem.AppendChild(statusel);

                            // The flag is stored as "True" or "False", the text that
                            // UpdateFileInfoFromXml also writes.
                            XmlNode isrequestpendingel = xmlDoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                            isrequestpendingel.InnerText = isrequestpending.ToString();
                            fileinfoelem.AppendChild(isrequestpendingel);

                            // The new entry is appended after the existing ones, so the file lists
                            // entries oldest first.
                            XmlNode searelem = xmlDoc.SelectSingleNode("/filelist");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/filelist");
                            rootNode.AppendChild(fileinfoelem);
                            xmlDoc.ReplaceChild(rootNode, searelem);
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;

                        }
                        else if (string.IsNullOrEmpty(data))
                        {
                            // The file exists but its text is empty, so a filelist root is built
                            // around this single entry.
                            XmlNode filelistelem = xmlDoc.CreateNode(XmlNodeType.Element, "filelist", null);

                            XmlNode fileinfoelem = xmlDoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                            XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                            useremail.InnerText = name;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode modifeidon = xmlDoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                            modifeidon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode currentfilepath = xmlDoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                            currentfilepath.InnerText = gxkpath;

                            XmlNode extensionel = xmlDoc.CreateNode(XmlNodeType.Element, "extension", null);
                            extensionel.InnerText = extension;

                            XmlNode refnoel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            refnoel.InnerText = refno;

                            XmlNode filesizeel = xmlDoc.CreateNode(XmlNodeType.Element, "filesize", null);
                            filesizeel.InnerText = filesize.ToString();


                            fileinfoelem.AppendChild(useremail);
                            fileinfoelem.AppendChild(createdon);
                            fileinfoelem.AppendChild(modifeidon);
                            fileinfoelem.AppendChild(currentfilepath);
                            fileinfoelem.AppendChild(extensionel);
                            fileinfoelem.AppendChild(refnoel);
                            fileinfoelem.AppendChild(filesizeel);

                            XmlNode statusel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                            statusel.InnerText = filestatus;
                            fileinfoelem.AppendChild(statusel);


                            XmlNode isrequestpendingel = xmlDoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                            isrequestpendingel.InnerText = isrequestpending.ToString();
                            fileinfoelem.AppendChild(isrequestpendingel);

                            filelistelem.AppendChild(fileinfoelem);
                            xmlDoc.AppendChild(filelistelem);
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;
                        }
                        else
                        {

                            // The decrypted XML has no fileinfo elements, so the entry is appended
                            // under /filelist. A different root makes that lookup return null, and
                            // the append throws into the catch.
                            XmlNode fileinfoelem = xmlDoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                            XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                            useremail.InnerText = name;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode modifeidon = xmlDoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                            modifeidon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode currentfilepath = xmlDoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                            currentfilepath.InnerText = gxkpath;

                            XmlNode extensionel = xmlDoc.CreateNode(XmlNodeType.Element, "extension", null);
                            extensionel.InnerText = extension;

                            XmlNode refnoel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            refnoel.InnerText = refno;

                            XmlNode filesizeel = xmlDoc.CreateNode(XmlNodeType.Element, "filesize", null);
                            filesizeel.InnerText = filesize.ToString();


                            fileinfoelem.AppendChild(useremail);
                            fileinfoelem.AppendChild(createdon);
                            fileinfoelem.AppendChild(modifeidon);
                            fileinfoelem.AppendChild(currentfilepath);
                            fileinfoelem.AppendChild(extensionel);
                            fileinfoelem.AppendChild(refnoel);
                            fileinfoelem.AppendChild(filesizeel);

                            XmlNode statusel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                            statusel.InnerText = filestatus;
                            fileinfoelem.AppendChild(statusel);


                            XmlNode isrequestpendingel = xmlDoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                            isrequestpendingel.InnerText = isrequestpending.ToString();
                            fileinfoelem.AppendChild(isrequestpendingel);


                            XmlNode searelem = xmlDoc.SelectSingleNode("/filelist");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/filelist");
                            rootNode.AppendChild(fileinfoelem);
                            xmlDoc.ReplaceChild(rootNode, searelem);
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;
                        }

                    }


                }
                else
                {
                    // There is no Data.xml yet, so a new filelist holding this entry is saved,
                    // creating the file in the existing emailid folder.
                    XmlDocument xmlDoc = new XmlDocument();

                    XmlNode filelistelem = xmlDoc.CreateNode(XmlNodeType.Element, "filelist", null);
                    XmlNode fileinfoelem = xmlDoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                    XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "name", null);
                    useremail.InnerText = name;

                    XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode modifeidon = xmlDoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                    modifeidon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode currentfilepath = xmlDoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                    currentfilepath.InnerText = gxkpath;

                    XmlNode extensionel = xmlDoc.CreateNode(XmlNodeType.Element, "extension", null);
                    extensionel.InnerText = extension;

                    XmlNode refnoel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                    refnoel.InnerText = refno;

                    XmlNode filesizeel = xmlDoc.CreateNode(XmlNodeType.Element, "filesize", null);
                    filesizeel.InnerText = filesize.ToString();


                    fileinfoelem.AppendChild(useremail);
                    fileinfoelem.AppendChild(createdon);
                    fileinfoelem.AppendChild(modifeidon);
                    fileinfoelem.AppendChild(currentfilepath);
                    fileinfoelem.AppendChild(extensionel);
                    fileinfoelem.AppendChild(refnoel);
                    fileinfoelem.AppendChild(filesizeel);

                    XmlNode statusel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                    statusel.InnerText = filestatus;
                    fileinfoelem.AppendChild(statusel);


                    XmlNode isrequestpendingel = xmlDoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                    isrequestpendingel.InnerText = isrequestpending.ToString();
                    fileinfoelem.AppendChild(isrequestpendingel);

                    filelistelem.AppendChild(fileinfoelem);
                    xmlDoc.AppendChild(filelistelem);
                    xmlDoc.Save(gdprInfopath);
                    KHelper.EncryptFileData(gdprInfopath);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a rejected path, reach the caller only through strerror.
                strerror = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Removes the first fileinfo in the emailid's Data.xml whose refno matches ignoring case,
        /// then saves and re-encrypts. A missing file, an empty list or no match each return false
        /// with "Unable to delete as no such file present". A failed decrypt is only logged and
        /// returns false with strerror empty.
        /// </summary>
        public static bool DeleteFileInfoFromXml(string emailid, string GdprFolderPath, string refno, out string strerror)
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // The path check is the same as in SaveFileInfoToXml, so both resolve to the same
                // file for the same emailid.
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, emailid, "Data.xml");
               
                DateTime currDateTime = DateTime.Now;
                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);
                    string strdecr = string.Empty;
                    // Decryption has to succeed before anything is parsed; on failure the file on
                    // disk is left untouched.
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/filelist/fileinfo");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            bool filepresent = false;
                            foreach (XmlNode nres in xmlNodeList)
                            {
                                XmlNode singleFile = nres.SelectSingleNode("refno");
                                XmlNode searelem = xmlDoc.SelectSingleNode("/filelist");
                                XmlNode rootNode = xmlDoc.SelectSingleNode("/filelist");
                                // Only the first entry with this refno is removed; any later entry
                                // with the same refno stays in the file.
                                if (singleFile != null && singleFile.InnerText.Equals(refno, StringComparison.OrdinalIgnoreCase))
                                {
                                    filepresent = true;
                                    rootNode.RemoveChild(nres);
                                    xmlDoc.ReplaceChild(rootNode, searelem);
                                    xmlDoc.Save(gdprInfopath);
                                    KHelper.EncryptFileData(gdprInfopath);
                                    result = true;
                                    break;
                                }
                            }
                            if(!filepresent)
                            {
                                strerror = "Unable to delete as no such file present";
                            }
                        }else
                        {
                            strerror = "Unable to delete as no such file present";
                        }

                    }
                }
                else
                {
                    // Unlike DeleteUser, a missing file here is reported with a message.
                    strerror = "Unable to delete as no such file present";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Updates the first fileinfo in the emailid's Data.xml whose refno matches ignoring case,
        /// then saves and re-encrypts. The optional arguments work as "leave unchanged" markers: an
        /// empty name, extension, request_ref or filestatus and a filesize of 0 are skipped, so
        /// none of them can be cleared or set to zero this way. isrequestpending is always written,
        /// and because both of its branches set valueUpdated, every matched entry is saved with a
        /// fresh modifeidon.
        /// </summary>
        public static bool UpdateFileInfoFromXml(string emailid, string GdprFolderPath, string refno, out string strerror, string filestatus,  bool isrequestpending, string name="", string extension="", double filesize = 0, string request_ref ="")
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // The path check is the same as in SaveFileInfoToXml, so a rejected emailid ends
                // in the catch with the exception message in strerror.
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, emailid, "Data.xml");
             
                DateTime currDateTime = DateTime.Now;
                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }

                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/filelist/fileinfo");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {

                            bool filepresent = false;
                            // The loop breaks after saving, so only the first entry with a
                            // matching refno is changed.
                            foreach (XmlNode updatenode in xmlNodeList)
                            {
                                XmlNode updatenodeParent = updatenode;
                                XmlNode updatenodechild = updatenode.SelectSingleNode("refno");
                                XmlNode searelem = xmlDoc.SelectSingleNode("/filelist");
                                XmlNode rootNode = xmlDoc.SelectSingleNode("/filelist");
                                // refno matching ignores case, the same rule DeleteFileInfoFromXml
                                // uses.
                                if (updatenodechild != null && updatenodechild.InnerText.Equals(refno, StringComparison.OrdinalIgnoreCase))
                                {

                                    bool valueUpdated = false;
                                    filepresent = true;
                                    XmlNode statuselem = updatenode.SelectSingleNode("status");
                                    XmlNode statuselemsearch = updatenode.SelectSingleNode("status");
                                    // status is replaced only when the element already exists;
                                    // unlike request_ref and isrequestpending, it is never
                                    // appended.
                                    if (statuselem != null && !string.IsNullOrEmpty(filestatus))
                                    {
                                        statuselem.InnerText = filestatus;
                                        updatenode.ReplaceChild(statuselem, statuselemsearch);
                                        valueUpdated = true;
                                    }

                                    // name and extension follow the same rule: they are changed
                                    // only when the argument is non-empty and the element already
                                    // exists.
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        XmlNode nameelem = updatenode.SelectSingleNode("name");
                                        XmlNode nameelemsearch = updatenode.SelectSingleNode("name");

                                        if (nameelem != null)
                                        {
                                            nameelem.InnerText = name;
                                            updatenode.ReplaceChild(nameelem, nameelemsearch);
                                            valueUpdated = true;
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(extension))
                                    {
                                        XmlNode extensionelem = updatenode.SelectSingleNode("extension");
                                        XmlNode extensionelemsearch = updatenode.SelectSingleNode("extension");

                                        if (extensionelem != null)
                                        {
                                            extensionelem.InnerText = extension;
                                            updatenode.ReplaceChild(extensionelem, extensionelemsearch);
                                            valueUpdated = true;
                                        }
                                    }

                                    // filesize is a double here and is written with
                                    // double.ToString under the current culture, so 1536 becomes
                                    // "1536" and 1.5 may become "1.5" or "1,5".
                                    if (filesize != 0)
                                    {
                                        XmlNode filesizeelem = updatenode.SelectSingleNode("filesize");
                                        XmlNode filesizeelemsearch = updatenode.SelectSingleNode("filesize");

                                        if (filesizeelem != null)
                                        {
                                            filesizeelem.InnerText = filesize.ToString();
                                            updatenode.ReplaceChild(filesizeelem, filesizeelemsearch);
                                            valueUpdated = true;
                                        }
                                    }

                                    // An entry without request_ref gains the element here as its
                                    // last child.
                                    if (!string.IsNullOrEmpty(request_ref))
                                    {
                                        XmlNode requestrefelem = updatenode.SelectSingleNode("request_ref");
                                        XmlNode requestrefelemsearch = updatenode.SelectSingleNode("request_ref");

                                        if (requestrefelem != null)
                                        {
                                            requestrefelem.InnerText = request_ref;
                                            updatenode.ReplaceChild(requestrefelem, requestrefelemsearch);
                                            valueUpdated = true;
                                        }
                                        else
                                        {
                                            XmlNode requestrefelemnode = xmlDoc.CreateNode(XmlNodeType.Element, "request_ref", null);
                                            requestrefelemnode.InnerText = request_ref;
                                            updatenode.AppendChild(requestrefelemnode);
                                        }
                                    }


                                    // isrequestpending is written on every match, so every call
                                    // that finds its refno also saves the file.
                                    XmlNode isrequestpendingelem = updatenode.SelectSingleNode("isrequestpending");
                                    XmlNode isrequestpendingelemsearch = updatenode.SelectSingleNode("isrequestpending");

                                    if (isrequestpendingelem != null)
                                    {
                                        isrequestpendingelem.InnerText = isrequestpending.ToString();
                                        updatenode.ReplaceChild(isrequestpendingelem, isrequestpendingelemsearch);
                                        valueUpdated = true;
                                    }
                                    else
                                    {
                                        XmlNode isrequestpendingelemnode = xmlDoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                        isrequestpendingelemnode.InnerText = isrequestpending.ToString();
                                        updatenode.AppendChild(isrequestpendingelemnode);
                                        valueUpdated = true;
                                    }

                                    // valueUpdated is always true at this point for a matched
                                    // entry, because both branches above set it.
                                    if (valueUpdated)
                                    {
                                        XmlNode modifeidon = updatenode.SelectSingleNode("modifeidon");
                                        XmlNode modifeidonsearch = updatenode.SelectSingleNode("modifeidon");

                                        // modifeidon is refreshed from the local clock only when
                                        // the element exists; it is never appended.
                                        if (modifeidon != null)
                                        {
                                            modifeidon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                            updatenode.ReplaceChild(modifeidon, modifeidonsearch);

                                        }
                                        rootNode.ReplaceChild(updatenode, updatenodeParent);
                                        xmlDoc.ReplaceChild(rootNode, searelem);
                                        result = true;
                                        xmlDoc.Save(gdprInfopath);
                                        KHelper.EncryptFileData(gdprInfopath);
                                        break;
                                    }


                                }
                               
                            }
                            // No refno matched, so nothing was saved and result stays false.
                            if(!filepresent)
                            {
                                strerror = "Unable to update as no such file present";
                            }
                            
                        }
                        else
                        {
                            strerror = "Unable to update as no such file present";
                        }

                    }

                }
                else
                {
                    strerror = "Unable to update as no such file present";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns true when any gdpr_user_company_info row exists for the login, matching email
        /// case-insensitively. It opens and closes its own connection from the
        /// "quatefentransactiondb" connection string, and logs and rethrows any exception.
        /// </summary>
        public static bool fnIsAnyCompanyPresentForGDPR(string strLoginID)
        {
            MySql.Data.MySqlClient.MySqlDataReader objMySqlDataReader = null;
            string strSql = "";
            MySql.Data.MySqlClient.MySqlConnection connection = null;
            string sResult = string.Empty;
            bool result = false;
            try
            {
                if (connection == null)
                {
                    connection = new MySql.Data.MySqlClient.MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb"));
                    connection.Open();
                }

                strSql = "SELECT metadata FROM gdpr_user_company_info  WHERE Lower(email)=Lower(@email)";
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    MySql.Data.MySqlClient.MySqlCommand objMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSql, connection);
                    objMySqlCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strLoginID;
                    objMySqlDataReader = objMySqlCommand.ExecuteReader();
                    string data = string.Empty;
                    // Only the existence of a row is checked. The metadata value is never read or
                    // decrypted, so a row with an empty or unreadable blob still counts.
                    if (objMySqlDataReader.Read())
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
                throw;
            }
            finally
            {
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return result;
        }


        /// <summary>
        /// Adds a company built by CreateCompanyNode to the encrypted companylist kept in
        /// gdpr_user_company_info.metadata for emailid. When the email has a row, the blob is
        /// decrypted, and a company whose companyname equals name ignoring case stops the method
        /// with "company already Exists"; otherwise the company is appended and the row is updated.
        /// When there is no row, a new row is inserted holding a companylist with just this
        /// company. The caller's connection must be open and is closed in finally.
        /// </summary>
        public static bool SaveCompanyinfotoXml(string emailid, string name, string companyurl, string companylogo, out string strerror, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            bool result = false;
            MySql.Data.MySqlClient.MySqlDataReader objMySqlDataReader = null;
            string strSql = "";
            strerror = string.Empty;
            try
            {

                // This lookup is the same as in DeleteUserFromCompanyXml and GetGDPRCompanies, so
                // all three read the same row for a given email, ignoring case.
                strSql = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";
                MySql.Data.MySqlClient.MySqlCommand objMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSql, connection);
                objMySqlCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = emailid;
                objMySqlDataReader = objMySqlCommand.ExecuteReader();


                DateTime currDateTime = DateTime.Now;
                // Only the first row is read; with no row for the email, the else branch inserts
                // one.
                if (objMySqlDataReader.Read())
                {
                    object companyXmlData = objMySqlDataReader["metadata"];
                    string data = "";

                    // As in DeleteUserFromCompanyXml, a SQL NULL blob fails the byte[] cast and
                    // ends in the catch, where strerror gets the exception message.
                    if (companyXmlData != null)
                    {
                        byte[] companyData = (byte[])companyXmlData;
                        if (companyData != null && companyData.Length > 0)
                        {
                            data = System.Text.Encoding.UTF8.GetString(companyData);
                        }
                    }

                    string strdecr = string.Empty;
                    // A failed decrypt is only logged. The reader then stays open until finally,
                    // and the method returns false with strerror empty.
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {

                        // The reader is closed before any further command, because the connection
                        // allows only one open reader at a time.
                        if (objMySqlDataReader != null)
                        {
                            objMySqlDataReader.Close();
                            objMySqlDataReader = null;
                        }

                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }

                        bool successWhenAdding = false;
                        string xmlToSave = "";
                        // A row with empty metadata leaves the document without a root, so this
                        // list is empty and the empty-data branch builds a new companylist.
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/companylist/company");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            foreach (XmlNode updatenode in xmlNodeList)
                            {
                                // Uniqueness is checked on companyname, while
                                // DeleteUserFromCompanyXml matches on companyurl. Two companies
                                // can therefore share a URL, and a delete removes only the first
                                // of them.
                                XmlNode updatenodechild = updatenode.SelectSingleNode("companyname");
                                if (updatenodechild != null && updatenodechild.InnerText.Equals(name, StringComparison.OrdinalIgnoreCase))
                                {
                                    strerror = "company already Exists";
                                    return result;
                                }
                            }

                            // The node is created from this xmlDoc, because XmlDocument rejects
                            // appending a node that belongs to a different document.
                            XmlNode companyelem = CreateCompanyNode(xmlDoc, name, companyurl, companylogo);

                            xmlDoc.SelectSingleNode("/companylist");
                            XmlNode rootNode2 = xmlDoc.SelectSingleNode("/companylist");
                            rootNode2.AppendChild(companyelem);
                            xmlDoc.ReplaceChild(rootNode2, rootNode2);
                            xmlToSave = xmlDoc.InnerXml;

                            successWhenAdding = true;
                        }
                        else if (string.IsNullOrEmpty(data))
                        {
                            // The row exists but its metadata was empty, so a new companylist root
                            // holding this company is built.
                            XmlNode companylistelem = xmlDoc.CreateNode(XmlNodeType.Element, "companylist", null);

                            XmlNode companyelem = CreateCompanyNode(xmlDoc, name, companyurl, companylogo);

                            companylistelem.AppendChild(companyelem);

                            xmlDoc.AppendChild(companylistelem);
                            xmlToSave = xmlDoc.InnerXml;
                            successWhenAdding = true;
                        }
                        else
                        {

                            // The decrypted XML has no company elements, so the company is
                            // appended under /companylist. A different root makes that lookup
                            // return null, and the append throws into the catch.
                            XmlNode companyelem = CreateCompanyNode(xmlDoc, name, companyurl, companylogo);

                            xmlDoc.SelectSingleNode("/companylist");
                            XmlNode rootNode2 = xmlDoc.SelectSingleNode("/companylist");
                            rootNode2.AppendChild(companyelem);
                            xmlDoc.ReplaceChild(rootNode2, rootNode2);
                            xmlToSave = xmlDoc.InnerXml;

                            successWhenAdding = true;
                        }
                        // successWhenAdding is set by each of the three branches above, so any
                        // path that does not return early reaches the UPDATE.
                        if (successWhenAdding)
                        {
                            if (objMySqlDataReader != null)
                            {
                                objMySqlDataReader.Close();
                                objMySqlDataReader = null;
                            }

                            // The whole document is encrypted as one string and stored as its
                            // UTF-8 bytes, the form that the read path above decodes and decrypts.
                            string xml = KSecure.SymmIOS.Encrypt(xmlToSave, KSecure.Constants.IOSEXCHANGE);
                            strSql = "UPDATE gdpr_user_company_info SET metadata=@metadata,modified=@modified WHERE Lower(email)=Lower(@email)";
                            MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(strSql, connection);
                            // The byte length sets the size of the LongBlob parameter below, so
                            // the whole payload is sent.
                            byte[] strData = System.Text.Encoding.UTF8.GetBytes(xml);
                            MySql.Data.MySqlClient.MySqlCommand objUpdateMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand();
                         
                            objUpdateMySqlCommand.Connection = connection;
                            objUpdateMySqlCommand.CommandText = strSql;

                            MySql.Data.MySqlClient.MySqlParameter objMySqlParamUserlist = new MySql.Data.MySqlClient.MySqlParameter("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            MySql.Data.MySqlClient.MySqlParameter objMySqlParammodified = new MySql.Data.MySqlClient.MySqlParameter("@modified", MySql.Data.MySqlClient.MySqlDbType.DateTime);
                            // The UPDATE matches rows with the same lowercased email comparison as
                            // the SELECT.
                            MySql.Data.MySqlClient.MySqlParameter objMySqlParamMetaData = new MySql.Data.MySqlClient.MySqlParameter("@metadata", MySql.Data.MySqlClient.MySqlDbType.LongBlob, strData.Length);

                                objMySqlParamUserlist.Value = emailid;
                                objMySqlParammodified.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                objMySqlParamMetaData.Value = strData;

                                objUpdateMySqlCommand.Parameters.Add(objMySqlParamUserlist);
                                objUpdateMySqlCommand.Parameters.Add(objMySqlParammodified);
                                objUpdateMySqlCommand.Parameters.Add(objMySqlParamMetaData);
                            
                            int iResult = objUpdateMySqlCommand.ExecuteNonQuery();
                            if (iResult >= 1)
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }

                    }


                }
                else
                {
                    // There is no row for this email, so the reader is closed before the INSERT
                    // runs on the same connection.
                    if (objMySqlDataReader != null)
                    {
                        objMySqlDataReader.Close();
                        objMySqlDataReader = null;
                    }
                    XmlDocument xmlDoc = new XmlDocument();

                    XmlNode companylistelem = xmlDoc.CreateNode(XmlNodeType.Element, "companylist", null);
                    XmlNode companyelem = CreateCompanyNode(xmlDoc, name, companyurl, companylogo);

                    companylistelem.AppendChild(companyelem);
                    xmlDoc.AppendChild(companylistelem);

                    // The new row's metadata starts as a companylist holding only this company,
                    // encrypted the same way as in the update path.
                    string xml = KSecure.SymmIOS.Encrypt(xmlDoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                    byte[] strData = System.Text.Encoding.UTF8.GetBytes(xml);
                    MySql.Data.MySqlClient.MySqlCommand objUpdateMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand();
                    // The INSERT uses ?-prefixed parameter names, and the MySqlParameter objects
                    // below are created with those same names.
                    strSql = "INSERT INTO gdpr_user_company_info (email,metadata,modified) VALUES (?email, ?metadata, ?modified)";
                    objUpdateMySqlCommand.Connection = connection;
                    objUpdateMySqlCommand.CommandText = strSql;

                    MySql.Data.MySqlClient.MySqlParameter objMySqlParamUserlist = new MySql.Data.MySqlClient.MySqlParameter("?email", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                    MySql.Data.MySqlClient.MySqlParameter objMySqlParammodified = new MySql.Data.MySqlClient.MySqlParameter("?modified", MySql.Data.MySqlClient.MySqlDbType.DateTime);
                    MySql.Data.MySqlClient.MySqlParameter objMySqlParamMetaData = new MySql.Data.MySqlClient.MySqlParameter("?metadata", MySql.Data.MySqlClient.MySqlDbType.LongBlob, strData.Length);

                    objMySqlParamUserlist.Value = emailid;
                    objMySqlParammodified.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    objMySqlParamMetaData.Value = strData;

                    objUpdateMySqlCommand.Parameters.Add(objMySqlParamUserlist);
                    objUpdateMySqlCommand.Parameters.Add(objMySqlParammodified);
                    objUpdateMySqlCommand.Parameters.Add(objMySqlParamMetaData);

                    int iResult = objUpdateMySqlCommand.ExecuteNonQuery();
                    if (iResult > 0)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            finally
            {
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }
                // The caller's connection is closed on every path, so a caller that needs it again
                // must reopen it.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a company element with companyname, companyurl and companylogo children, in that
        /// order, not yet attached to the document tree, so the caller can append it where it
        /// belongs. On an exception it logs and returns whatever was built so far, which is null if
        /// creating the company element itself failed.
        /// </summary>
        public static XmlNode CreateCompanyNode(XmlDocument xmlDoc, string name, string companyurl, string companylogo)
        {
            XmlNode companyelem = null;
            try
            {
                // xmlDoc must not be null; CreateNode is called on it, so a null document throws
                // into the catch below and the method returns null.
                companyelem = xmlDoc.CreateNode(XmlNodeType.Element, "company", null);

                XmlNode useremail = xmlDoc.CreateNode(XmlNodeType.Element, "companyname", null);
                useremail.InnerText = name;

                XmlNode username = xmlDoc.CreateNode(XmlNodeType.Element, "companyurl", null);
                username.InnerText = companyurl;

                XmlNode companylognode = xmlDoc.CreateNode(XmlNodeType.Element, "companylogo", null);
                companylognode.InnerText = companylogo;

                companyelem.AppendChild(useremail);
                companyelem.AppendChild(username);
                companyelem.AppendChild(companylognode);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            return companyelem;
        }

        /// <summary>
        /// Returns the decrypted companylist XML stored for emailid, or an empty string. A missing
        /// row or a failed decrypt sets a message, while an exception is only logged. Unlike the
        /// other database methods in this class, it leaves the caller's connection open.
        /// </summary>
        public static string GetGDPRCompanies(MySql.Data.MySqlClient.MySqlConnection connection, string emailid, out string strerror)
        {
            string strResult = string.Empty;
            strerror = string.Empty;
            MySql.Data.MySqlClient.MySqlDataReader objMySqlDataReader = null;
            try
            {
                // This is the same email lookup that SaveCompanyinfotoXml and
                // DeleteUserFromCompanyXml use, so it reads the row they write.
                string strSql = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";
                MySql.Data.MySqlClient.MySqlCommand objMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSql, connection);
                objMySqlCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = emailid;
                objMySqlDataReader = objMySqlCommand.ExecuteReader();

                if (objMySqlDataReader.Read())
                {
                    object companyXmlData = objMySqlDataReader["metadata"];
                    string data = "";

                    // Empty metadata leaves data empty, and the decrypt result then decides
                    // between the error message and an empty result.
                    if (companyXmlData != null)
                    {
                        byte[] companyData = (byte[])companyXmlData;
                        if (companyData != null && companyData.Length > 0)
                        {
                            data = System.Text.Encoding.UTF8.GetString(companyData);
                        }
                    }

                    string strdecr = string.Empty;
                    // The decrypted text is returned as it is, without being parsed, so the caller
                    // receives the companylist XML exactly as it was stored.
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        strerror = "Unable to decrypt the data";
                    }
                    else
                    {
                        strResult = strdecr;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , record for : " + emailid + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            return strResult;
        }

        /// <summary>
        /// Returns the decrypted Notes.xml from the Notes subfolder of the sEmail folder, with the
        /// same outcomes as GetAllGDPRFiles, including a logged, silent failure when the path falls
        /// outside GdprFolderPath.
        /// </summary>
        public static string GetAllGDPRNotes(string GdprFolderPath, string sEmail, out string strerror)
        {
            string strResult = string.Empty;
            strerror = string.Empty;

            try
            {
                // With a folder F and an email E, the path is F, then E, then Notes, then
                // Notes.xml, the same file SaveGDPRNoteToFile writes.
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, sEmail, "Notes", "Notes.xml");
                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        strerror = "Unable to decrypt the file: " + gdprInfopath;
                        
                    }
                    else
                    {
                        strResult = strdecr;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + gdprInfopath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            return strResult;
        }

        /// <summary>
        /// Appends a note with subject, createdon on the local clock, refno, notewriter and
        /// isinternal to the sEmail's Notes\Notes.xml, creating the file when it does not exist. No
        /// uniqueness check is made, so the same refno can appear in several notes. Every failure,
        /// including a failed decrypt or a path outside the folder, returns false with strerror
        /// empty; exceptions are logged. The Notes subfolder must already exist, because Save does
        /// not create directories.
        /// </summary>
        public static bool SaveGDPRNoteToFile(string GdprFolderPath, string sEmail, string NoteSubject, string Noteref, string noteWriter, bool isinternal, out string strerror)
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // Notes live one level below the email folder, next to Data.xml and the Requests
                // folder.
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, sEmail, "Notes", "Notes.xml");
                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }
                        // The root is notes with note children. An empty file skips LoadXml, so
                        // the list is empty and the second branch builds a new root.
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/notes/note");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                          
                            // Each new note is appended after the existing ones, so notes stay in
                            // the order they were written.
                            XmlNode noteelem = xmlDoc.CreateNode(XmlNodeType.Element, "note", null);

                            XmlNode NoteSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                            NoteSubjectel.InnerText = NoteSubject;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode Noterefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            Noterefel.InnerText = Noteref;

                            XmlNode Notewriterel = xmlDoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                            Notewriterel.InnerText = noteWriter;

                            XmlNode isinternalel = xmlDoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                            // isinternal is stored as "True" or "False".
                            isinternalel.InnerText = isinternal.ToString();


                            noteelem.AppendChild(NoteSubjectel);
                            noteelem.AppendChild(createdon);
                            noteelem.AppendChild(Noterefel);
                            noteelem.AppendChild(Notewriterel);
                            noteelem.AppendChild(isinternalel);


                            xmlDoc.SelectSingleNode("/notes");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/notes");
                            rootNode.AppendChild(noteelem);
                            xmlDoc.ReplaceChild(rootNode, rootNode);
                        
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;

                        }
                        else if (string.IsNullOrEmpty(data))
                        {
                            // The file exists but is empty, so a notes root is created around this
                            // single note.
                            XmlNode noteselem = xmlDoc.CreateNode(XmlNodeType.Element, "notes", null);

                            XmlNode noteelem = xmlDoc.CreateNode(XmlNodeType.Element, "note", null);

                            XmlNode NoteSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                            NoteSubjectel.InnerText = NoteSubject;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode Noterefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            Noterefel.InnerText = Noteref;

                            XmlNode Notewriterel = xmlDoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                            Notewriterel.InnerText = noteWriter;

                            XmlNode isinternalel = xmlDoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                            isinternalel.InnerText = isinternal.ToString();


                            noteelem.AppendChild(NoteSubjectel);
                            noteelem.AppendChild(createdon);
                            noteelem.AppendChild(Noterefel);
                            noteelem.AppendChild(Notewriterel);
                            noteelem.AppendChild(isinternalel);


                            noteselem.AppendChild(noteelem);
                            xmlDoc.AppendChild(noteselem);
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;
                        }
                        else
                        {

                            // The decrypted XML has no note elements, so the note is appended
                            // under /notes. If the root differs, the lookup returns null and the
                            // append throws into the catch, which only logs it.
                            XmlNode noteelem = xmlDoc.CreateNode(XmlNodeType.Element, "note", null);

                            XmlNode NoteSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                            NoteSubjectel.InnerText = NoteSubject;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode Noterefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            Noterefel.InnerText = Noteref;

                            XmlNode Notewriterel = xmlDoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                            Notewriterel.InnerText = noteWriter;

                            XmlNode isinternalel = xmlDoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                            isinternalel.InnerText = isinternal.ToString();


                            noteelem.AppendChild(NoteSubjectel);
                            noteelem.AppendChild(createdon);
                            noteelem.AppendChild(Noterefel);
                            noteelem.AppendChild(Notewriterel);
                            noteelem.AppendChild(isinternalel);

                            xmlDoc.SelectSingleNode("/notes");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/notes");
                            rootNode.AppendChild(noteelem);
                            xmlDoc.ReplaceChild(rootNode, rootNode);
                          
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;
                        }

                    }


                }
                else
                {
                    // There is no Notes.xml yet, so a new notes document holding this note is
                    // saved, creating the file in the existing Notes folder.
                    XmlDocument xmlDoc = new XmlDocument();

                    XmlNode noteselem = xmlDoc.CreateNode(XmlNodeType.Element, "notes", null);
                    XmlNode noteelem = xmlDoc.CreateNode(XmlNodeType.Element, "note", null);

                    XmlNode NoteSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                    NoteSubjectel.InnerText = NoteSubject;

                    XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode Noterefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                    Noterefel.InnerText = Noteref;

                    XmlNode Notewriterel = xmlDoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                    Notewriterel.InnerText = noteWriter;

                    XmlNode isinternalel = xmlDoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                    isinternalel.InnerText = isinternal.ToString();

                    noteelem.AppendChild(NoteSubjectel);
                    noteelem.AppendChild(createdon);
                    noteelem.AppendChild(Noterefel);
                    noteelem.AppendChild(Notewriterel);
                    noteelem.AppendChild(isinternalel);

                    noteselem.AppendChild(noteelem);
                    xmlDoc.AppendChild(noteselem);
                    xmlDoc.Save(gdprInfopath);
                    KHelper.EncryptFileData(gdprInfopath);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // strerror is never set in this method, so callers can only tell success from
                // failure by the bool result.
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            return result;
        }

       
        /// <summary>
        /// Returns the decrypted Requests.xml from the Requests subfolder of the sEmail folder,
        /// with the same outcomes as GetAllGDPRNotes.
        /// </summary>
        public static string GetAllGDPRRequests(string GdprFolderPath, string sEmail, out string strerror)
        {
            string strResult = string.Empty;
            strerror = string.Empty;

            try
            {
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, sEmail, "Requests", "Requests.xml");
                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);

                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        strerror = "Unable to decrypt the file: " + gdprInfopath;
                    }
                    else
                    {
                        strResult = strdecr;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + gdprInfopath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            return strResult;
        }

        /// <summary>
        /// Appends a request with subject, createdon on the local clock, refno, requester,
        /// requesttype and status, which defaults to "Pending", to the sEmail's
        /// Requests\Requests.xml, creating the file when it does not exist. The child order
        /// matters, because UpdateGDPRRequestXMLFile finds status by its position. As with notes,
        /// no uniqueness check is made, failures leave strerror empty, and the Requests subfolder
        /// must already exist.
        /// </summary>
        public static bool SaveGDPRRequestToFile(string GdprFolderPath, string sEmail, string requestSubject, string requestref, string requester, string requesttype, out string strerror, string requestStatus= "Pending")
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // With a folder F and an email E, the path is F, then E, then Requests, then
                // Requests.xml; UpdateGDPRRequestXMLFile is given such a path directly.
                string gdprInfopath = CombineUnderFolder(GdprFolderPath, sEmail, "Requests", "Requests.xml");

                if (File.Exists(gdprInfopath))
                {
                    string data = File.ReadAllText(gdprInfopath);
                    string strdecr = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out strdecr))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(data))
                        {
                            xmlDoc.LoadXml(strdecr);
                        }
                        // The root is requests with request children, and each new request is
                        // appended after the existing ones.
                        XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/requests/request");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {

                            // Reordering or inserting children before status would break
                            // UpdateGDPRRequestXMLFile, which writes to the child at index 5.
                            XmlNode requestelem = xmlDoc.CreateNode(XmlNodeType.Element, "request", null);

                            XmlNode requestSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                            requestSubjectel.InnerText = requestSubject;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode requestrefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            requestrefel.InnerText = requestref;

                            XmlNode requesterel = xmlDoc.CreateNode(XmlNodeType.Element, "requester", null);
                            requesterel.InnerText = requester;

                            XmlNode requesttypeel = xmlDoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                            requesttypeel.InnerText = requesttype;

                            // status is the sixth child, index 5, in all three branches that build
                            // a request.
                            XmlNode requeststatusel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                            requeststatusel.InnerText = requestStatus;


                            // The order is subject, createdon, refno, requester, requesttype,
                            // status, and the other branches repeat it exactly.
                            requestelem.AppendChild(requestSubjectel);
                            requestelem.AppendChild(createdon);
                            requestelem.AppendChild(requestrefel);
                            requestelem.AppendChild(requesterel);
                            requestelem.AppendChild(requesttypeel);
                            requestelem.AppendChild(requeststatusel);


                            xmlDoc.SelectSingleNode("/requests");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/requests");
                            rootNode.AppendChild(requestelem);
                            xmlDoc.ReplaceChild(rootNode, rootNode);
                           
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;

                        }
                        else if (string.IsNullOrEmpty(data))
                        {
                            // The file exists but is empty, so a requests root is created around
                            // this single request.
                            XmlNode requestselem = xmlDoc.CreateNode(XmlNodeType.Element, "requests", null);

                            XmlNode requestelem = xmlDoc.CreateNode(XmlNodeType.Element, "request", null);

                            XmlNode requestSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                            requestSubjectel.InnerText = requestSubject;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode requestrefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            requestrefel.InnerText = requestref;

                            XmlNode requesterel = xmlDoc.CreateNode(XmlNodeType.Element, "requester", null);
                            requesterel.InnerText = requester;

                            XmlNode requesttypeel = xmlDoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                            requesttypeel.InnerText = requesttype;

                            XmlNode requeststatusel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                            requeststatusel.InnerText = requestStatus;


                            requestelem.AppendChild(requestSubjectel);
                            requestelem.AppendChild(createdon);
                            requestelem.AppendChild(requestrefel);
                            requestelem.AppendChild(requesterel);
                            requestelem.AppendChild(requesttypeel);
                            requestelem.AppendChild(requeststatusel);


                            requestselem.AppendChild(requestelem);
                            xmlDoc.AppendChild(requestselem);
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;
                        }
                        else
                        {

                            // The decrypted XML has no request elements, so the request is
                            // appended under /requests; a different root ends in the catch, which
                            // only logs the exception.
                            XmlNode requestelem = xmlDoc.CreateNode(XmlNodeType.Element, "request", null);

                            XmlNode requestSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                            requestSubjectel.InnerText = requestSubject;

                            XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode requestrefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                            requestrefel.InnerText = requestref;

                            XmlNode requesterel = xmlDoc.CreateNode(XmlNodeType.Element, "requester", null);
                            requesterel.InnerText = requester;

                            XmlNode requesttypeel = xmlDoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                            requesttypeel.InnerText = requesttype;

                            XmlNode requeststatusel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                            requeststatusel.InnerText = requestStatus;


                            requestelem.AppendChild(requestSubjectel);
                            requestelem.AppendChild(createdon);
                            requestelem.AppendChild(requestrefel);
                            requestelem.AppendChild(requesterel);
                            requestelem.AppendChild(requesttypeel);
                            requestelem.AppendChild(requeststatusel);

                            xmlDoc.SelectSingleNode("/requests");
                            XmlNode rootNode = xmlDoc.SelectSingleNode("/requests");
                            rootNode.AppendChild(requestelem);
                            xmlDoc.ReplaceChild(rootNode, rootNode);
                           
                            xmlDoc.Save(gdprInfopath);
                            KHelper.EncryptFileData(gdprInfopath);
                            result = true;
                        }

                    }


                }
                else
                {
                    // There is no Requests.xml yet, so a new requests document holding this
                    // request is saved.
                    XmlDocument xmlDoc = new XmlDocument();

                    XmlNode requestselem = xmlDoc.CreateNode(XmlNodeType.Element, "requests", null);
                    XmlNode requestelem = xmlDoc.CreateNode(XmlNodeType.Element, "request", null);

                    XmlNode requestSubjectel = xmlDoc.CreateNode(XmlNodeType.Element, "subject", null);
                    requestSubjectel.InnerText = requestSubject;

                    XmlNode createdon = xmlDoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    createdon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode requestrefel = xmlDoc.CreateNode(XmlNodeType.Element, "refno", null);
                    requestrefel.InnerText = requestref;

                    XmlNode requesterel = xmlDoc.CreateNode(XmlNodeType.Element, "requester", null);
                    requesterel.InnerText = requester;

                    XmlNode requesttypeel = xmlDoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                    requesttypeel.InnerText = requesttype;

                    XmlNode requestrefsel = xmlDoc.CreateNode(XmlNodeType.Element, "status", null);
                    requestrefsel.InnerText = requestStatus;


                    requestelem.AppendChild(requestSubjectel);
                    requestelem.AppendChild(createdon);
                    requestelem.AppendChild(requestrefel);
                    requestelem.AppendChild(requesterel);
                    requestelem.AppendChild(requesttypeel);
                    requestelem.AppendChild(requestrefsel);

                    requestselem.AppendChild(requestelem);
                    xmlDoc.AppendChild(requestselem);
                    xmlDoc.Save(gdprInfopath);
                    KHelper.EncryptFileData(gdprInfopath);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // As with notes, the exception is only logged and strerror stays empty.
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            return result;
        }

        /// <summary>
        /// Builds a grouplist string holding one name element for each group that memberEmail
        /// belongs to. For a member of Sales and HR, the result is a grouplist with a Sales name
        /// followed by an HR name, with no groupinfo wrapper. No memberships give an empty
        /// grouplist and true. Exceptions go into strError and return false, and the caller's
        /// connection is closed in finally.
        /// </summary>
        public static bool GetGDPRGroupsForMember(string memberEmail, MySql.Data.MySqlClient.MySqlConnection connection, out string strError, out string strResult)
        {
            bool result = false;
            strError = string.Empty;
            MySql.Data.MySqlClient.MySqlDataReader objMySqlDataReader = null;
            string strSql = string.Empty;
            strResult = string.Empty;
            try
            {
                // The parameter is lowercased before the comparison, while gdpr_user_email is
                // compared as stored.
                strSql = "SELECT a.gdpr_group_name FROM gdpr_groups a INNER JOIN gdpr_group_user b ON a.gdpr_group_id = b.gdpr_group_id WHERE b.gdpr_user_email=Lower(@memberemail)";
                MySql.Data.MySqlClient.MySqlCommand objMySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSql, connection);
                objMySqlCommand.Parameters.Add("@memberemail", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = memberEmail;
                objMySqlDataReader = objMySqlCommand.ExecuteReader();

                // The result starts as an open grouplist tag; every return path below closes it.
                strResult = "<grouplist>";

                if (!objMySqlDataReader.HasRows)
                {
                    result = true;
                    strResult = strResult + "</grouplist>";
                    return result;
                }

                while (objMySqlDataReader.Read())
                {
                    // Group names are trimmed of surrounding whitespace before escaping, so padded
                    // names in the table come out without the padding.
                    string strGroupName = objMySqlDataReader[0].ToString().Trim();
                    strResult = strResult + "<name>" + System.Security.SecurityElement.Escape(strGroupName) + "</name>";
                }
                strResult = strResult + "</grouplist>";
                result = true;
            }
            catch (Exception ex)
            {
                // After an exception, strResult may hold a partly built grouplist, so callers
                // should use it only when the method returns true.
                strError = ex.Message;
            }
            finally
            {
                if (objMySqlDataReader != null)
                {
                    objMySqlDataReader.Close();
                    objMySqlDataReader = null;
                }
                // The caller's connection is closed on every path.
                if (connection != null)
                    connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Sets the status of the first request whose refno equals sRefNo in the Requests.xml file
        /// at the full path sGDPRRequestsXML, then saves and re-encrypts. The refno comparison is
        /// exact and case-sensitive, unlike the file and user lookups. A missing file or no match
        /// returns false with strerror empty; an exception sets strerror and is logged.
        /// </summary>
        public static bool UpdateGDPRRequestXMLFile(string sGDPRRequestsXML, string sRefNo, string sStatus, out string strerror)
        {
            bool result = false;
            strerror = string.Empty;
            try
            {
                // The caller passes the full file path, so no CombineUnderFolder check is applied
                // here.
                if (File.Exists(sGDPRRequestsXML))
                {
                    string data = File.ReadAllText(sGDPRRequestsXML);
                    string decstrToGDPRDataXml = string.Empty;
                    KSecure.SymmIOS.Decrypt(data, KSecure.Constants.IOSEXCHANGE, out decstrToGDPRDataXml);

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(decstrToGDPRDataXml);

                    XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/requests/request");
                    if (xmlNodeList.Count > 0)
                    {
                        for (int i = 0; i < xmlNodeList.Count; i++)
                        {
                            XmlNode nres = xmlNodeList.Item(i);
                            // The indexer nres["refno"] returns the first child element named
                            // refno, or null when there is none.
                            if (nres["refno"] != null && nres["refno"].InnerText.Equals(sRefNo))
                            {
                                XmlNode searelem = xmlDoc.SelectSingleNode("/requests");
                                XmlNode rootNode = xmlDoc.SelectSingleNode("/requests");

                                XmlNode previousNode = nres;

                                XmlNode changedNode = nres;
                                // The status is found by position. SaveGDPRRequestToFile appends
                                // subject, createdon, refno, requester, requesttype and status in
                                // that order, so index 5 is status. A request with fewer than six
                                // children throws here, and the catch reports the error.
                                changedNode.ChildNodes[5].InnerText = sStatus;

                                rootNode.ReplaceChild(changedNode, previousNode);
                                xmlDoc.ReplaceChild(rootNode, searelem);
                                xmlDoc.Save(sGDPRRequestsXML);
                                KHelper.EncryptFileData(sGDPRRequestsXML);
                                result = true;
                                break;

                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions are both returned in strerror and logged, and the file keeps its
                // previous content unless the save had already completed.
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
            }

            return result;
        }


    }
}
