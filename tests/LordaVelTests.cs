/*
 * Checks how ProductLicensingConfiguration writes itself out as JSON, and how it combines its
 * base64-encoded extended feature data with another configuration or with an extra base64 JSON
 * blob. The two helpers handle the encoding. fnConfig builds a configuration from plain JSON, and
 * fnExtended decodes the stored data and parses it. Each test therefore writes its input and
 * checks its result as readable JSON, while the class itself holds only the encoded form.
 */
using System.Collections.Generic;
using KHelperFunctions;
using LordaVel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class LordaVelTests
    {
        /// <summary>
        /// A null argument gives an empty feature_extended_conf_data instead of encoded text; this
        /// is how the tests model a configuration that has no extended data.
        /// </summary>
        private static ProductLicensingConfiguration fnConfig(string strJson)
        {
            return new ProductLicensingConfiguration { feature_extended_conf_data = strJson == null ? "" : KHelper.fnConvertToBase64(strJson) };
        }

        private static JObject fnExtended(ProductLicensingConfiguration objConfig)
        {
            return JObject.Parse(KHelper.fnConvertFromBase64(objConfig.feature_extended_conf_data));
        }

        [Fact]
        public void GetJsonListsProductsAndFeatures()
        {
            ProductLicensingConfiguration objConfig = new ProductLicensingConfiguration { Pwd_Complexity = "strong", Pwd_Expiry_Days = "90" };
            ProductAndFeatureDetails objProduct = new ProductAndFeatureDetails { description = "Mail", active = false };
            objProduct.lstFeatures.Add(new Features { name = "Sign", code = "L1F1", category = "mail", bEnabledForTheGroup = false });
            objProduct.lstFeatures.Add(new Features { name = "Revoke", code = "L1F2" });
            objConfig.lstProductDetails.Add(objProduct);
            objConfig.lstProductDetails.Add(new ProductAndFeatureDetails { description = "Chat" });

            // Reading values through (string) casts turns booleans into "False"/"True". A product
            // added with no features still gets an empty features array, and a configuration with
            // no products gets an empty products array.
            JObject objJson = JObject.Parse(objConfig.fnGetJSON());
            Assert.Equal("strong", (string)objJson["password_policy"]);
            Assert.Equal("90", (string)objJson["password_expiry_days"]);
            Assert.Equal("False", (string)objJson["products"][0]["active"]);
            Assert.Equal("L1F2", (string)objJson["products"][0]["features"][1]["code"]);
            Assert.Equal("False", (string)objJson["products"][0]["features"][0]["bEnabledForTheGroup"]);
            Assert.Empty((JArray)objJson["products"][1]["features"]);
            Assert.Empty((JArray)JObject.Parse(new ProductLicensingConfiguration().fnGetJSON())["products"]);
        }

        [Fact]
        public void MergeLetsADisabledL34F3WinAndGroupValuesOverwrite()
        {
            // Corporate L34F3 is "0" and the group's is "1". The merge keeps "0", but still takes
            // the group's L34F1 of "5" and its new key L9. L2 is absent from the group, so it
            // stays "a".
            ProductLicensingConfiguration objCorporate = fnConfig("{\"L34\":{\"L34F3\":\"0\",\"L34F1\":\"1\"},\"L2\":\"a\"}");
            objCorporate.fnMerge(fnConfig("{\"L34\":{\"L34F3\":\"1\",\"L34F1\":\"5\"},\"L9\":\"b\"}"));
            JObject objMerged = fnExtended(objCorporate);
            Assert.Equal("0", (string)objMerged["L34"]["L34F3"]);
            Assert.Equal("5", (string)objMerged["L34"]["L34F1"]);
            Assert.Equal("b", (string)objMerged["L9"]);
            Assert.Equal("a", (string)objMerged["L2"]);

            // Both sides enabled: nothing is merged.
            ProductLicensingConfiguration objBothOn = fnConfig("{\"L34\":{\"L34F3\":\"1\"},\"L2\":\"a\"}");
            objBothOn.fnMerge(fnConfig("{\"L34\":{\"L34F3\":\"2\"},\"L2\":\"z\"}"));
            Assert.Equal("a", (string)fnExtended(objBothOn)["L2"]);

            // Without L34 on one side the group overwrites matching keys; an empty corporate side gives the group's.
            ProductLicensingConfiguration objNoL34 = fnConfig("{\"L2\":\"a\"}");
            objNoL34.fnMerge(fnConfig("{\"L2\":\"z\"}"));
            Assert.Equal("z", (string)fnExtended(objNoL34)["L2"]);
            // Merging two configurations that both lack extended data is expected to give an empty
            // JSON object, not a parse failure.
            ProductLicensingConfiguration objEmpty = fnConfig(null);
            objEmpty.fnMerge(fnConfig(null));
            Assert.Empty(fnExtended(objEmpty));
        }

        [Fact]
        public void MergeAdditionalConfigurationOverlaysValues()
        {
            ProductLicensingConfiguration objConfig = fnConfig("{\"L2\":\"a\",\"L3\":\"c\"}");
            // The overlay is base64 JSON, like the stored data. Its keys replace stored ones (L2
            // goes from a to x) or are added (L4), and keys found only in the stored data (L3)
            // survive.
            objConfig.fnMergeAdditionalConfiguration(KHelper.fnConvertToBase64("{\"L2\":\"x\",\"L4\":\"d\"}"));
            JObject objMerged = fnExtended(objConfig);
            Assert.Equal("x", (string)objMerged["L2"]);
            Assert.Equal("c", (string)objMerged["L3"]);
            Assert.Equal("d", (string)objMerged["L4"]);

            string strBefore = objConfig.feature_extended_conf_data;
            // An empty overlay must leave the encoded data exactly as it was, so the check
            // compares the raw stored string rather than the parsed JSON.
            objConfig.fnMergeAdditionalConfiguration("");
            Assert.Equal(strBefore, objConfig.feature_extended_conf_data);
        }
    }
}
