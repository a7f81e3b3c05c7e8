/*
 * Tests the static helpers one area at a time. The areas are Base64 conversion, the XML and JSON
 * reply builders, reading values from a parameters document, passphrase encryption, random
 * strings, logging to files, and the Attributes bit-flag holder. Bad or null input to the decoders
 * gives empty results rather than exceptions. Every test stands alone except the logging one,
 * which takes its file locations from TestPaths.
 */
using System.IO;
using System.Linq;
using System.Xml;
using KHelperFunctions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class KHelperTests
    {
        [Fact]
        public void Base64EncodingsRoundTrip()
        {
            Assert.Equal("aGVsbG8=", KHelper.fnConvertToBase64("hello"));
            Assert.Equal("hello", KHelper.fnConvertFromBase64("aGVsbG8="));
            Assert.Equal("grüße", KHelper.fnConvertFromBase64ForUTF8(KHelper.fnConvertToBase64ForUTF8("grüße")));
            Assert.Equal(new byte[] { 1, 2, 255 }, KHelper.fnConvertFromBase64ToByteArray(KHelper.fnConvertToBase64(new byte[] { 1, 2, 255 })));
            // Decoding failures are swallowed: invalid Base64 and null both give an empty string.
            Assert.Equal("", KHelper.fnConvertFromBase64("not base64!"));
            Assert.Equal("", KHelper.fnConvertFromBase64ForUTF8(null));
        }

        [Fact]
        public void ReturnBuildersGiveXmlAndJson()
        {
            // The result argument is trimmed and lower-cased before it goes into the result
            // element, so " TRUE " becomes true; the fields follow in result, message, data order.
            Assert.Equal("<gwp><result>true</result><message>done</message><data>x</data></gwp>", KHelper.fnGenerateReturnXML("gwp", " TRUE ", "done", "x"));

            JObject objWithData = JObject.Parse(KHelper.fnGenerateReturnJSON("true", "ok", new JObject { ["id"] = 7 }));
            Assert.Equal("ok", (string)objWithData["message"]);
            Assert.Equal(7, (int)objWithData["data"]["id"]);
            // A null data argument is written as an empty string, not a JSON null.
            Assert.Equal("", (string)JObject.Parse(KHelper.fnGenerateReturnJSON("false", "no", null))["data"]);

            // Each MultilingualMessage becomes one array entry with strMsg and bTranslate, and the
            // one-argument form leaves bTranslate false.
            JArray arrMessages = JArray.Parse(KHelper.fnGetMessageJson(new MultilingualMessage("Saved", true), new MultilingualMessage("id 4")));
            Assert.Equal("Saved", (string)arrMessages[0]["strMsg"]);
            Assert.False((bool)arrMessages[1]["bTranslate"]);
        }

        [Fact]
        public void ParametersGiveLanguageAndValues()
        {
            XmlDocument objDoc = new XmlDocument();
            objDoc.LoadXml("<parameters><language>de-DE</language><lid>a@b.com</lid></parameters>");
            // The language comes from the language element; the second document has none and falls
            // back to en-GB.
            Assert.Equal("de-DE", KHelper.fnGetLanguageFromParams(objDoc));
            Assert.Equal("a@b.com", KHelper.fnReadXMLDataFromParameters(objDoc, "//lid"));
            // A path that matches nothing gives an empty string.
            Assert.Equal("", KHelper.fnReadXMLDataFromParameters(objDoc, "//missing"));

            objDoc.LoadXml("<parameters><lid>a@b.com</lid></parameters>");
            Assert.Equal("en-GB", KHelper.fnGetLanguageFromParams(objDoc));
            // Entity-escaped markup is turned back into literal XML.
            Assert.Equal("<a>1</a>", KHelper.fnGetXMLForNormalisedXML("&lt;a&gt;1&lt;/a&gt;"));
        }

        [Fact]
        public void EncryptDecryptRoundTrip()
        {
            // The text includes a non-ASCII letter, so the round trip has to keep UTF-8 text
            // intact.
            string strCipher = KHelper.Encrypt("secret text é", "pass phrase");
            Assert.NotEqual("secret text é", strCipher);
            Assert.Equal("secret text é", KHelper.Decrypt(strCipher, "pass phrase"));
        }

        [Fact]
        public void RandomStringsHaveLengthAndAlphabet()
        {
            // The flag picks the case: true gives lower-case letters and false gives upper-case.
            string strLower = KHelper.fnRandomString(40, true);
            Assert.Equal(40, strLower.Length);
            Assert.True(strLower.All(c => c >= 'a' && c <= 'z'));
            Assert.True(KHelper.fnRandomString(40, false).All(c => c >= 'A' && c <= 'Z'));
            string strDigits = KHelper.fnRandomNumberAsString(12);
            Assert.Equal(12, strDigits.Length);
            Assert.True(strDigits.All(char.IsDigit));
            // Two 40-letter draws that differ are the only check on randomness here.
            Assert.NotEqual(strLower, KHelper.fnRandomString(40, true));
        }

        [Fact]
        public void LogsGoToTheConfiguredFiles()
        {
            TestPaths.NewFolder("logs");
            // The number in the text makes the line unique, so the wait finds this run's entry in
            // the shared log; the wait is needed because the write may not reach the file at once.
            KHelper.fnCaptureInfoToLogs("info line 81723");
            Assert.True(TestPaths.WaitForText(TestPaths.LogFile, "info line 81723"));

            string strModuleLog = Path.Combine(TestPaths.WorkFolder, "KHelperTestModule.log");
            // The module file is removed first so the check below cannot pass on text from an
            // earlier run; the module name becomes the file name with .log in the work folder.
            if (File.Exists(strModuleLog))
                File.Delete(strModuleLog);
            KHelper.fnCaptureLogsToModuleFile("module line 5521", "KHelperTestModule");
            Assert.Contains("module line 5521", File.ReadAllText(strModuleLog));
        }

        [Fact]
        public void AttributeFlagsSetResetAndTest()
        {
            Attributes objAttributes = new Attributes(Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS);
            objAttributes.fnSetAttribute(Attributes.ATTRIBUTES.IS_RETAIL_USER);
            Assert.True(objAttributes.fnGetAttribute(Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS));
            Assert.True(objAttributes.fnGetAttribute(Attributes.ATTRIBUTES.IS_RETAIL_USER));
            Assert.False(objAttributes.fnGetAttribute(Attributes.ATTRIBUTES.HIDE_ADD_ROLES_BUTTON));
            // The two flags that are set account for the bits 0x40000 and 0x4 of 0x40004.
            Assert.Equal(0x40004L, objAttributes.AttributeValue);

            objAttributes.fnResetAttribute(Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS);
            Assert.False(objAttributes.fnGetAttribute(Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS));
            Assert.True(objAttributes.fnGetAttribute(Attributes.ATTRIBUTES.IS_RETAIL_USER));

            // A combined mask is true only when every bit is set.
            Assert.False(new Attributes(0x3).fnGetAttribute(Attributes.ATTRIBUTES.PREVENT_PROFILE_CHANGE | Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS));
            // Because 0x7 passes, both flags of the mask lie within 0x7, and
            // RIGHTS_ALLOW_PORTAL_ACCESS must be 0x4; 0x3 lacks that bit, so it fails.
            Assert.True(new Attributes(0x7).fnGetAttribute(Attributes.ATTRIBUTES.PREVENT_PROFILE_CHANGE | Attributes.ATTRIBUTES.RIGHTS_ALLOW_PORTAL_ACCESS));
        }
    }
}
