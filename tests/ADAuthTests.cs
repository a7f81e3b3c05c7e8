/*
 * Writes a fresh appliance config file before each lookup, then checks how CodeBehind reads it
 * back. The directory settings decide which attribute supplies a user's email, and a false enabled
 * flag yields an empty result. The IP range list is split into from/to pairs. Every write replaces
 * the whole file, so settings from an earlier write never carry over into the next lookup. The
 * request-based lookup takes its login from the identity a LogonRequest carries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Web;
using ADAuth.Common;
using KConfigManager;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Lookups against the directory stand-in that .ci/run starts on 127.0.0.1:3389.</summary>
    public class ADAuthTests
    {
        private const string ConfigFile = TestPaths.ApplianceFolder + "/GalaxkeyConfig.xml";

        /// <summary>A request made under a logon identity, as the web host hands it in.</summary>
        private class LogonRequest : HttpRequestBase
        {
            private readonly WindowsIdentity m_objIdentity;

            public LogonRequest(WindowsIdentity objIdentity)
            {
                m_objIdentity = objIdentity;
            }

            /// <summary>
            /// Only this member is overridden, so the request carries nothing but the identity
            /// passed to the constructor.
            /// </summary>
            public override WindowsIdentity LogonUserIdentity => m_objIdentity;
        }

        private static void fnWriteConfig(string strXml)
        {
            Directory.CreateDirectory(TestPaths.ApplianceFolder);
            // Overwrites the whole file on each call, wrapping the fragment in the root element,
            // so no setting survives from an earlier write.
            File.WriteAllText(ConfigFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?><quatefen_config>" + strXml + "</quatefen_config>");
        }

        private static void fnConfigureDirectory(string strEmailAttribute)
        {
            // The attribute name goes straight into the email element, so switching it between
            // calls switches which directory attribute the lookup returns.
            fnWriteConfig("<ad><adenabled>true</adenabled><ademail>" + strEmailAttribute + "</ademail><adurl>LDAP://127.0.0.1:3389/dc=test,dc=local</adurl></ad>");
        }

        [Fact]
        public void EmailIsFoundByLogin()
        {
            fnConfigureDirectory("proxyAddresses");
            Assert.Equal("ann@example.com", CodeBehind.fnGetADUserEmailIfPresent(null, "ann"));
            // An unknown login gives an empty string, not null or an exception.
            Assert.Equal("", CodeBehind.fnGetADUserEmailIfPresent(null, "nosuchuser"));

            fnConfigureDirectory("mail");
            // An upper-case login still finds the same entry, so login matching ignores case.
            Assert.Equal("ann.mail@example.com", CodeBehind.fnGetADUserEmailIfPresent(null, "ANN"));
            Assert.Equal("bob@example.com", CodeBehind.fnGetADUserEmailIfPresent(null, "bob"));

            // Disabled: the directory settings are not even read.
            fnWriteConfig("<ad><adenabled>false</adenabled></ad>");
            Assert.Equal("", CodeBehind.fnGetADUserEmailIfPresent(null, "ann"));
            // With the flag off, the lookup neither reads nor writes back a directory URL, so the
            // file keeps only what was written.
            Assert.DoesNotContain("adurl", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void EmailIsFoundByTheRequestIdentity()
        {
            fnConfigureDirectory("proxyAddresses");
            Assert.Equal("nobody@example.com", CodeBehind.fnGetADUserEmailIfPresent(new LogonRequest(new WindowsIdentity("nobody"))));
        }

        [Fact]
        public void IpRangesAreReadFromTheApplianceConfig()
        {
            // Empty segments between the pipes are skipped: a double separator and a trailing one
            // still give exactly two ranges.
            fnWriteConfig("<ipranges><rangelist>10.0.0.10-10.0.0.20||192.168.1.0-192.168.1.255|</rangelist></ipranges>");
            List<IPSet> lstRanges = CodeBehind.fnReadIpRangeList();
            Assert.Equal(new[] { "10.0.0.10", "192.168.1.0" }, lstRanges.Select(r => r.ipFrom));
            Assert.Equal(new[] { "10.0.0.20", "192.168.1.255" }, lstRanges.Select(r => r.ipTo));
            // IPSet holds its bounds as strings, so each pair is parsed into an IPAddressRange
            // before membership can be tested.
            List<IPAddressRange> lstChecks = lstRanges.Select(r => new IPAddressRange(IPAddress.Parse(r.ipFrom), IPAddress.Parse(r.ipTo))).ToList();
            Assert.True(lstChecks.Any(r => r.IsInRange(IPAddress.Parse("192.168.1.77"))));
            // The last octet 21 is one past the first range's upper bound of 20, and the address
            // lies below the whole second range.
            Assert.False(lstChecks.Any(r => r.IsInRange(IPAddress.Parse("10.0.0.21"))));

            fnWriteConfig("<ipranges><rangelist></rangelist></ipranges>");
            Assert.Empty(CodeBehind.fnReadIpRangeList());
            fnWriteConfig("");
            // A config with no ranges section also yields an empty list rather than failing.
            Assert.Empty(CodeBehind.fnReadIpRangeList());
            // Reading the missing section writes an empty rangelist element back into the file.
            Assert.Contains("<rangelist", File.ReadAllText(ConfigFile));
        }
    }
}
