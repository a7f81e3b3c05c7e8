/*
 * Exercises the GDPR store. Company lists are kept encrypted per email in a MySQL table.
 * Identities, custom fields, subject files, notes and requests are kept in files under a GDPR
 * folder, written encrypted and returned as plain XML strings. Folder tests build a new GDPR
 * folder under a fresh base, while database tests first delete their email's rows so that reruns
 * start clean. Most lookups by email, name, label or reference ignore case, but request references
 * are matched exactly. Group tests insert rows directly and read them back through the group
 * queries.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using KConfigManager;
using KHelperFunctions;
using Xunit;

namespace Backend.Tests
{
    public class GDPRTests
    {
        /// <summary>
        /// Returns the GDPR subfolder of a new base folder, which is the folder the file-based GDPR
        /// functions are given.
        /// </summary>
        private static string fnGdprFolder(string strName)
        {
            string strGss = TestPaths.NewFolder("gdpr-" + strName);
            string strGdpr = Path.Combine(strGss, "GDPR");
            Directory.CreateDirectory(strGdpr);
            return strGdpr;
        }

        private static XmlDocument fnXml(string strXml)
        {
            XmlDocument objDoc = new XmlDocument();
            objDoc.LoadXml(strXml);
            return objDoc;
        }

        /// <summary>
        /// A plain XML file would contain an angle bracket, so its absence shows the file was
        /// written encrypted.
        /// </summary>
        private static void fnAssertEncrypted(string strFile)
        {
            Assert.DoesNotContain("<", File.ReadAllText(strFile));
        }

        [Fact]
        public void FolderComesFromTheApplianceConfig()
        {
            string strGss = TestPaths.NewFolder("gss-config");
            Directory.CreateDirectory(TestPaths.ApplianceFolder);
            // Stores the base folder setting in the appliance config, which fnGetFolderPathForGDPR
            // then reads.
            KConfigMgr objConfig = new KConfigMgr(TestPaths.ApplianceFolder + "\\GalaxkeyConfig.xml");
            objConfig.fnSetValue(strGss, "gss", "gssfolderpath");
            objConfig.fnUpdate();

            string strPath = GDPRConsentsFunctions.fnGetFolderPathForGDPR(out string strError);
            Assert.Equal("", strError);
            Assert.Equal(Path.Combine(strGss, "GDPR"), strPath);
            // Only the base folder existed before the call, so the lookup created the GDPR
            // subfolder it returns.
            Assert.True(Directory.Exists(strPath));
        }

        [Fact]
        public void CompanyListIsKeptEncryptedPerEmail()
        {
            string strEmail = "Company.Owner@example.com";
            // The email's rows are cleared so that reruns start with no company stored.
            TestDb.Execute("DELETE FROM gdpr_user_company_info WHERE email=@p0", strEmail);
            Assert.False(GDPRFunctions.fnIsAnyCompanyPresentForGDPR(strEmail));

            // Each call is given a new connection from TestDb.Open, and the error text is the
            // assertion message.
            Assert.True(GDPRFunctions.SaveCompanyinfotoXml(strEmail, "Acme", "https://acme.example", "acme.png", out string strError, TestDb.Open()), strError);
            Assert.True(GDPRFunctions.SaveCompanyinfotoXml(strEmail, "Globex", "https://globex.example", "globex.png", out strError, TestDb.Open()), strError);
            // A company name that differs only in case is refused, with this exact message.
            Assert.False(GDPRFunctions.SaveCompanyinfotoXml(strEmail, "ACME", "https://other.example", "", out strError, TestDb.Open()));
            Assert.Equal("company already Exists", strError);
            // The presence check finds the rows by the lower-cased email, although they were saved
            // under mixed case.
            Assert.True(GDPRFunctions.fnIsAnyCompanyPresentForGDPR(strEmail.ToLower()));

            XmlDocument objList = fnXml(GDPRFunctions.GetGDPRCompanies(TestDb.Open(), strEmail, out strError));
            Assert.Equal(2, objList.SelectNodes("/companylist/company").Count);
            Assert.Equal("globex.png", objList.SelectSingleNode("/companylist/company[companyname='Globex']/companylogo").InnerText);

            // The company to delete is chosen by its URL.
            Assert.True(GDPRFunctions.DeleteUserFromCompanyXml(strEmail, "https://acme.example", out strError, TestDb.Open()), strError);
            objList = fnXml(GDPRFunctions.GetGDPRCompanies(TestDb.Open(), strEmail, out strError));
            Assert.Equal("Globex", objList.SelectSingleNode("/companylist/company/companyname").InnerText);
            Assert.Equal(1, objList.SelectNodes("/companylist/company").Count);

            // The stored metadata is cipher text.
            GDPRConsentsFunctions.fnGetGDPRCompanyInfo(strEmail, new MySql.Data.MySqlClient.MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb")), out strError, out string strRaw);
            // Read straight from the table, the stored value is non-empty and has no angle
            // bracket, so it is not plain XML.
            Assert.DoesNotContain("<", strRaw);
            Assert.NotEqual("", strRaw);
        }

        [Fact]
        public void RawCompanyInfoIsInsertedUpdatedAndRead()
        {
            string strEmail = "raw.info@example.com";
            TestDb.Execute("DELETE FROM gdpr_user_company_info WHERE email=@p0", strEmail);
            var objConnection = new MySql.Data.MySqlClient.MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb"));

            Assert.True(GDPRConsentsFunctions.fnSaveGDPRCompanyInfo(strEmail, "first", objConnection, out string strError, out string strResult), strError);
            // Saving again under the same email in another case updates the one row instead of
            // adding a second, so the read below returns the second value.
            Assert.True(GDPRConsentsFunctions.fnSaveGDPRCompanyInfo("RAW.Info@example.com", "second", objConnection, out strError, out strResult), strError);
            Assert.True(GDPRConsentsFunctions.fnGetGDPRCompanyInfo(strEmail, objConnection, out strError, out strResult), strError);
            Assert.Equal("second", strResult);
            // An unknown email still returns true, with an empty result.
            Assert.True(GDPRConsentsFunctions.fnGetGDPRCompanyInfo("nobody@example.com", objConnection, out strError, out strResult));
            Assert.Equal("", strResult);
        }

        [Fact]
        public void IdentitiesAreSavedUpdatedAndDeleted()
        {
            string strFolder = fnGdprFolder("identities");
            Assert.True(GDPRFunctions.SaveuserInfoToGdprUserXml("ann@example.com", "Ann", "sales", strFolder, out string strError), strError);
            Assert.True(GDPRFunctions.SaveuserInfoToGdprUserXml("bob@example.com", "Bob", "hr", strFolder, out strError), strError);
            // A second identity whose email differs only in case is refused.
            Assert.False(GDPRFunctions.SaveuserInfoToGdprUserXml("ANN@example.com", "Ann 2", "hr", strFolder, out strError));
            fnAssertEncrypted(Path.Combine(strFolder, "GdprUsers.xml"));

            // The last argument sets the pending-request flag, which reads back as True at the
            // end.
            Assert.True(GDPRFunctions.UpdateUser(strFolder, "bob@example.com", "Robert", "legal", out strError, true), strError);
            // Without a name and group only the pending flag changes.
            Assert.True(GDPRFunctions.UpdateUser(strFolder, "BOB@example.com", "", "", out strError, true), strError);
            // Updating an identity that was never stored fails.
            Assert.False(GDPRFunctions.UpdateUser(strFolder, "carl@example.com", "Carl", "hr", out strError, false));
            // Deleting by email leaves one identity, with its updated name and group, for the
            // final read.
            Assert.True(GDPRFunctions.DeleteUser(strFolder, "ann@example.com", out strError), strError);

            XmlDocument objUsers = fnXml(GDPRFunctions.GetAllIdentities(strFolder, out strError));
            Assert.Equal(1, objUsers.SelectNodes("/userlist/user").Count);
            Assert.Equal("Robert", objUsers.SelectSingleNode("/userlist/user/name").InnerText);
            Assert.Equal("legal", objUsers.SelectSingleNode("/userlist/user/group").InnerText);
            Assert.Equal("True", objUsers.SelectSingleNode("/userlist/user/isrequestpending").InnerText);
        }

        [Fact]
        public void CustomFieldsAreAddedUpdatedAndDeleted()
        {
            string strFolder = fnGdprFolder("fields");
            // The list field keeps its items in order; the second item reads back as item[2]
            // below.
            Assert.True(GDPRFunctions.AddCustomField("Colour", "list", "red", true, new List<string> { "red", "blue" }, strFolder, false, out string strError), strError);
            Assert.True(GDPRFunctions.AddCustomField("Newsletter", "bool", "", false, new List<string>(), strFolder, true, out strError), strError);
            // A label that differs only in case from an existing one is refused.
            Assert.False(GDPRFunctions.AddCustomField("colour", "text", "", false, new List<string>(), strFolder, false, out strError));
            fnAssertEncrypted(Path.Combine(strFolder, "GdprCustomFields.xml"));

            XmlDocument objFields = fnXml(GDPRFunctions.GetAllCustomFields(strFolder, out strError));
            Assert.Equal(2, objFields.SelectNodes("/fieldlist/customfield").Count);
            // Both fields are listed, and the list field's items are nested under items.
            Assert.Equal("blue", objFields.SelectSingleNode("/fieldlist/customfield[label='Colour']/items/item[2]").InnerText);

            // The update takes the folder above the GDPR folder.
            Assert.True(GDPRFunctions.UpdateCustomField(Path.GetDirectoryName(strFolder), "<label>Colour</label><type>text</type><isrequired>false</isrequired>", "COLOUR", out strError), strError);
            // The field is removed by its label, leaving only the field the update changed to
            // text.
            Assert.True(GDPRFunctions.DeleteCustomField(strFolder, "Newsletter", out strError), strError);

            objFields = fnXml(GDPRFunctions.GetAllCustomFields(strFolder, out strError));
            Assert.Equal(1, objFields.SelectNodes("/fieldlist/customfield").Count);
            // The remaining field carries the type from the update's fragment, found by a label
            // given in a different case.
            Assert.Equal("text", objFields.SelectSingleNode("/fieldlist/customfield/type").InnerText);
        }

        [Fact]
        public void GroupsAndMembersAreRead()
        {
            string strCorporate = "gdpr.corporate@example.com";
            TestDb.Execute("DELETE FROM user_master WHERE loginid=@p0", strCorporate);
            // The value Execute returns is used as the new row's id, which links each group below
            // to this corporate user.
            long nCorporateId = TestDb.Execute("INSERT INTO user_master (loginid) VALUES (@p0)", strCorporate);
            TestDb.Execute("DELETE FROM gdpr_group_user WHERE gdpr_user_email LIKE '%@gdpr-groups.example'");
            long nSales = TestDb.Execute("INSERT INTO gdpr_groups (gdpr_group_name, gdpr_group_email_id, gdpr_corporate_user_id) VALUES ('GSales', 'sales@gdpr-groups.example', @p0)", nCorporateId);
            long nLegal = TestDb.Execute("INSERT INTO gdpr_groups (gdpr_group_name, gdpr_group_email_id, gdpr_corporate_user_id) VALUES ('GLegal', 'legal@gdpr-groups.example', @p0)", nCorporateId);
            long nRD = TestDb.Execute("INSERT INTO gdpr_groups (gdpr_group_name, gdpr_group_email_id, gdpr_corporate_user_id) VALUES ('R&D', 'rd@gdpr-groups.example', @p0)", nCorporateId);
            // The members of one group are not stored together.
            TestDb.Execute("INSERT INTO gdpr_group_user (gdpr_group_id, gdpr_user_email) VALUES (@p0, 'ann@gdpr-groups.example'), (@p2, 'carl@gdpr-groups.example'), (@p0, 'bob@gdpr-groups.example'), (@p1, 'ann@gdpr-groups.example')", nSales, nLegal, nRD);

            // The corporate login is passed upper-cased, so the lookup must match it regardless of
            // case.
            Assert.True(GDPRFunctions.GetAllGdprGroups(strCorporate.ToUpper(), TestDb.Open(), out string strError, out string strResult), strError);
            XmlDocument objGroups = fnXml(strResult);
            Assert.Equal(3, objGroups.SelectNodes("/grouplist/groupinfo").Count);
            Assert.Equal(2, objGroups.SelectNodes("/grouplist/groupinfo[name='GSales']/members/member").Count);
            // The group name contains an ampersand, which must survive XML escaping to match in
            // the XPath. Its one member is the whole text of the members element.
            Assert.Equal("carl@gdpr-groups.example", objGroups.SelectSingleNode("/grouplist/groupinfo[name='R&D']/members").InnerText);
            // The corporateadminemail element holds the group's own email id, not the corporate
            // user's login.
            Assert.Equal("legal@gdpr-groups.example", objGroups.SelectSingleNode("/grouplist/groupinfo[name='GLegal']/corporateadminemail").InnerText);

            // Group names are given comma-separated and matched regardless of case. GSales has two
            // members and GLegal one, which makes three.
            Assert.True(GDPRFunctions.GetAllGdprGroupMembers("gsales,GLEGAL", TestDb.Open(), out strError, out strResult), strError);
            Assert.Equal(3, fnXml(strResult).SelectNodes("/members/member").Count);
            // An unknown group makes the call return false.
            Assert.False(GDPRFunctions.GetAllGdprGroupMembers("nosuchgroup", TestDb.Open(), out strError, out strResult));

            Assert.True(GDPRFunctions.GetGDPRGroupsForMember("ANN@gdpr-groups.example", TestDb.Open(), out strError, out strResult), strError);
            // This member was inserted into both GSales and GLegal, and the email is matched
            // regardless of case.
            Assert.Equal(2, fnXml(strResult).SelectNodes("/grouplist/name").Count);
            Assert.True(GDPRFunctions.GetGDPRGroupsForMember("carl@gdpr-groups.example", TestDb.Open(), out strError, out strResult), strError);
            // The other member belongs only to the group with the ampersand.
            Assert.Equal("R&D", fnXml(strResult).SelectSingleNode("/grouplist/name").InnerText);
        }

        [Fact]
        public void SubjectFileRecordsAreSavedUpdatedAndDeleted()
        {
            string strFolder = fnGdprFolder("files");
            string strEmail = "subject@example.com";
            // The subject's folder is created before saving, so the data file can be written
            // inside it.
            Directory.CreateDirectory(Path.Combine(strFolder, strEmail));
            Assert.True(GDPRFunctions.SaveFileInfoToXml(strEmail, "passport", "/gxk/1.gxk", strFolder, ".pdf", "REF-1", "new", out string strError, 1200, false), strError);
            // This call also passes a request reference, which reads back later as request_ref.
            Assert.True(GDPRFunctions.SaveFileInfoToXml(strEmail, "payslip", "/gxk/2.gxk", strFolder, ".doc", "REF-2", "new", out strError, 300, true, "REQ-9"), strError);
            // File names are matched regardless of case, so this name clashes with the first file
            // and the save fails with this message.
            Assert.False(GDPRFunctions.SaveFileInfoToXml(strEmail, "Passport", "/gxk/3.gxk", strFolder, ".pdf", "REF-3", "new", out strError, 5, false));
            Assert.Equal("File already Exists", strError);
            fnAssertEncrypted(Path.Combine(strFolder, strEmail, "Data.xml"));

            // Updating by reference sets the new status and renames the entry, while its extension
            // and size are kept.
            Assert.True(GDPRFunctions.UpdateFileInfoFromXml(strEmail, strFolder, "REF-2", out strError, "reviewed", false, "payslip-2024"), strError);
            // Deleting by reference ignores case, so lower-case ref-1 removes REF-1.
            Assert.True(GDPRFunctions.DeleteFileInfoFromXml(strEmail, strFolder, "ref-1", out strError), strError);

            XmlDocument objFiles = fnXml(GDPRFunctions.GetAllGDPRFiles(strFolder, strEmail, out strError));
            Assert.Equal(1, objFiles.SelectNodes("/filelist/fileinfo").Count);
            XmlNode objFile = objFiles.SelectSingleNode("/filelist/fileinfo");
            Assert.Equal("payslip-2024", objFile["name"].InnerText);
            Assert.Equal("reviewed", objFile["status"].InnerText);
            Assert.Equal(".doc", objFile["extension"].InnerText);
            // The size comes back as the text of its element.
            Assert.Equal("300", objFile["filesize"].InnerText);
            Assert.Equal("REQ-9", objFile["request_ref"].InnerText);
        }

        [Fact]
        public void NotesAreSavedAndRead()
        {
            string strFolder = fnGdprFolder("notes");
            // Notes live in a Notes subfolder of the subject's folder, which must exist before
            // saving.
            Directory.CreateDirectory(Path.Combine(strFolder, "subject@example.com", "Notes"));
            Assert.True(GDPRFunctions.SaveGDPRNoteToFile(strFolder, "subject@example.com", "Called", "N-1", "admin", true, out string strError), strError);
            Assert.True(GDPRFunctions.SaveGDPRNoteToFile(strFolder, "subject@example.com", "Wrote", "N-2", "clerk", false, out strError), strError);
            fnAssertEncrypted(Path.Combine(strFolder, "subject@example.com", "Notes", "Notes.xml"));

            XmlDocument objNotes = fnXml(GDPRFunctions.GetAllGDPRNotes(strFolder, "subject@example.com", out strError));
            Assert.Equal(2, objNotes.SelectNodes("/notes/note").Count);
            // Each note keeps the writer it was saved with, found here by its reference.
            Assert.Equal("clerk", objNotes.SelectSingleNode("/notes/note[refno='N-2']/notewriter").InnerText);
        }

        [Fact]
        public void RequestsAreSavedReadAndUpdated()
        {
            string strFolder = fnGdprFolder("requests");
            string strRequests = Path.Combine(strFolder, "subject@example.com", "Requests");
            Directory.CreateDirectory(strRequests);
            Assert.True(GDPRFunctions.SaveGDPRRequestToFile(strFolder, "subject@example.com", "Erase me", "R-1", "subject@example.com", "erasure", out string strError), strError);
            Assert.True(GDPRFunctions.SaveGDPRRequestToFile(strFolder, "subject@example.com", "Copy", "R-2", "subject@example.com", "access", out strError), strError);
            fnAssertEncrypted(Path.Combine(strRequests, "Requests.xml"));

            // The update takes the requests file path directly, while the save and read calls take
            // the GDPR folder and the email.
            Assert.True(GDPRFunctions.UpdateGDPRRequestXMLFile(Path.Combine(strRequests, "Requests.xml"), "R-1", "Done", out strError), strError);
            // Request references are matched exactly, so lower-case r-2 is not found and R-2 keeps
            // its status.
            Assert.False(GDPRFunctions.UpdateGDPRRequestXMLFile(Path.Combine(strRequests, "Requests.xml"), "r-2", "Done", out strError));

            XmlDocument objRequests = fnXml(GDPRFunctions.GetAllGDPRRequests(strFolder, "subject@example.com", out strError));
            Assert.Equal("Done", objRequests.SelectSingleNode("/requests/request[refno='R-1']/status").InnerText);
            // Pending is the status a new request is saved with.
            Assert.Equal("Pending", objRequests.SelectSingleNode("/requests/request[refno='R-2']/status").InnerText);
        }
    }
}
