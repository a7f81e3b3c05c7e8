/*
 * Exercises the file-based two-factor store on fresh folders under the test root. It covers
 * pairing app and SMS devices, listing, checking and removing them, and the codes sent by text
 * message for pairing and for login. Sent messages are read back from the recorded SMS file, whose
 * last line holds number, platform and text, and the six-digit code is taken from that text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KHelperFunctions;
using Xunit;

namespace Backend.Tests
{
    public class TwoFactorTests
    {
        [Fact]
        public void DevicesArePairedListedCheckedAndRemoved()
        {
            string strFolder = Path.Combine(TestPaths.NewFolder("twofa"), "ann");
            // The given text is written to a temporary file whose path comes back through
            // strTempFile.
            Assert.True(TwoFactorFunctions.fnGenerate2FAKey(strFolder, "ann", "encrypted-key", out string strTempFile, out string strError), strError);
            Assert.Equal("encrypted-key", File.ReadAllText(strTempFile));
            // GenerateKey returns twenty lowercase letters.
            string strKey = TwoFactorFunctions.GenerateKey();
            Assert.Equal(20, strKey.Length);
            Assert.True(strKey.All(c => c >= 'a' && c <= 'z'));

            Assert.True(TwoFactorFunctions.fnPairDevice(strFolder, "ann", "phone-app-1", "Ann's phone", strKey, "Manager", out strError), strError);
            // The SMS pairing uses the phone number as both id and name; the first pairing, with
            // no type argument, is listed as APP.
            Assert.True(TwoFactorFunctions.fnPairDevice(strFolder, "ann", "+441234567890", "+441234567890", "smssecret", "Manager", out strError, "SMS"), strError);
            // A device id already paired for the user is refused.
            Assert.False(TwoFactorFunctions.fnPairDevice(strFolder, "ann", "phone-app-1", "Again", strKey, "Manager", out strError));
            // The stored file must not contain the type name deviceinfo.
            Assert.DoesNotContain("deviceinfo", File.ReadAllText(Path.Combine(strFolder, "ann_2fa.txt")));

            List<deviceinfo> lstDevices = TwoFactorFunctions.fnGetDevicesRegisteredForTwoFA(strFolder, "ann", out strError);
            Assert.Equal(new[] { "APP", "SMS" }, lstDevices.Select(d => d.twofatype));
            Assert.Equal("Ann's phone", lstDevices[0].deviceName);
            Assert.True(TwoFactorFunctions.fnCheckIfTheDeviceIsPaired(strFolder, "ann", "phone-app-1", out strError));
            Assert.False(TwoFactorFunctions.fnCheckIfTheDeviceIsPaired(strFolder, "ann", "other", out strError));
            Assert.True(TwoFactorFunctions.fnCheckIfTheMobileIsAlreadyPaired(strFolder, "ann", "+441234567890"));
            Assert.False(TwoFactorFunctions.fnCheckIfTheMobileIsAlreadyPaired(strFolder, "ann", "+449999"));
            // The three strings are: any device paired, an SMS device paired, and that device's
            // number, empty when there is none.
            Assert.Equal(new List<string> { "True", "True", "+441234567890" }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(strFolder, "ann"));

            Assert.True(TwoFactorFunctions.fnRemoveDevicefor2FA(strFolder, "ann", "+441234567890", out strError), strError);
            // Removing the SMS device leaves the app, so only the first flag stays True; an
            // unknown user gets False, False and empty.
            Assert.Equal(new List<string> { "True", "False", "" }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(strFolder, "ann"));
            Assert.Equal(new List<string> { "False", "False", "" }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(strFolder, "bob"));
        }

        [Fact]
        public void PhoneIsPairedWithTheCodeSentBySms()
        {
            string strFolder = TestPaths.NewFolder("twofa-pair");
            TestSms.Clear();
            Assert.True(TwoFactorFunctions.fnSendOTPfor2FAPairing(strFolder, "ann", "+441111", out string strError));
            Assert.Equal("+441111", TestSms.Last()[0]);
            string strCode = TestSms.LastCode();

            // The wrong code is chosen so it can never equal the one sent.
            Assert.False(TwoFactorFunctions.fnValidateOTPfor2FAPairing(strFolder, "ann", strCode == "000000" ? "000001" : "000000", out strError, out string strSecret));
            Assert.Equal("Invalid verification code", strError);
            Assert.True(TwoFactorFunctions.fnValidateOTPfor2FAPairing(strFolder, "ann", strCode, out strError, out strSecret), strError);
            Assert.Equal(20, strSecret.Length);

            // An empty mobile number is refused.
            Assert.False(TwoFactorFunctions.fnSendOTPfor2FAPairing(strFolder, "ann", "", out strError));
        }

        [Fact]
        public void LoginIsVerifiedWithTheCodeSentToThePairedPhone()
        {
            string strFolder = TestPaths.NewFolder("twofa-login");
            // With nothing paired for ann, any code is accepted.
            Assert.True(TwoFactorFunctions.fnValidDateOTP(strFolder, "123456", "ann", out string strError));

            TwoFactorFunctions.fnPairDevice(strFolder, "ann", "+442222", "+442222", TwoFactorFunctions.GenerateKey(), "Manager", out strError, "SMS");
            TestSms.Clear();
            Assert.True(TwoFactorFunctions.fnSendOTPforAuthenticationWhileLogin(strFolder, "ann", out strError));
            Assert.Equal("+442222", TestSms.Last()[0]);
            string strCode = TestSms.LastCode();
            Assert.True(TwoFactorFunctions.fnValidDateOTP(strFolder, strCode, "ann", out strError), strError);
            // After the right code passes, a different code is rejected.
            Assert.False(TwoFactorFunctions.fnValidDateOTP(strFolder, strCode == "000000" ? "000001" : "000000", "ann", out strError));

            // This variant also takes a platform, recorded as the second field, and reports
            // through strMessage.
            Assert.True(TwoFactorFunctions.fnSendOTPforAuthenticationWhileLogin_2(strFolder, "ann", "ios", out string strMessage), strMessage);
            Assert.Equal("ios", TestSms.Last()[1]);
            // The newest code, sent by the second variant, must also validate.
            Assert.True(TwoFactorFunctions.fnValidDateOTP(strFolder, TestSms.LastCode(), "ann", out strError), strError);
        }
    }
}
