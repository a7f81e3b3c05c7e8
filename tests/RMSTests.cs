/*
 * Tests the RMS request functions against two stores: .rms files kept one per gxkid in a folder,
 * and rows of the rms table, each reached through a new MySQL connection per call. Both stores go
 * through the same cycle. A request is added, then added again to get the same id back, looked up
 * by id or by requester, denied, and finally listed with all requests for a sender. Results come
 * back as XML text made of request elements, which fnRequests wraps under a single root so XPath
 * can query them.
 */
using System.IO;
using System.Xml;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace Backend.Tests
{
    public class RMSTests
    {
        private static XmlDocument fnRequests(string strRequestXml)
        {
            XmlDocument objDoc = new XmlDocument();
            // The returned text may hold several sibling request elements, and these only parse as
            // a document under one shared root.
            objDoc.LoadXml("<list>" + strRequestXml + "</list>");
            return objDoc;
        }

        [Fact]
        public void FileRequestsAreAddedReusedCheckedAndDenied()
        {
            string strFolder = TestPaths.NewFolder("rms");
            string strFile = Path.Combine(strFolder, "g1.rms");
            // "03/04/2021 10:00" is read month first, and is later reported as 2021/03/04
            // 10:00:00.
            Assert.True(RMSFunctions.fnAddRMSRequest("owner@example.com", strFile, "ann@example.com", "g1", "audit", "x@example.com;y@example.com", "Report", "03/04/2021 10:00", out string strFirstId, out string strError), strError);
            // The stored file is not expected to contain an "<rms>" tag.
            Assert.DoesNotContain("<rms>", File.ReadAllText(strFile));
            // Requester and gxkid differ only in case, and the recipients are reordered and
            // recased, yet the same request id comes back. The new reason "again" replaces
            // "audit", while the empty date leaves the first date in place.
            Assert.True(RMSFunctions.fnAddRMSRequest("owner@example.com", strFile, "ANN@example.com", "G1", "again", "Y@example.com;x@example.com", "Report", "", out string strSameId, out strError), strError);
            Assert.Equal(strFirstId, strSameId);
            Assert.True(RMSFunctions.fnAddRMSRequest("owner@example.com", strFile, "bob@example.com", "g1", "review", "x@example.com", "Report", "", out string strBobId, out strError), strError);
            Assert.NotEqual(strFirstId, strBobId);

            // A lookup passes either the request id with an empty requester or the requester with
            // an empty id.
            Assert.True(RMSFunctions.fnCheckRMSStatus(strFile, "g1", strFirstId, "", out strError, out string strRequest), strError);
            XmlDocument objRequest = fnRequests(strRequest);
            Assert.Equal("again", objRequest.SelectSingleNode("//reasonforrequest").InnerText);
            Assert.Equal("Requested", objRequest.SelectSingleNode("//status").InnerText);
            Assert.Equal("2021/03/04 10:00:00", objRequest.SelectSingleNode("//senton").InnerText);
            Assert.True(RMSFunctions.fnCheckRMSStatus(strFile, "g1", "", "bob@example.com", out strError, out strRequest), strError);
            Assert.Equal(strBobId, fnRequests(strRequest).SelectSingleNode("//requestid").InnerText);

            Assert.True(RMSFunctions.fnChangeRMSStatus(strFile, "g1", "Denied", strBobId, "not needed", out strError), strError);
            RMSFunctions.fnCheckRMSStatus(strFile, "g1", strBobId, "", out strError, out strRequest);
            Assert.Equal("Denied", fnRequests(strRequest).SelectSingleNode("//status").InnerText);
            Assert.Equal("not needed", fnRequests(strRequest).SelectSingleNode("//reasonfordeny").InnerText);

            // A denied request is not reused.
            RMSFunctions.fnAddRMSRequest("owner@example.com", strFile, "bob@example.com", "g1", "review", "x@example.com", "Report", "", out string strNewBobId, out strError);
            Assert.NotEqual(strBobId, strNewBobId);

            RMSFunctions.fnAddRMSRequest("owner@example.com", Path.Combine(strFolder, "g2.rms"), "carl@example.com", "g2", "r", "z@example.com", "Other", "", out string strCarlId, out strError);
            // A file without the .rms extension in the folder must not break the listing. The four
            // requests are ann's, bob's denied request and his new one, and carl's in g2.rms.
            File.WriteAllText(Path.Combine(strFolder, "notes.txt"), "not a request file");
            Assert.True(RMSFunctions.fnAllRequestforSender(strFolder, out strError, out string strAll), strError);
            Assert.Equal(4, fnRequests(strAll).SelectNodes("/list/request").Count);
            // A folder path relative to the working folder reads the same files.
            string strWorkingFolder = Directory.GetCurrentDirectory();
            // The current directory is shared by the whole process, so it is restored in finally
            // even if the call throws. "rms" under TestPaths.Root is expected to name the folder
            // created above.
            try
            {
                Directory.SetCurrentDirectory(TestPaths.Root);
                Assert.True(RMSFunctions.fnAllRequestforSender("rms", out strError, out strAll), strError);
            }
            finally
            {
                Directory.SetCurrentDirectory(strWorkingFolder);
            }
            Assert.Equal(4, fnRequests(strAll).SelectNodes("/list/request").Count);
            // A folder that does not exist gives false.
            Assert.False(RMSFunctions.fnAllRequestforSender(Path.Combine(strFolder, "none"), out strError, out strAll));
        }

        [Fact]
        public void DatabaseRequestsAreAddedReusedCheckedAndDenied()
        {
            // Rows left from earlier runs are deleted so that the final count of two holds.
            TestDb.Execute("DELETE FROM rms WHERE sender='cloud.owner@example.com'");
            string strError;
            string strFirstId, strSameId, strBobId;
            // The cloud variant takes the output id before the title and date arguments, unlike
            // the file variant.
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(TestDb.Open(), "cloud.owner@example.com", "ann@example.com", "cg1", "audit", "x@example.com", out strFirstId, "Report", "", out strError), strError);
            // Requester, gxkid and recipient differ only in case and the reason is empty, yet the
            // first id is still reused.
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(TestDb.Open(), "cloud.owner@example.com", "Ann@example.com", "CG1", "", "X@example.com", out strSameId, "Report", "", out strError), strError);
            Assert.Equal(strFirstId, strSameId);
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(TestDb.Open(), "cloud.owner@example.com", "bob@example.com", "cg1", "review", "x@example.com", out strBobId, "Report", "2024-05-06 07:08:09", out strError), strError);
            Assert.NotEqual(strFirstId, strBobId);

            Assert.True(RMSFunctions.fnCheckRMSStatus_Cloud(TestDb.Open(), "cg1", strBobId, "", out strError, out string strRequest), strError);
            Assert.Equal("review", fnRequests(strRequest).SelectSingleNode("//reasonforrequest").InnerText);
            Assert.True(RMSFunctions.fnCheckRMSStatus_Cloud(TestDb.Open(), "cg1", "", "ann@example.com", out strError, out strRequest), strError);
            Assert.Equal(strFirstId, fnRequests(strRequest).SelectSingleNode("//requestid").InnerText);
            using (MySqlConnection objConnection = TestDb.Open())
                Assert.DoesNotContain("<requester>", (string)new MySqlCommand("SELECT xmldata FROM rms WHERE requestid='" + strFirstId + "'", objConnection).ExecuteScalar());

            Assert.True(RMSFunctions.fnChangeRMSStatus_cloud(TestDb.Open(), "cg1", "Denied", strFirstId, "no", out strError), strError);
            RMSFunctions.fnCheckRMSStatus_Cloud(TestDb.Open(), "cg1", strFirstId, "", out strError, out strRequest);
            Assert.Equal("Denied", fnRequests(strRequest).SelectSingleNode("//status").InnerText);
            Assert.Equal("no", fnRequests(strRequest).SelectSingleNode("//reasonfordeny").InnerText);

            // An upper-cased sender still finds both of the owner's requests: ann's, now denied,
            // and bob's.
            Assert.True(RMSFunctions.fnAllRequestforSender_Cloud(TestDb.Open(), "CLOUD.owner@example.com", out strError, out string strAll), strError);
            Assert.Equal(2, fnRequests(strAll).SelectNodes("/list/request").Count);
        }
    }
}
