/*
 * Holds licensing settings: password policy fields, a Base64-encoded JSON block of extended
 * feature settings, and the product list. fnGetJSON writes these out as JSON text built by hand.
 * fnMerge folds another configuration's extended block into this one, and
 * fnMergeAdditionalConfiguration folds in a raw Base64 block. Both decode, merge with Json.NET's
 * JObject.Merge and store the result Base64-encoded again, and both leave the field unchanged when
 * decoding or parsing throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using KHelperFunctions;
using Newtonsoft.Json.Linq;

namespace LordaVel
{
	public class ProductLicensingConfiguration
	{
		/// <summary>
		/// Base64 of a JSON object. Both merge methods read it and rewrite it as indented JSON.
		/// </summary>
		public string feature_extended_conf_data { get; set; }
		public string Pwd_Complexity { get; set; }
		public string Pwd_Expiry_Days { get; set; }
		public List<ProductAndFeatureDetails> lstProductDetails { get; set; }
		public ProductLicensingConfiguration()
		{
			this.feature_extended_conf_data = "";
			this.lstProductDetails = new List<ProductAndFeatureDetails>();
			this.Pwd_Complexity = "";
			this.Pwd_Expiry_Days = "";
		}

		/// <summary>
		/// Every value, booleans included, is written as a quoted string, so active becomes "True"
		/// or "False"; the ids are left out. Each item is followed by a comma, and TrimEnd(',')
		/// strips the last one before the bracket closes, which leaves an empty list as [].
		/// </summary>
		public string fnGetJSON()
		{
			string strJson = "{";

			strJson += "\"password_policy\":\"" + this.Pwd_Complexity + "\",";
			strJson += "\"password_expiry_days\":\"" + this.Pwd_Expiry_Days + "\",";

			strJson += "\"feature_extended_conf_data\":\"" + this.feature_extended_conf_data + "\",";
			
			strJson += "\"products\":[";
			foreach (var json1 in this.lstProductDetails)
			{
				strJson += "{";
				strJson += "\"description\":\"" + json1.description + "\",";
				strJson += "\"active\":\"" + json1.active.ToString() + "\",";
				strJson += "\"features\":[";
				foreach (var json2 in json1.lstFeatures)
				{
					strJson += "{";
					strJson += "\"name\":\"" + json2.name + "\",";
					strJson += "\"code\":\"" + json2.code + "\",";
					strJson += "\"category\":\"" + json2.category + "\",";
					strJson += "\"default_enabled_value\":\"" + json2.default_enabled_value.ToString() + "\",";
					strJson += "\"bEnabledForTheGroup\":\"" + json2.bEnabledForTheGroup.ToString() + "\",";
					strJson += "\"bEnabledForCorporate\":\"" + json2.bEnabledForCorporate.ToString() + "\"";
					strJson += "},";
				}
				strJson = strJson.TrimEnd(',');
				strJson += "]";
				strJson += "},";

			}
			strJson = strJson.TrimEnd(',');
			strJson += "]}";
			return strJson;

		}

        internal void fnMerge(ProductLicensingConfiguration groupConfiguration)
        {
            try
            {
                // Empty or invalid Base64 decodes to an empty string, and the matching JObject
                // then stays empty, so a missing block merges as {}.
                string strCorporateConfig = KHelper.fnConvertFromBase64(this.feature_extended_conf_data);
                string strGroupConfig = KHelper.fnConvertFromBase64(groupConfiguration.feature_extended_conf_data);

                JObject objGroupConfig = new JObject();
                JObject objCorporateConfig = new JObject();

                if (!string.IsNullOrEmpty(strGroupConfig))
                {                    
                    objGroupConfig = JObject.Parse(strGroupConfig);
                }

                if (!string.IsNullOrEmpty(strCorporateConfig))
                {
                    objCorporateConfig = JObject.Parse(strCorporateConfig);
                }

                if (objGroupConfig != null)
                {
                    try
                    {
                        // L34.L34F3 is handled specially when both sides have it: the group is
                        // merged only if either side holds "0", and the result is then forced to
                        // "0". Corporate "1" with group "0" gives a full merge and "0", while
                        // corporate "1" with group "2" takes nothing from the group. An "L34" that
                        // is not an object throws into the inner catch. Without the key on both
                        // sides, the group is merged normally.
                        if (objCorporateConfig.ContainsKey("L34") && objCorporateConfig["L34"]["L34F3"] != null && objGroupConfig.ContainsKey("L34") && objGroupConfig["L34"]["L34F3"] != null)
                        {
                            string strCorporateL34F3 = objCorporateConfig["L34"]["L34F3"].ToString();
                            string strGroupL34F3 = objGroupConfig["L34"]["L34F3"].ToString();
                            if (strCorporateL34F3 == "0" || strGroupL34F3 == "0")
                            {
                                // Merge overwrites matching properties with the group's values and
                                // merges nested objects; the next line restores "0" when the group
                                // held another value.
                                objCorporateConfig.Merge(objGroupConfig);
                                objCorporateConfig["L34"]["L34F3"] = "0";
                            }
                        }
                        else
                        {
                            objCorporateConfig.Merge(objGroupConfig);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // This also runs after the inner merge threw, so the block is re-serialised either
                // way.
                this.feature_extended_conf_data = objCorporateConfig.ToString();
                this.feature_extended_conf_data = KHelper.fnConvertToBase64(this.feature_extended_conf_data);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Merges a Base64 JSON block into feature_extended_conf_data, with the argument's values
        /// winning at matching paths. objOriginalConfig is parsed from the argument and
        /// objCorporateConfig from this object's own field, and objCorporateConfig receives the
        /// merge. An empty argument changes nothing. A parse failure is logged through
        /// fnCaptureExceptionToLogs and leaves the field as it was.
        /// </summary>
        internal void fnMergeAdditionalConfiguration(string strAdditionalConfiguration)
        {
            try
            {
                if (!string.IsNullOrEmpty(strAdditionalConfiguration))
                {
                    string strCorporateConfig = KHelper.fnConvertFromBase64(strAdditionalConfiguration);
                    string strOriginalConfig = KHelper.fnConvertFromBase64(this.feature_extended_conf_data);
                    JObject objOriginalConfig = new JObject();
                    JObject objCorporateConfig = new JObject();
                    if (!string.IsNullOrEmpty(strCorporateConfig))
                    {
                        objOriginalConfig = JObject.Parse(strCorporateConfig);
                    }

                    if (!string.IsNullOrEmpty(strOriginalConfig))
                    {
                        objCorporateConfig = JObject.Parse(strOriginalConfig);
                    }

                    if (objOriginalConfig != null)
                    {
                        objCorporateConfig.Merge(objOriginalConfig);
                    }

                    this.feature_extended_conf_data = objCorporateConfig.ToString();
                    this.feature_extended_conf_data = KHelper.fnConvertToBase64(this.feature_extended_conf_data);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("LicensingFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                
            }
        }
    }
}
