/*
 * Reads login-related settings: a web config value with a fallback, a user's email looked up in
 * Active Directory, and a list of IP ranges. The AD settings and the IP ranges come from an XML
 * config file inside the folder named by the "appliancefolder" web config setting. The email
 * lookup takes the account name from an explicit login id or, failing that, from the request's
 * Windows identity, escapes it, and searches by sAMAccountName or userPrincipalName for one
 * configured attribute. IPSet holds the raw from/to strings read from config, while IPAddressRange
 * tests parsed addresses byte by byte. The reading methods catch failures and hand back a default,
 * an empty string or a partial list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Web;
using System.Web.Http;
using System.DirectoryServices;
using ConfigReader;
using DaldeRen;
using System.Text;
using KHelperFunctions;
using KConfigManager;

namespace ADAuth.Common
{
    public class CodeBehind
    {
        //Returns the given default value if an exception occurs
        public static string fnGetConfigurationValueFor(string strConfValue, string strDefaultValue)
        {
            // The reader's result replaces the default whenever the call returns, so the default
            // applies only when the read throws.
            string strReturnValue = strDefaultValue;
            try
            {
                strReturnValue = ConfigReader.ConfigReader.fnReadWebConfigData(strConfValue, "");
            }
            catch (Exception ex)
            {

            }
            return strReturnValue;
        }

        /// <summary>
        /// Returns the email found in AD, or "" when AD is not enabled, a setting is missing, no
        /// entry matches or any step fails. When given, lid and pass serve both as the directory
        /// credentials and, for lid, as the account to search for.
        /// </summary>
        internal static string fnGetADUserEmailIfPresent(HttpRequestBase Request, string lid = null, string pass = null)
        {
            string strEmailId = "";

            KHelper.fnCaptureInfoToLogs("Getting AD User if present", false, "");
            //using identity
            string strADUser = "";
            try
            {
                strADUser = Request.LogonUserIdentity.Name;
                // Keeps only the part after the backslash, e.g. "CORP\jsmith" becomes "jsmith",
                // because sAMAccountName holds no domain prefix.
                if (strADUser.Contains("\\"))
                {
                    strADUser = strADUser.Split('\\')[1];
                }
                KHelper.fnCaptureInfoToLogs("Identity User: " + strADUser, false, "");
            }
            catch (Exception ex)
            {
                // On failure strADUser stays "", so a search without lid then looks for an empty
                // account name.
                KHelper.fnCaptureInfoToLogs("Could not get identity user", false, "");
            }

            try
            {
                bool boolConfigured = false;
                string strADEmail = "";
                string strADURL = "";

                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
                KHelper.fnCaptureInfoToLogs("Appliance folder: " + strApplianceFolder, false, "");
                // Without the appliance folder or its config file, boolConfigured stays false and
                // the method returns "".
                if (!string.IsNullOrEmpty(strApplianceFolder))
                {
                    string strKConfigName = Path.Combine(strApplianceFolder, "GalaxkeyConfig.xml");
                    if (File.Exists(strKConfigName))
                    {
                        KConfigMgr objConfigMgr = new KConfigMgr(strKConfigName, true);
                        /*
                            <ad>
                             <adenabled value=""/>
                             <ademail value=""/>
                             <adurl value=""/> 
                            </ad>
                         */
                        boolConfigured = objConfigMgr.fnGetBooleanValue("ad", "adenabled", "");
                        // URL and attribute are read only when AD is enabled; otherwise both stay
                        // "".
                        if (boolConfigured)
                        {
                            strADEmail = objConfigMgr.fnGetStringValue("ad", "ademail", "");
                            strADURL = objConfigMgr.fnGetStringValue("ad", "adurl", "");
                        }
                    }
                } //appliance folder only

                KHelper.fnCaptureInfoToLogs("AD Configured: " + boolConfigured.ToString(), false, "");
                KHelper.fnCaptureInfoToLogs("AD URL: " + strADURL, false, "");
                KHelper.fnCaptureInfoToLogs("AD Email Attribute: " + strADEmail, false, "");

                if (boolConfigured)
                {
                    //First try: AD
                    string strObtainedEmail = "";
                    // Both the LDAP URL and the attribute name are required; if either is empty no
                    // search runs and "" is returned.
                    if (!string.IsNullOrEmpty(strADURL) && !string.IsNullOrEmpty(strADEmail))
                    {
                        KHelper.fnCaptureInfoToLogs("Starting to get DirectoryEntry", false, "");
                        // The using block and the finally Close together make sure the directory
                        // connection is released even when the search throws.
                        using (DirectoryEntry myLdapConnection = new DirectoryEntry(strADURL, lid, pass, AuthenticationTypes.Secure))
                        {
                            KHelper.fnCaptureInfoToLogs("Completed to get DirectoryEntry", false, "");
                            try
                            {
                                DirectorySearcher search = new DirectorySearcher(myLdapConnection);
                                
                                // An explicit lid takes precedence over the request identity.
                                if (!string.IsNullOrEmpty(lid))
                                {
                                    KHelper.fnCaptureInfoToLogs("Preparing filter using lid=" + lid, false, "");
                                    // Escaping makes special characters match literally instead of
                                    // changing the filter, e.g. "a*b" becomes "a\2ab" rather than
                                    // a wildcard.
                                    string strSafeLid = fnEscapeLdapFilterValue(lid);
                                    search.Filter = "(|(sAMAccountName=" + strSafeLid + ")(userPrincipalName=" + strSafeLid + "))";
                                }
                                else
                                {
                                    KHelper.fnCaptureInfoToLogs("Preparing filter using identity=" + strADUser, false, "");
                                    string strSafeADUser = fnEscapeLdapFilterValue(strADUser);
                                    search.Filter = "(|(sAMAccountName=" + strSafeADUser + ")(userPrincipalName=" + strSafeADUser + "))";
                                }
                                KHelper.fnCaptureInfoToLogs("Adding attribute=" + strADEmail, false, "");
                                // Only the configured attribute is requested, so it is the only
                                // one read from the result.
                                search.PropertiesToLoad.Add(strADEmail);
                                KHelper.fnCaptureInfoToLogs("Staring FindOne", false, "");
                                SearchResult result = search.FindOne();
                                KHelper.fnCaptureInfoToLogs("Ended FindOne", false, "");
                                if (result != null)
                                {
                                    KHelper.fnCaptureInfoToLogs("Entry found", false, "");
                                    try
                                    {
                                        if (strADEmail.StartsWith("proxyAddresses", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (result.Properties[strADEmail].Count > 0)
                                            {
                                                for (int intPropCount = 0; intPropCount < result.Properties[strADEmail].Count; intPropCount++)
                                                {
                                                    strObtainedEmail = result.Properties[strADEmail][intPropCount].ToString();
                                                    if (strObtainedEmail.StartsWith("SMTP:"))
                                                    {
                                                        strObtainedEmail = strObtainedEmail.Substring(5);
                                                        KHelper.fnCaptureInfoToLogs("Email obtained: " + strObtainedEmail, false, "");
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Any other attribute is treated as single-valued and
                                            // its first value is used.
                                            if (result.Properties[strADEmail].Count > 0)
                                            {
                                                strObtainedEmail = result.Properties[strADEmail][0].ToString();
                                                KHelper.fnCaptureInfoToLogs("Email obtained: " + strObtainedEmail, false, "");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        KHelper.fnCaptureInfoToLogs("ERROR: " + ex.Message, false, "");
                                    }
                                }
                                else
                                {
                                    KHelper.fnCaptureInfoToLogs("ERROR: No entry found...", false, "");
                                }
                                // The filter is logged to show which account name produced no
                                // email.
                                if (string.IsNullOrEmpty(strObtainedEmail))
                                {
                                    KHelper.fnCaptureInfoToLogs("Email *not* obtained for search: " + search.Filter, false, "");
                                }
                            }
                            catch (Exception ex)
                            {
                                KHelper.fnCaptureInfoToLogs("ERROR 1: " + ex.Message, false, "");
                            }
                            finally
                            {
                                myLdapConnection.Close();
                            }
                        }
                    }
                    // Assigned even when empty, so callers must treat "" as not found.
                    strEmailId = strObtainedEmail;
                } //boolConfigured
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureInfoToLogs("ERROR 2: " + ex.Message, false, "");
                KHelper.fnCaptureExceptionToLogs("Codebehind", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return strEmailId;
        }

        /// <summary>
        /// Replaces the characters that carry meaning in an LDAP search filter with a backslash and
        /// their two-digit hex code; a null input becomes "".
        /// </summary>
        private static string fnEscapeLdapFilterValue(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                return strValue ?? "";
            }
            StringBuilder sbEscaped = new StringBuilder();
            foreach (char chValue in strValue)
            {
                switch (chValue)
                {
                    // Backslash is escaped too, so existing backslashes cannot be read as the
                    // start of an escape sequence.
                    case '\\':
                        sbEscaped.Append("\\5c");
                        break;
                    case '*':
                        sbEscaped.Append("\\2a");
                        break;
                    case '(':
                        sbEscaped.Append("\\28");
                        break;
                    case ')':
                        sbEscaped.Append("\\29");
                        break;
                    case '\0':
                        sbEscaped.Append("\\00");
                        break;
                    default:
                        sbEscaped.Append(chValue);
                        break;
                }
            }
            return sbEscaped.ToString();
        }

        internal static List<IPSet> fnReadIpRangeList()
        {
            List<IPSet> objList = new List<IPSet>();
            try
            {
                string strIPRanges = "";
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
                if (!string.IsNullOrEmpty(strApplianceFolder))
                {
                    string strKConfigName = Path.Combine(strApplianceFolder, "GalaxkeyConfig.xml");
                    if (File.Exists(strKConfigName))
                    {
                        KConfigMgr objConfigMgr = new KConfigMgr(strKConfigName, true);
                        strIPRanges = objConfigMgr.fnGetStringValue("ipranges", "rangelist", "");
                        if (string.IsNullOrEmpty(strIPRanges))
                        {
                            // When the setting is missing or empty, an empty entry is written and
                            // saved, so the key exists in the file for later editing; the list
                            // returned stays empty.
                            objConfigMgr.fnSetValue("", "ipranges", "rangelist", "");
                            objConfigMgr.fnUpdate();
                        }
                    }
                } //appliance folder only
                if (!string.IsNullOrEmpty(strIPRanges))
                {
                    string[] arrRanges = strIPRanges.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string ranges in arrRanges)
                    {
                        // Empty pieces are dropped, so a trailing '|' or a doubled separator adds
                        // no entry.
                        string[] arrIPs = ranges.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                        string strIPFrom = arrIPs[0];
                        // A piece with no '-' splits into one part, so this index throws; the
                        // catch then returns the entries parsed before it.
                        string strIPTo = arrIPs[1];

                        objList.Add(new IPSet(strIPFrom, strIPTo));
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Codebehind", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return objList;
        }
    }

    /// <summary>
    /// Holds the two range ends as plain strings, unparsed and unchecked.
    /// </summary>
    public class IPSet
    {
        public IPSet(string strIPFrom, string strIPTo)
        {
            ipFrom = strIPFrom;
            ipTo = strIPTo;
        }
        public string ipFrom { get; set; }
        public string ipTo { get; set; }
    }

    #region "Range handling classes"

    /// <summary>
    /// Inclusive IP address range kept as raw address bytes, so IPv4 and IPv6 are compared the same
    /// way.
    /// </summary>
    public class IPAddressRange
    {
        private readonly AddressFamily addressFamily;
        private readonly byte[] lowerBytes;
        private readonly byte[] upperBytes;

        public IPAddressRange(IPAddress lower, IPAddress upper)
        {
            // The family is taken from the lower address only; addresses of another family are
            // never in range.
            this.addressFamily = lower.AddressFamily;
            this.lowerBytes = lower.GetAddressBytes();
            this.upperBytes = upper.GetAddressBytes();
        }

        public bool IsInRange(IPAddress address)
        {
            if (address.AddressFamily != addressFamily)
            {
                return false;
            }

            byte[] addressBytes = address.GetAddressBytes();

            bool lowerBoundary = true, upperBoundary = true;

            // Once both flags are false the address lies strictly between the bounds, so the loop
            // stops early.
            for (int i = 0; i < this.lowerBytes.Length &&
                (lowerBoundary || upperBoundary); i++)
            {
                if ((lowerBoundary && addressBytes[i] < lowerBytes[i]) ||
                    (upperBoundary && addressBytes[i] > upperBytes[i]))
                {
                    return false;
                }

                // After this byte, the flag stays true only if this byte equals the bound's byte
                // as well.
                lowerBoundary &= (addressBytes[i] == lowerBytes[i]);
                upperBoundary &= (addressBytes[i] == upperBytes[i]);
            }

            // Reached when no byte crossed a bound, so both bounds are themselves counted as in
            // range.
            return true;
        }
    }

    #endregion
}
