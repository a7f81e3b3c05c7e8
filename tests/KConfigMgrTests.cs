/*
 * Tests the settings manager through its file on disk. Values set on one instance and saved with
 * fnUpdate are read back by a fresh instance on the same path. The save also writes a logging
 * config beside the file, carrying the syslog host and port. Getters for absent keys return
 * defaults and add those keys to the file. A second constructor takes the settings as text with a
 * false flag; there a missing key leaves the loaded values alone, and text that is not XML gives
 * empty results.
 */
using System.IO;
using KConfigManager;
using Xunit;

namespace Backend.Tests
{
    public class KConfigMgrTests
    {
        [Fact]
        public void SetUpdateAndReadBackWritesConfigAndLog4NetFile()
        {
            string strFolder = TestPaths.NewFolder("kconfig");
            string strPath = strFolder + "\\GalaxkeyConfig.xml";
            KConfigMgr objConfig = new KConfigMgr(strPath);
            // Keys form a path below the root, so "limits", "mail", "maxsize" sits one level
            // deeper than the two-key settings.
            Assert.True(objConfig.fnSetValue("127.0.0.1", "syslog", "syslogserver"));
            objConfig.fnSetValue("514", "syslog", "syslogserverport");
            objConfig.fnSetValue("42", "limits", "mail", "maxsize");
            objConfig.fnSetValue("true", "ad", "adenabled");
            // Nothing is saved until fnUpdate, so the second instance below can read only what
            // this call wrote.
            objConfig.fnUpdate();

            KConfigMgr objReread = new KConfigMgr(strPath);
            Assert.Equal(42, objReread.fnGetIntValue("limits", "mail", "maxsize"));
            Assert.Equal("127.0.0.1", objReread.fnGetStringValue("syslog", "syslogserver"));
            Assert.True(objReread.fnGetBooleanValue("ad", "adenabled"));
            // The logging file sits in the same folder as the config file, and the syslog host and
            // port set above must appear in it as the remote address and port.
            string strLog4Net = File.ReadAllText(Path.Combine(strFolder, "Log4Net.config.xml"));
            Assert.Contains("<remoteAddress value=\"127.0.0.1\" />", strLog4Net);
            Assert.Contains("<remotePort value=\"514\" />", strLog4Net);

            // A save that cannot be written is reported, not passed over.
            Assert.ThrowsAny<IOException>(() => new KConfigMgr(strFolder + "\\missing\\GalaxkeyConfig.xml").fnUpdate());
        }

        [Fact]
        public void MissingKeysAreCreatedInTheFile()
        {
            string strFolder = TestPaths.NewFolder("kconfig-missing");
            string strPath = strFolder + "\\GalaxkeyConfig.xml";
            KConfigMgr objConfig = new KConfigMgr(strPath);

            // A missing key gives its type's default: an empty string, false, and -1 for integers.
            Assert.Equal("", objConfig.fnGetStringValue("gss", "gssfolderpath"));
            Assert.False(objConfig.fnGetBooleanValue("ad", "adenabled"));
            Assert.Equal(-1, objConfig.fnGetIntValue("limits", "count"));

            // No fnUpdate was called, so the keys found here were written by the getters
            // themselves, with the boolean default stored as the text false.
            string strSaved = File.ReadAllText(Path.Combine(strFolder, "GalaxkeyConfig.xml"));
            Assert.Contains("<gssfolderpath", strSaved);
            Assert.Contains("<adenabled>false</adenabled>", strSaved);
            Assert.Contains("<count", strSaved);
        }

        [Fact]
        public void ReadsSettingsGivenAsText()
        {
            // The false argument makes the first string the XML content rather than a file path.
            KConfigMgr objConfig = new KConfigMgr("<quatefen_config><ad><adurl>LDAP://127.0.0.1/dc=test</adurl><adenabled>yes</adenabled></ad></quatefen_config>", false);
            Assert.Equal("LDAP://127.0.0.1/dc=test", objConfig.fnGetStringValue("ad", "adurl"));
            // The value yes reads as false, so not every affirmative word counts as true.
            Assert.False(objConfig.fnGetBooleanValue("ad", "adenabled"));
            // A missing key leaves the settings given as text in place.
            Assert.Equal("", objConfig.fnGetStringValue("gss", "gssfolderpath"));
            Assert.Equal("LDAP://127.0.0.1/dc=test", objConfig.fnGetStringValue("ad", "adurl"));
            // Text that is not XML does not throw, and lookups on it return empty.
            Assert.Equal("", new KConfigMgr("not xml", false).fnGetStringValue("ad", "adurl"));
        }
    }
}
