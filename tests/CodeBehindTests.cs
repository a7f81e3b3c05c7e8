/*
 * Checks two CodeBehind helpers on their own: a host configuration lookup and the inclusive bounds
 * of an IPv4 range.
 */
using System.Net;
using ADAuth.Common;
using Xunit;

namespace Backend.Tests
{
    public class CodeBehindTests
    {
        [Fact]
        public void ConfigurationValueComesFromTheHostConfig()
        {
            Assert.Equal("http://127.0.0.1:18081/", CodeBehind.fnGetConfigurationValueFor("gwp_url", "fallback"));
            // An absent key returns an empty string; the fallback argument is not what comes back.
            Assert.Equal("", CodeBehind.fnGetConfigurationValueFor("no_such_key", "fallback"));
        }

        [Fact]
        public void IPv4RangeIncludesBoundsAndRejectsOtherFamily()
        {
            IPAddressRange objRange = new IPAddressRange(IPAddress.Parse("10.0.1.10"), IPAddress.Parse("10.0.2.20"));
            Assert.True(objRange.IsInRange(IPAddress.Parse("10.0.1.10")));
            Assert.True(objRange.IsInRange(IPAddress.Parse("10.0.2.20")));
            // The address crosses a third-octet boundary: .1.255 lies between .1.10 and .2.20, so
            // the whole address is compared, not each octet separately.
            Assert.True(objRange.IsInRange(IPAddress.Parse("10.0.1.255")));
            Assert.False(objRange.IsInRange(IPAddress.Parse("10.0.1.9")));
            Assert.False(objRange.IsInRange(IPAddress.Parse("10.0.2.21")));
            // The address has the same low octets but its first octet is 11, so it lies above the
            // upper bound.
            Assert.False(objRange.IsInRange(IPAddress.Parse("11.0.1.15")));
            // The IPv6-mapped form of an in-range address is rejected, because its family differs
            // from that of the bounds.
            Assert.False(objRange.IsInRange(IPAddress.Parse("::ffff:10.0.1.15")));
        }
    }
}
