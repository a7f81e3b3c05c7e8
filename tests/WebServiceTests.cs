using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using KConfigManager;
using KHelperFunctions;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Calls to the web-service stand-in that .ci/run starts on 127.0.0.1:18081.</summary>
    public class WebServiceTests
    {
        private const string ServiceUrl = "http://127.0.0.1:18081/GWPService.asmx";
        private const string RecordFile = TestPaths.Root + "/gwp/requests.txt";

        [Fact]
        public void CallWSSendsTheDecryptedParametersAndReturnsTheEnvelope()
        {
            // The raw SOAP response is returned, so the inner result XML appears escaped inside
            // fnExecuteCommandResult.
            string strResponse = KHelper.fnCallWS("USER", "GET_PROFILE", "<parameters><lid>ws.ann@example.com</lid></parameters>");
            Assert.Contains("<fnExecuteCommandResult>&lt;gwp&gt;&lt;result&gt;false&lt;/result&gt;", strResponse);
            // The recorded line shows the parameters arrived as plain XML.
            Assert.Contains("USER/GET_PROFILE\t<parameters><lid>ws.ann@example.com</lid></parameters>", File.ReadAllLines(RecordFile));

            // Port 9 has no listener here; the call must return this fixed error XML rather than
            // throw, since CallWhileServiceDown catches nothing.
            Assert.Equal("<gwp><result>false</result><message>Error calling webservice.</message><data></data></gwp>", TestDomain.Run("gwp_url", "http://127.0.0.1:9/", CallWhileServiceDown));
            // validate_ssl false spares only the web service's host, with one check however often it is called.
            Assert.Equal("TrustFailure 1", TestDomain.Run("validate_ssl", "false", CallWithoutCertificateChecks));
        }

        /// <summary>
        /// Two calls must leave one validation callback registered, and another server's
        /// certificate must still fail with TrustFailure; both go back as one string.
        /// </summary>
        private static void CallWithoutCertificateChecks()
        {
            KHelper.fnCallWS("USER", "GET_PROFILE", "<parameters/>");
            KHelper.fnCallWS("USER", "GET_PROFILE", "<parameters/>");
            WebExceptionStatus objStatus = WebExceptionStatus.Success;
            try
            {
                // The chat-server stand-in's certificate does not name 127.0.0.1.
                new WebClient().DownloadString("https://127.0.0.1:19091/");
            }
            catch (WebException ex)
            {
                objStatus = ex.Status;
            }
            AppDomain.CurrentDomain.SetData("result", objStatus + " " + ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length);
        }

        private static void CallWhileServiceDown()
        {
            AppDomain.CurrentDomain.SetData("result", KHelper.fnCallWS("USER", "GET_PROFILE", "<parameters/>"));
        }

        [Fact]
        public void ApplianceVersionIsComparedWithTheServices()
        {
            KHelper objHelper = new KHelper();
            Assert.True(objHelper.fnVerifyHybridApplianceVersion("5.1.2.3", ServiceUrl));
            Assert.True(objHelper.fnVerifyHybridApplianceVersion("5.0.9.9", ServiceUrl));
            Assert.False(objHelper.fnVerifyHybridApplianceVersion("5.1.2.4", ServiceUrl));
            Assert.False(objHelper.fnVerifyHybridApplianceVersion("6.0.0.0", ServiceUrl));
            Assert.False(objHelper.fnVerifyHybridApplianceVersion("5.1.2.3", "http://127.0.0.1:9/"));
        }

        [Fact]
        public void ExceptionReportReachesTheService()
        {
            // The report is sent in the background, so the record file is polled for the unique
            // marker before its line is checked.
            KHelper.fnCaptureExceptionToLogs("BackendTests", "Application", "ExceptionReport", new InvalidOperationException("boom 7731"), "captured 7731");
            Assert.True(TestPaths.WaitForText(RecordFile, "boom 7731"));
            string strReport = File.ReadAllLines(RecordFile).Last(l => l.Contains("boom 7731"));
            Assert.StartsWith("CLIENT/REPORT_EXCEPTION\t<parameters>", strReport);
            Assert.Contains("<platform><![CDATA[BackendTests]]></platform>", strReport);
            Assert.Contains("captured 7731", strReport);
        }

        [Fact]
        public void UrlChecksAndDelayedDelete()
        {
            Assert.True(KHelper.fnCheckIfURLIsValid(ServiceUrl));
            Assert.False(KHelper.fnCheckIfURLIsValid("http://127.0.0.1:9/"));
            // localhost may resolve to either loopback address, so only loopback is asserted; a
            // literal IP comes back with port and path dropped.
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(KHelper.fnRecordIPForURL("http://localhost/"))));
            Assert.Equal("127.0.0.1", KHelper.fnRecordIPForURL("http://127.0.0.1:8080/x"));

            string strFile = Path.Combine(TestPaths.NewFolder("markdelete"), "old.tmp");
            File.WriteAllText(strFile, "x");
            // Deletion is not immediate, so the file is polled for up to about five seconds.
            KHelper.fnMarkForDelete(strFile);
            for (int i = 0; i < 100 && File.Exists(strFile); i++)
                System.Threading.Thread.Sleep(50);
            Assert.False(File.Exists(strFile));
        }

        [Fact]
        public void FilesAreEncryptedInPlace()
        {
            string strFolder = TestPaths.NewFolder("encryptfile");
            string strFirst = Path.Combine(strFolder, "a.xml"), strSecond = Path.Combine(strFolder, "b.xml");
            File.WriteAllText(strFirst, "<list><item>é1</item></list>");
            File.WriteAllText(strSecond, "<list><item>2</item></list>");
            KHelper.EncryptFileData(strFirst);
            // Both helpers overwrite the file with text that decrypts with the same IOSEXCHANGE
            // constant, whatever folder and address the second is given.
            KHelper.EncryptFileDataUsingMailBoxManager(strSecond, strFolder, "ann@example.com");

            Assert.True(KSecure.SymmIOS.Decrypt(File.ReadAllText(strFirst), KSecure.Constants.IOSEXCHANGE, out string strPlain));
            Assert.Equal("<list><item>é1</item></list>", strPlain);
            Assert.True(KSecure.SymmIOS.Decrypt(File.ReadAllText(strSecond), KSecure.Constants.IOSEXCHANGE, out strPlain));
            Assert.Equal("<list><item>2</item></list>", strPlain);
        }

        [Fact]
        public void SyslogMessagesGoToTheConfiguredServer()
        {
            // Binding to port 0 gets a free port, and the five-second timeout makes a missing
            // message fail the test instead of hanging it.
            using (UdpClient objListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                objListener.Client.ReceiveTimeout = 5000;
                int nPort = ((IPEndPoint)objListener.Client.LocalEndPoint).Port;
                Directory.CreateDirectory(TestPaths.ApplianceFolder);
                KConfigMgr objConfig = new KConfigMgr(TestPaths.ApplianceFolder + "\\GalaxkeyConfig.xml");
                // The syslog server and port are saved to the appliance configuration before
                // fnInitialize, which must read them.
                objConfig.fnSetValue("127.0.0.1", "syslog", "syslogserver");
                objConfig.fnSetValue(nPort.ToString(), "syslog", "syslogserverport");
                objConfig.fnUpdate();

                SysLogger.fnInitialize();
                SysLogger.fnLog("syslog info");
                SysLogger.fnLog("syslog warning", 2);
                SysLogger.fnLog("syslog error", 1);
                // Four calls produce five datagrams, since the audit call sends one message at the
                // normal facility and one at the audit facility.
                SysLogger.fnLog("syslog audit", 4, true);

                IPEndPoint objFrom = null;
                string[] arrReceived = Enumerable.Range(0, 5).Select(i => Encoding.UTF8.GetString(objListener.Receive(ref objFrom))).ToArray();
                // Local7 is facility 23, audit 13; the priority is facility * 8 + severity.
                Assert.StartsWith("<190>", arrReceived[0]);
                Assert.Contains("syslog info", arrReceived[0]);
                // Traced through the formula, 190 is 23*8+6, 188 severity 4 and 187 severity 3, so
                // levels 2, 1 and 4 give severities 4, 3 and 6; 110 is 13*8+6.
                Assert.StartsWith("<188>", arrReceived[1]);
                Assert.StartsWith("<187>", arrReceived[2]);
                Assert.StartsWith("<190>", arrReceived[3]);
                Assert.Contains("syslog audit", arrReceived[3]);
                Assert.StartsWith("<110>", arrReceived[4]);
                Assert.Contains("syslog audit", arrReceived[4]);
            }
        }
    }
}
