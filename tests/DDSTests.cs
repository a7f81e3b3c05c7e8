/*
 * Exercises DDSHandler against a SQLite database kept under a new base folder for each test, plus
 * a shared MySQL table that holds to-be-signed rows. Most tests build a document with fnDocument,
 * save it with InsertIntoDDSMetadata, and read it back by reference, so the save path and the read
 * path are checked together. Signatories are added out of signing order to show that reads sort
 * them by their order number. Status changes, template storage, deletion, and migration from an
 * encrypted metadata file all follow the same write-then-read pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using KHelperFunctions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Backend.Tests
{
    public class DDSTests
    {
        /// <summary>
        /// Template metadata in the form stored once encrypted. The list test expects templatepath
        /// to be hidden when all templates are listed but returned when one template is asked for
        /// by name.
        /// </summary>
        private const string TemplateXml = "<templatename>NDA</templatename><customfield1>Employee ID</customfield1><customfield2>Department</customfield2><stampinfojsn>{}</stampinfojsn><modificationdate>2024</modificationdate><templatepath>/t/nda.pdf</templatepath><templatemessage>Sign</templatemessage>";

        /// <summary>A new, empty base folder: the first call creates the database.</summary>
        private static string fnBase(string strName)
        {
            // A separate folder per test keeps each test's database apart, so no test sees another
            // test's rows.
            return TestPaths.NewFolder("dds-" + strName);
        }

        /// <summary>
        /// The defaults give a sequential document that does not continue after a rejection. Custom
        /// field labels on the document and values on each signatory let reads check that both
        /// levels of fields survive the round trip.
        /// </summary>
        private static SecureSignDocument fnDocument(string strReference, string strOwner, string strSignMethod = "Sequential", bool bContinueOnReject = false)
        {
            SecureSignDocument objDocument = new SecureSignDocument
            {
                document_owner = strOwner,
                document_Reference = strReference,
                document_subject = "Contract " + strReference,
                document_status = "Created",
                sign_method = strSignMethod,
                document_file_name = strReference + ".pdf",
                document_file_extension = ".pdf",
                CreationDate = new DateTime(2024, 5, 6, 7, 8, 9),
                continueSequenceOnReject = bContinueOnReject,
                templateUsed = "nda-template"
            };
            objDocument.customfields["CustomField1"] = "Employee ID";
            objDocument.customfields["CustomField2"] = "Department";
            // The first signatory has already signed and has a sign time; the second has not. This
            // gives the read test a Yes/No pair to check in order.
            SignatoryInfo objFirst = new SignatoryInfo { SignatoryEmail = "first@example.com", SignatoryName = "First Person", SignatoryOrderforNotification = 1, SignStatus = "Yes", SignDateTime = "2024-05-07 08:00:00" };
            objFirst.customFields["CustomField1"] = "E-17";
            SignatoryInfo objSecond = new SignatoryInfo { SignatoryEmail = "second@example.com", SignatoryName = "Second Person", SignatoryOrderforNotification = 2, SignStatus = "No" };
            objSecond.customFields["CustomField2"] = "Legal";
            // Saved out of order; reads give them by signing order.
            objDocument.lstSignatoryInfo.Add(objSecond);
            // Added second even though its order number is 1, so the save and the read cannot rely
            // on list order.
            objDocument.lstSignatoryInfo.Add(objFirst);
            return objDocument;
        }

        private static void fnInsertTemplate(DDSHandler objHandler, string strBase)
        {
            // The encrypted metadata text is turned into UTF-8 bytes, which is the form the insert
            // takes.
            byte[] arrMetadata = Encoding.UTF8.GetBytes(KSecure.SymmIOS.Encrypt(TemplateXml, KSecure.Constants.IOSEXCHANGE));
            // The insert is expected to return 1. Template id 7 is reused by the lookup and list
            // calls in the template test.
            Assert.Equal(1, objHandler.InsertDDSTemplate(7, "/templates/nda.pdf", "nda-template", arrMetadata, "owner@example.com", strBase));
        }

        [Fact]
        public void DocumentIsSavedAndReadBackWithSignatoriesAndFields()
        {
            string strBase = fnBase("save");
            DDSHandler objHandler = new DDSHandler();
            fnInsertTemplate(objHandler, strBase);
            Assert.True(objHandler.InsertIntoDDSMetadata(fnDocument("REF-1", "owner@example.com"), strBase));

            // The error comes back through an out string, which is empty on success.
            SecureSignDocument objRead = objHandler.fnGetDocumentWithReferenceNo("REF-1", out string strError, strBase);
            Assert.Equal("", strError);
            Assert.Equal("Contract REF-1", objRead.document_subject);
            Assert.Equal("Created", objRead.document_status);
            // Signatories come back sorted by signing order, which is the reverse of the order in
            // which they were added.
            Assert.Equal(new[] { "first@example.com", "second@example.com" }, objRead.lstSignatoryInfo.Select(s => s.SignatoryEmail));
            Assert.Equal(new[] { "Yes", "No" }, objRead.lstSignatoryInfo.Select(s => s.SignStatus));
            Assert.Equal("Second Person", objRead.lstSignatoryInfo[1].SignatoryName);
            // Per-signatory custom fields are kept apart: each signatory reads back only the field
            // it was given.
            Assert.Equal("E-17", objRead.lstSignatoryInfo[0].customFields["CustomField1"]);
            Assert.Equal("Legal", objRead.lstSignatoryInfo[1].customFields["CustomField2"]);
            Assert.Equal("Department", objRead.customfields["CustomField2"]);

            // An unknown reference still yields an entry, with an empty reference. The result
            // therefore has one item per requested reference, in request order.
            List<SecureSignDocument> lstRead = objHandler.fnGetMultipleDocDetails(new List<string> { "REF-1", "NO-SUCH" }, out strError, strBase);
            Assert.Equal(2, lstRead.Count);
            Assert.Equal("REF-1", lstRead[0].document_Reference);
            Assert.Equal(new[] { "first@example.com", "second@example.com" }, lstRead[0].lstSignatoryInfo.Select(s => s.SignatoryEmail));
            Assert.Equal("", lstRead[1].document_Reference);
        }

        [Fact]
        public void DocumentsAreListedForTheOwnerOrAll()
        {
            string strBase = fnBase("list");
            DDSHandler objHandler = new DDSHandler();
            objHandler.InsertIntoDDSMetadata(fnDocument("L-1", "ann@example.com"), strBase);
            objHandler.InsertIntoDDSMetadata(fnDocument("L-2", "bob@example.com"), strBase);

            // The second argument is 0 in every call here. Without the trailing flag, only
            // documents whose owner matches are listed.
            List<DDSMetaListOnly> lstAnn = objHandler.fnListAllDocumentsCreated("ann@example.com", 0, out string strError, strBase);
            Assert.Equal("L-1", lstAnn.Single().docreference);
            // The creation date reads back with full seconds, so the time survives storage.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), lstAnn[0].creationdate);
            // With the trailing flag set, documents of every owner are listed, giving two here.
            Assert.Equal(2, objHandler.fnListAllDocumentsCreated("ann@example.com", 0, out strError, strBase, true).Count);
        }

        [Fact]
        public void SigningProgressSetsTheDocumentStatus()
        {
            string strBase = fnBase("status");
            DDSHandler objHandler = new DDSHandler();
            SecureSignDocument objDocument = fnDocument("S-1", "owner@example.com");
            // Both signatories are reset to unsigned, so the status can move from Created through
            // In Progress to Completed as each one signs.
            objDocument.lstSignatoryInfo.ForEach(s => { s.SignStatus = "No"; s.SignDateTime = ""; });
            objHandler.InsertIntoDDSMetadata(objDocument, strBase);

            // After the first signatory signs, one signatory is still unsigned, so the document is
            // In Progress. The error text is the assertion message.
            Assert.True(objHandler.UpdateDocStatus_for_CompleteSigning("first@example.com", "owner@example.com", "S-1", "False", "", "sign", "", "True", out string strError, strBase), strError);
            Assert.Equal("In Progress", objHandler.fnGetDocumentWithReferenceNo("S-1", out strError, strBase).document_status);
            Assert.True(objHandler.UpdateDocStatus_for_CompleteSigning("second@example.com", "owner@example.com", "S-1", "False", "", "sign", "", "True", out strError, strBase), strError);
            SecureSignDocument objRead = objHandler.fnGetDocumentWithReferenceNo("S-1", out strError, strBase);
            // After the second signature every signatory is Yes, and the document is Completed.
            Assert.Equal("Completed", objRead.document_status);
            Assert.Equal(new[] { "Yes", "Yes" }, objRead.lstSignatoryInfo.Select(s => s.SignStatus));

            SecureSignDocument objDeclined = fnDocument("S-2", "owner@example.com");
            objDeclined.lstSignatoryInfo.ForEach(s => { s.SignStatus = "No"; s.SignDateTime = ""; });
            objHandler.InsertIntoDDSMetadata(objDeclined, strBase);
            // Here the fourth argument is True and comes with a reason, so the first signatory
            // declines. The document, which does not continue after a rejection, becomes Process
            // Abandoned.
            Assert.True(objHandler.UpdateDocStatus_for_CompleteSigning("first@example.com", "owner@example.com", "S-2", "True", "wrong amount", "", "", "False", out strError, strBase), strError);
            objRead = objHandler.fnGetDocumentWithReferenceNo("S-2", out strError, strBase);
            Assert.Equal("Process Abandoned", objRead.document_status);
            Assert.True(objRead.lstSignatoryInfo[0].HasDeclined);
            Assert.Equal("wrong amount", objRead.lstSignatoryInfo[0].DeclineReason);
            // An empty signatory email makes the update return false.
            Assert.False(objHandler.UpdateDocStatus_for_CompleteSigning("", "owner@example.com", "S-2", "False", "", "", "", "", out strError, strBase));

            // UpdateDocStatus stores the given status directly. UpdateDocStatus_for_AddDocument
            // then puts the document back to Created.
            Assert.True(objHandler.UpdateDocStatus("S-2", "Expired", out strError, strBase), strError);
            Assert.Equal("Expired", objHandler.fnGetDocumentWithReferenceNo("S-2", out strError, strBase).document_status);
            Assert.True(objHandler.UpdateDocStatus_for_AddDocument("owner@example.com", "S-2", out strError, strBase), strError);
            Assert.Equal("Created", objHandler.fnGetDocumentWithReferenceNo("S-2", out strError, strBase).document_status);

            SecureSignDocument objNewUx = fnDocument("S-3", "owner@example.com");
            // Only documents flagged as created on the new UX report true, together with their
            // merged-file info and file name. S-2 has no flag and reports false.
            objNewUx.created_on_newux = true;
            objNewUx.strMergedFileInfo = "merged.json";
            objHandler.InsertIntoDDSMetadata(objNewUx, strBase);
            Assert.True(objHandler.fnIsDocumentCreatedFromNewUX("S-3", out string strMerged, out string strFileName, strBase));
            Assert.Equal("merged.json", strMerged);
            Assert.Equal("S-3.pdf", strFileName);
            Assert.False(objHandler.fnIsDocumentCreatedFromNewUX("S-2", out strMerged, out strFileName, strBase));
        }

        [Fact]
        public void DocumentsAreDeletedFromBothStores()
        {
            string strBase = fnBase("delete");
            DDSHandler objHandler = new DDSHandler();
            objHandler.InsertIntoDDSMetadata(fnDocument("D-1", "owner@example.com"), strBase);
            // Deleting the metadata returns 0 on success. It also removes the document's signatory
            // rows, which is checked straight through the SQLite connection.
            Assert.Equal(0, objHandler.DeleteDDSDocumentMetaData("D-1", strBase));
            Assert.Empty(objHandler.fnListAllDocumentsCreated("", 0, out string strError, strBase, true));
            using (SqliteConnection objConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strBase))
                Assert.Equal(0L, new SqliteCommand("SELECT count(*) FROM dds_signatories", objConnection).ExecuteScalar());

            // Rows from earlier runs are cleared from the shared MySQL table before two rows go
            // in, so only D-2 should remain after D-1 is deleted.
            TestDb.Execute("DELETE FROM dds_documents WHERE docrefid IN ('D-1', 'D-2')");
            TestDb.Execute("INSERT INTO dds_documents (docrefid) VALUES ('D-1'), ('D-2')");
            // This delete works on the MySQL table rather than the per-folder database, so it
            // takes no base folder.
            Assert.Equal(0, objHandler.DeleteDDSDocumentForToBeSignedData("D-1"));
            using (var objConnection = TestDb.Open())
                Assert.Equal("D-2", new MySql.Data.MySqlClient.MySqlCommand("SELECT docrefid FROM dds_documents WHERE docrefid LIKE 'D-%'", objConnection).ExecuteScalar());
        }

        [Fact]
        public void TemplatesAreStoredListedAndDeleted()
        {
            string strBase = fnBase("templates");
            DDSHandler objHandler = new DDSHandler();
            fnInsertTemplate(objHandler, strBase);
            // A lookup by template id and name returns the path given at insert.
            Assert.Equal("/templates/nda.pdf", objHandler.GetDDSTemplateData(7, "nda-template", out string strError, strBase));

            XmlDocument objAll = new XmlDocument();
            // An empty name lists every template for id 7 without their paths; naming one template
            // adds its path.
            objAll.LoadXml(objHandler.GetListOfddsdoctemplatesConfigured(7, "", out strError, strBase));
            Assert.Equal("NDA", objAll.SelectSingleNode("/ddsdoctemplates/metadata/templatename").InnerText);
            Assert.Null(objAll.SelectSingleNode("/ddsdoctemplates/metadata/templatepath"));
            XmlDocument objOne = new XmlDocument();
            objOne.LoadXml(objHandler.GetListOfddsdoctemplatesConfigured(7, "nda-template", out strError, strBase));
            Assert.Equal("/t/nda.pdf", objOne.SelectSingleNode("/ddsdoctemplates/metadata/templatepath").InnerText);

            // The delete returns 1 for the single template removed, after which the list is just
            // the bare root element.
            Assert.Equal(1, objHandler.DeleteDocumentTemplate("nda-template", strBase));
            Assert.Equal("<ddsdoctemplates></ddsdoctemplates>", objHandler.GetListOfddsdoctemplatesConfigured(7, "", out strError, strBase));
        }

        [Fact]
        public void OldMetadataFileIsMigratedIntoTheDatabase()
        {
            string strBase = fnBase("migrate");
            // Old-format metadata in which the signatories are listed with order 2 before order 1;
            // the first listed has signed and the second has not.
            string strXml = "<securedocument><metadata><lid>owner@example.com</lid><docname>Please sign</docname><docext>.pdf</docext><docreference>M-1</docreference>" +
                "<docsubject>Old contract</docsubject><docfilename>old.pdf</docfilename><docpath>owner/old.pdf</docpath><signtype>Parallel</signtype><docstatus>In Progress</docstatus>" +
                "<docowner>owner@example.com</docowner><docexpiry>2025-01-01 00:00:00</docexpiry><docexpiryfromdate>2024-01-01 00:00:00</docexpiryfromdate><allowexpiry>False</allowexpiry>" +
                "<creationdate>2024-01-02 03:04:05</creationdate><showconsentforeverydoc>False</showconsentforeverydoc><continuesequenceonreject>True</continuesequenceonreject>" +
                "<signatories><signatoryinfo><signatoryname>x@example.com</signatoryname><signatorydisplayname>X</signatorydisplayname><hassigned>Yes</hassigned><signdatetime>2024-01-03 10:00:00</signdatetime><signatoryorder>2</signatoryorder></signatoryinfo>" +
                "<signatoryinfo><signatoryname>y@example.com</signatoryname><signatorydisplayname>Y</signatorydisplayname><hassigned>No</hassigned><signatoryorder>1</signatoryorder></signatoryinfo></signatories>" +
                "</metadata></securedocument>";
            string strFile = Path.Combine(strBase, "metadata.xml");
            // The file is written encrypted, which is the form the migration reads from disk.
            File.WriteAllText(strFile, KSecure.SymmIOS.Encrypt(strXml, KSecure.Constants.IOSEXCHANGE));

            DDSHandler objHandler = new DDSHandler();
            Assert.True(objHandler.fnMigrateMetaDataToDb(strFile, strBase));
            SecureSignDocument objRead = objHandler.fnGetDocumentWithReferenceNo("M-1", out string strError, strBase);
            Assert.Equal("Old contract", objRead.document_subject);
            Assert.Equal("In Progress", objRead.document_status);
            Assert.True(objRead.continueSequenceOnReject);
            // After migration the signatories come back by signing order, with order 1 before
            // order 2. This reverses their order in the file and carries their sign states along.
            Assert.Equal(new[] { "y@example.com", "x@example.com" }, objRead.lstSignatoryInfo.Select(s => s.SignatoryEmail));
            Assert.Equal(new[] { "No", "Yes" }, objRead.lstSignatoryInfo.Select(s => s.SignStatus));
        }
    }
}
