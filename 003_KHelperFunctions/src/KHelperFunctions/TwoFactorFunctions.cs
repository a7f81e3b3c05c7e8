/*
 * Stores and checks each login's two-factor authentication data, which is kept in an encrypted XML
 * file named after the login ID inside a keys folder. Every reader loads the file through
 * DBKeyManager and decrypts it with SymmIOS under Constants.IOSEXCHANGE. It then parses the XML
 * and walks the /twofactorauthentication/deviceinfo entries, matching the lid element against the
 * login while ignoring case. Pairing and removal rewrite the whole file: the decrypted document is
 * edited in memory, encrypted again and written back. SMS pairing uses a separate pending file
 * ending in _2faMob.txt, which fnSendOTPfor2FAPairing fills and fnValidateOTPfor2FAPairing reads
 * back afterwards. PINs are produced and checked with the Google.Authenticator
 * TwoFactorAuthenticator.
 */
using Google.Authenticator;
using KSecure;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;
using DaldeRen;
using Constants = KSecure.Constants;

namespace KHelperFunctions
{
    /// <summary>
    /// Holds only static helpers and no fields, so nothing is kept between calls and each method
    /// reads the login's file from disk again.
    /// </summary>
    [Serializable]
    public class TwoFactorFunctions
    {
        /// <summary>
        /// Decides whether a login passes its 2FA check. A login with no file passes. With a file,
        /// an empty OTP fails and a file that won't decrypt fails. A decrypted file with no entries
        /// passes, and so does a file with no entry for this login. Otherwise the login passes only
        /// if one of its entries validates the OTP. Exceptions are logged and rethrown rather than
        /// turned into false.
        /// </summary>
        public static bool fnValidDateOTP(string strKeysIndividualFolder,string strOTP,string strLoginID,out string strError)
        {
            // status stays false on every path that does not set it, including an empty OTP and a
            // failed decrypt.
            bool status = false;
            strError = "";
            try
            {
                TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                // The login ID goes into the file name unchanged, so every method here that is
                // given the same login reads or writes the same _2fa.txt file.
                string filepath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                bool otpDefined = false;
                bool filepathExist = false;
                bool lidPresentInfile = false;
                if (!string.IsNullOrEmpty(strOTP))
                {
                    otpDefined = true;
                }

                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    filepathExist = true;
                }
                // A login with no 2FA file is treated as not enrolled, and the else branch at the
                // bottom returns true without looking at the OTP.
                if(filepathExist)
                {
                // When a file exists, an empty or null OTP fails with 'OTP Not Valid' before any
                // decryption is tried.
                if (otpDefined)
                { 
                    string twoFAFile = keyManager.ReadAllText(filepath);
                    string dataQR = string.Empty;
                    // Decrypt reports success through its return value. On failure dataQR is not
                    // used, the user gets the support message and the file path is written to the
                    // log.
                    if (SymmIOS.Decrypt(twoFAFile,Constants.IOSEXCHANGE,out dataQR))
                    {
                        XmlDocument xmldocLoginids = new XmlDocument();
                        if (!string.IsNullOrEmpty(twoFAFile))
                        {
                            xmldocLoginids.LoadXml(dataQR);
                        }
                        // Each deviceinfo child of the root is one paired device, either an app or
                        // a phone, and entries can carry different lid values.
                        XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");
                        if (nodeList.Count > 0)
                        {
                            // Entries are tried in document order, and the first one whose lid
                            // matches and whose secret validates the OTP ends the loop. Example:
                            // an APP entry with secret A and an SMS entry with secret B belong to
                            // the same login, and the OTP came from B. A fails, B passes and
                            // status becomes true.
                            for (int i = 0; i < nodeList.Count; i++)
                            {
                                XmlNode node = nodeList.Item(i);
                                // Entries missing a secret or a lid are skipped and do not count
                                // as belonging to the login.
                                if (node.SelectSingleNode("secret") != null)
                                {
                                    if (node.SelectSingleNode("lid") != null)
                                    {
                                        string secretKey = node.SelectSingleNode("secret").InnerText;
                                        // The lid comparison is ordinal and ignores case, so a
                                        // stored lid of Admin matches the login admin.
                                        if (string.Compare(node.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            lidPresentInfile = true;
                                            // The false argument passes the secret as plain text
                                            // rather than Base32. The PINs generated elsewhere in
                                            // this class use the same flag, so both sides have to
                                            // keep it.
                                            if (tfa.ValidateTwoFactorPIN(secretKey, strOTP, false))
                                            {
                                                status = true;// match found
                                                break;
                                            }
                                        }
                                    }
                                }
                            }                           
                                // If no entry for this login was seen, the check passes, the same
                                // as the no-file and no-entries cases.
                                if (!lidPresentInfile)
                                {
                                    status = true;// no need to validate
                                }       
                                // Reached when at least one entry matched the login but none of
                                // their secrets accepted the OTP.
                                if (!status)
                                {// match not found
                                    strError = "Invalid verification code";
                                }                 
                        }
                        else
                        {
                            // A decrypted file with no deviceinfo entries is treated as no
                            // enrollment.
                            status = true;// no need to validate
                        }

                    }
                    else
                    {
                        strError = "Please contact support, Verification code checking failed";
                        KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "OTP file decryption failed for:" + filepath, "");
                    }

                }
                else
                    strError = "OTP Not Valid";
                }
                else
                    status = true;// no need to validate
            }
            catch(Exception ex)
            {
                // Logged and rethrown, so callers see failures such as malformed XML as exceptions
                // rather than as a false result.
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return status;
        }
        /// <summary>
        /// Reports whether the login has any entry in its 2FA file and whether one of them is an
        /// SMS entry. The result is a three-item list of strings: the two flags as formatted by
        /// bool.ToString ("True"/"False"), then the mobile number. Example: an APP entry plus an
        /// SMS entry whose devicename is 5550100 gives ["True","True","5550100"]. Exceptions are
        /// logged and swallowed, so a missing file, a failed decrypt or bad XML all give
        /// ["False","False",""].
        /// </summary>
        public static List<string> fnCheckIfTheLoginIDHas2FAEnabled(string strKeysIndividualFolder,string strLoginID)
        {
            List<string> list = new List<string>();
            bool is2FAEnabled = false;
            bool isSMSTypeEnabled = false;
            string mobileNumber = string.Empty;
            try
            {
                string filepath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    string twoFAFile = keyManager.ReadAllText(filepath);
                    string dataQR = string.Empty;
                    // A failed decrypt leaves both flags false and writes nothing to the log.
                    if (SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE, out dataQR)) {
                        XmlDocument xmldocLoginids = new XmlDocument();
                        xmldocLoginids.LoadXml(dataQR);
                        XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");

                        // Entries for other lid values are ignored; only entries matching the
                        // login set the flags.
                        if (nodeList.Count > 0)
                        {
                            for (int i = 0; i < nodeList.Count; i++)
                            {
                                XmlNode node = nodeList.Item(i);
                                if (node.SelectSingleNode("lid") != null)
                                {
                                    if (string.Compare(node.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // The type test is case-sensitive, so only the exact text
                                        // SMS counts, and for SMS entries the phone number is read
                                        // from devicename. If several SMS entries match, the last
                                        // one's number wins, and a later non-SMS entry never
                                        // resets the SMS flag.
                                        if (node.SelectSingleNode("twofatype") != null && node.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
                                        {
                                            isSMSTypeEnabled = true;
                                            mobileNumber = node.SelectSingleNode("devicename").InnerText;
                                        }
                                        is2FAEnabled = true;
                                    }
                                }
                            }
                        }
                    }
                }
                

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            // The list is built after the try block, so the three slots are always present in this
            // fixed order, even after an exception.
            list.Add(is2FAEnabled.ToString());
            list.Add(isSMSTypeEnabled.ToString());
            list.Add(mobileNumber);
            return list;
        }
        /// <summary>
        /// Checks whether a device ID is registered as an APP-type entry for the login. The lid
        /// match ignores case, but twofatype and deviceid must match exactly, so a stored deviceid
        /// ABC does not match abc. A missing file or a failed decrypt returns false. An exception
        /// is logged and its message is returned in strErrorMessage instead of being thrown.
        /// </summary>
        public static bool fnCheckIfTheDeviceIsPaired(string strKeysIndividualFolder, string strLoginID,string devidp,out string strErrorMessage)
        {
            strErrorMessage = string.Empty;
            bool isPaired = false;
            try
            {
                string filepath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    string twoFAFile = keyManager.ReadAllText(filepath);
                    string dataQR = string.Empty;
                    if (SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE, out dataQR))
                    {
                        XmlDocument xmldocLoginids = new XmlDocument();
                        xmldocLoginids.LoadXml(dataQR);
                        XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");


                        if (nodeList.Count > 0)
                        {
                            for (int i = 0; i < nodeList.Count; i++)
                            {
                                XmlNode node = nodeList.Item(i);
                                if (node.SelectSingleNode("lid") != null)
                                {
                                    if (string.Compare(node.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // SMS entries are excluded, so a phone number passed as
                                        // devidp never matches here.
                                        if (node.SelectSingleNode("twofatype") != null && node.SelectSingleNode("twofatype").InnerText.Equals("APP"))
                                        {
                                            if (node.SelectSingleNode("deviceid") != null && node.SelectSingleNode("deviceid").InnerText.Equals(devidp))
                                            {
                                                isPaired = true;
                                                break;
                                            }
                                            }
                                    }                                

                                    

                                }

                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                strErrorMessage = ex.Message;
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return isPaired;
        }
        
        /// <summary>
        /// Checks whether a phone number is already registered as an SMS entry for the login by
        /// comparing it exactly with devicename. Numbers written differently, for example with or
        /// without a leading +, do not match. A missing file, a failed decrypt and any exception
        /// all give false, and exceptions are only logged.
        /// </summary>
        public static bool fnCheckIfTheMobileIsAlreadyPaired(string strKeysIndividualFolder, string strLoginID,string Phone)
        {
            
            bool isPaired = false;
            try
            {
                string filepath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    string twoFAFile = keyManager.ReadAllText(filepath);
                    string dataQR = string.Empty;
                    if(SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE, out dataQR))
                    {
                        
                        XmlDocument xmldocLoginids = new XmlDocument();
                        xmldocLoginids.LoadXml(dataQR);
                        XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");


                        if (nodeList.Count > 0)
                        {
                            for (int i = 0; i < nodeList.Count; i++)
                            {
                                XmlNode node = nodeList.Item(i);
                                if (node.SelectSingleNode("lid") != null)
                                {
                                    if (string.Compare(node.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // APP entries are skipped, so a device ID equal to the
                                        // phone text does not count as a pairing here.
                                        if (node.SelectSingleNode("twofatype") != null && node.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
                                        {
                                            if (node.SelectSingleNode("devicename") != null && node.SelectSingleNode("devicename").InnerText.Equals(Phone))
                                            {
                                                isPaired = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return isPaired;
            }
        /// <summary>
        /// Deletes the first deviceinfo entry whose deviceid and lid both match, ignoring case,
        /// then encrypts and rewrites the whole file. isRemoved is set once the file is written,
        /// whether or not an entry matched, so true means the rewrite succeeded, not that a device
        /// was found. A missing file gives false with a message, and any exception gives false with
        /// 'Unable to remove device'.
        /// </summary>
        public static bool fnRemoveDevicefor2FA(string strKeysIndividualFolder, string loginid, string deviceid, out string strError)
        {
            bool isRemoved = false;
            strError = "";
            try
            {

                DBKeyManager kManager = new DBKeyManager();
                string filepath = Path.Combine(strKeysIndividualFolder, loginid.Trim() + "_2fa.txt");
                if (kManager.FileExists(filepath))
                {
                    string twoFAFile = kManager.ReadAllText(filepath);
                    string data = string.Empty;
                    SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE,out data);
                    XmlDocument xmldocLoginids = new XmlDocument();
                    xmldocLoginids.LoadXml(data);
                    XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");
                    if (nodeList.Count > 0)
                    {
                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            // The element indexer returns null for a missing child, so entries
                            // lacking deviceid or lid are left in place.
                            if (node["deviceid"] != null && node["lid"] != null)
                            {
                                string id = node["deviceid"].InnerText;
                                string lid = node["lid"].InnerText;
                                if (id.Equals(deviceid, StringComparison.OrdinalIgnoreCase) && lid.Equals(loginid, StringComparison.OrdinalIgnoreCase))
                                {
                                    // nd1 and nd2 select the same root element, so the entry is
                                    // removed from it in place. The loop stops after the first
                                    // removal, so a second entry with the same IDs would remain.
                                    XmlNode nd1 = xmldocLoginids.SelectSingleNode("/twofactorauthentication");
                                    XmlNode nd2 = xmldocLoginids.SelectSingleNode("/twofactorauthentication");
                                    nd2.RemoveChild(node);
                                    xmldocLoginids.ReplaceChild(nd2, nd1);
                                    break;
                                }
                            }
                        }
                    }
                    // The edited document is encrypted with the same constant used for decrypting,
                    // so every reader in this class can open the rewritten file.
                    string encrypteddata = SymmIOS.Encrypt(xmldocLoginids.OuterXml, Constants.IOSEXCHANGE);
                    kManager.WriteAllText(filepath, encrypteddata);
                    isRemoved = true;
                }
                else
                {
                    strError = "This user is not registered for 2FA";
                }
            }
            catch(Exception ex)
            {
                strError = "Unable to remove device";
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            return isRemoved;
        }

        /// <summary>
        /// Produces a 20-character random secret through KHelper.fnRandomString for SMS pairing. A
        /// failure is logged under the Manager source and returns an empty string instead of
        /// throwing.
        /// </summary>
        public static string GenerateKey()
        {
            try
            {
                return KHelper.fnRandomString(20, true);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return string.Empty;
            }

        }

        /// <summary>
        /// Writes the already encrypted security key, as given, to the login's _2fatemp.txt file
        /// and returns that path through TwoFAFilePath. The keys folder is created first if it does
        /// not exist. The folder path is logged on every call. Errors are logged and reported as
        /// false with a generic message.
        /// </summary>
        public static bool fnGenerate2FAKey(string strKeysIndividualFolder,string strLoginID,string encryptedSecurityKey,out string TwoFAFilePath,out string strError)
        {
            TwoFAFilePath = "";
            strError = "";
            bool isGenerated = false;
            try
            {
                KHelper.fnCaptureInfoToLogs("strKeysIndividualFolder: " + strKeysIndividualFolder);
                if (!Directory.Exists(strKeysIndividualFolder))
                {
                    Directory.CreateDirectory(strKeysIndividualFolder);
                }
                TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fatemp.txt");
                DBKeyManager keyManager = new DBKeyManager();
                keyManager.WriteAllText(TwoFAFilePath, encryptedSecurityKey);
                isGenerated = true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = "Unable to generate 2FA";
            }
            return isGenerated;
        }

        /// <summary>
        /// Adds a device entry to the login's 2FA file, holding twofatype, lid, secret, deviceid,
        /// devicename and service, and creates the file if it is missing. If the file decrypts and
        /// already has entries, a device with the same lid (ignoring case) and an exactly equal
        /// deviceid is rejected with an error rather than added twice. TwoFAtype defaults to APP,
        /// and other methods here recognise SMS entries only by the exact text SMS. Exceptions are
        /// logged and rethrown.
        /// </summary>
        public static bool fnPairDevice(string strKeysIndividualFolder, string strLoginID, string deviceId, string deviceName, string strQRdata, string strService, out string strError,string TwoFAtype="APP")
        {
            bool isDeviceAdded = false;
            strError = "";
            try
            {
                 string filepath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    string twoFAFile = keyManager.ReadAllText(filepath);
                    string data = string.Empty;
                    // A file that exists but will not decrypt is left unchanged, and the call
                    // fails with a generic message.
                    if (!SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE, out data))
                    {
                        strError = "Unable to pair device";
                        KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the 2FA file", "");
                    }
                    else
                    {
                        XmlDocument xmldocLoginids = new XmlDocument();
                        // An empty file leaves the document without a root element, which sends
                        // control to the fresh-document branch further down.
                        if (!string.IsNullOrEmpty(twoFAFile))
                        {
                            xmldocLoginids.LoadXml(data);
                        }
                        bool deviceExist = false;
                        XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");
                        if (nodeList.Count > 0)
                        {
                            for (int i = 0; i < nodeList.Count; i++)
                            {
                                XmlNode node = nodeList.Item(i);
                                if (node.SelectSingleNode("deviceid") != null)
                                {
                                    if (node.SelectSingleNode("lid") != null)
                                    {
                                        string deviceidx = node.SelectSingleNode("deviceid").InnerText;
                                        if (string.Compare(node.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            // Device IDs are compared case-sensitively here, so
                                            // IDs that differ only in case are paired as separate
                                            // devices.
                                            if (deviceidx.Equals(deviceId))
                                            {
                                                //a device with the same login id and device id already exists
                                                deviceExist = true;
                                                break;
                                            }

                                        }
                                    }
                                }
                            }
                            if (deviceExist)
                            {
                                // A duplicate leaves the file untouched and returns false with
                                // this message.
                                strError = "Device Already Paired. If you have deleted the pairing from device, Please delete paring from the web also and pair it again.";
                            }
                            else
                            {

                                // Children are appended in the order below, but every reader in
                                // this class finds them by element name, so the order does not
                                // matter to them.
                                XmlNode dinfo = xmldocLoginids.CreateNode(XmlNodeType.Element, "deviceinfo", null);
                                XmlNode secret = xmldocLoginids.CreateNode(XmlNodeType.Element, "secret", null);
                                secret.InnerText = strQRdata;
                                XmlNode deviceid = xmldocLoginids.CreateNode(XmlNodeType.Element, "deviceid", null);
                                deviceid.InnerText = deviceId;
                                XmlNode devicename = xmldocLoginids.CreateNode(XmlNodeType.Element, "devicename", null);
                                devicename.InnerText = deviceName;
                                XmlNode service = xmldocLoginids.CreateNode(XmlNodeType.Element, "service", null);
                                service.InnerText = strService;
                                XmlNode lid = xmldocLoginids.CreateNode(XmlNodeType.Element, "lid", null);
                                lid.InnerText = strLoginID;
                                XmlNode devicetype = xmldocLoginids.CreateNode(XmlNodeType.Element, "twofatype", null);
                                devicetype.InnerText = TwoFAtype;
                                dinfo.AppendChild(devicetype);
                                dinfo.AppendChild(lid);
                                dinfo.AppendChild(secret);
                                dinfo.AppendChild(deviceid);
                                dinfo.AppendChild(devicename);
                                dinfo.AppendChild(service);

                                 // nd1 and nd2 select the same root element, so the new entry is
                                 // appended in place. The whole document is then encrypted and
                                 // rewritten.
                                 XmlNode nd1 = xmldocLoginids.SelectSingleNode("/twofactorauthentication");
                            XmlNode nd2 = xmldocLoginids.SelectSingleNode("/twofactorauthentication");
                            nd2.AppendChild(dinfo);
                            xmldocLoginids.ReplaceChild(nd2, nd1);
    
                            string encrypteddata = SymmIOS.Encrypt(xmldocLoginids.OuterXml,Constants.IOSEXCHANGE);
                                keyManager.WriteAllText(filepath, encrypteddata);
                                isDeviceAdded = true;

                            }
                        }
                        else if (string.IsNullOrEmpty(twoFAFile))
                        {
                            // Builds the same root-plus-one-deviceinfo structure through
                            // KParameterXmlGenerator. The parameter names match the element names
                            // that the other methods here read back.
                            KParameterXmlGenerator kparameterXml = new KParameterXmlGenerator();
                            kparameterXml.fnAddParameter("twofatype", TwoFAtype);
                            kparameterXml.fnAddParameter("lid", strLoginID);
                            kparameterXml.fnAddParameter("service", strService);
                            kparameterXml.fnAddParameter("secret", strQRdata);
                            kparameterXml.fnAddParameter("deviceid", deviceId);
                            kparameterXml.fnAddParameter("devicename", deviceName);
                            string data2 = "<twofactorauthentication><deviceinfo>" + kparameterXml.fnGetXml() + "</deviceinfo></twofactorauthentication>";
                            string encrypteddata = SymmIOS.Encrypt(data2, Constants.IOSEXCHANGE);
                            keyManager.WriteAllText(filepath, encrypteddata);
                            isDeviceAdded = true;
                        }
                        else
                        {
                            XmlNode dinfo = xmldocLoginids.CreateNode(XmlNodeType.Element, "deviceinfo", null);
                            XmlNode secret = xmldocLoginids.CreateNode(XmlNodeType.Element, "secret", null);
                            secret.InnerText = strQRdata;
                            XmlNode deviceid = xmldocLoginids.CreateNode(XmlNodeType.Element, "deviceid", null);
                            deviceid.InnerText = deviceId;
                            XmlNode devicename = xmldocLoginids.CreateNode(XmlNodeType.Element, "devicename", null);
                            devicename.InnerText = deviceName;
                            XmlNode service = xmldocLoginids.CreateNode(XmlNodeType.Element, "service", null);
                            service.InnerText = strService;
                            XmlNode lid = xmldocLoginids.CreateNode(XmlNodeType.Element, "lid", null);
                            lid.InnerText = strLoginID;
                            XmlNode devicetype = xmldocLoginids.CreateNode(XmlNodeType.Element, "twofatype", null);
                            devicetype.InnerText = TwoFAtype;
                            dinfo.AppendChild(devicetype);
                            dinfo.AppendChild(lid);
                            dinfo.AppendChild(secret);
                            dinfo.AppendChild(deviceid);
                            dinfo.AppendChild(devicename);
                            dinfo.AppendChild(service);

                            XmlNode nd1 = xmldocLoginids.SelectSingleNode("/twofactorauthentication");
                            XmlNode nd2 = xmldocLoginids.SelectSingleNode("/twofactorauthentication");
                            nd2.AppendChild(dinfo);
                            xmldocLoginids.ReplaceChild(nd2, nd1);

                            string encrypteddata = SymmIOS.Encrypt(xmldocLoginids.OuterXml,Constants.IOSEXCHANGE);

                            keyManager.WriteAllText(filepath, encrypteddata);
                            isDeviceAdded = true;
                        }
                    }                    
                }
                else
                {
                    // No file yet, so the first pairing writes a fresh encrypted document holding
                    // only this device.
                    KParameterXmlGenerator kparameterXml = new KParameterXmlGenerator();
                    kparameterXml.fnAddParameter("twofatype", TwoFAtype);
                    kparameterXml.fnAddParameter("lid", strLoginID);
                    kparameterXml.fnAddParameter("service", strService);
                    kparameterXml.fnAddParameter("secret", strQRdata);
                    kparameterXml.fnAddParameter("deviceid", deviceId);
                    kparameterXml.fnAddParameter("devicename", deviceName);
                    string data = "<twofactorauthentication><deviceinfo>" + kparameterXml.fnGetXml() + "</deviceinfo></twofactorauthentication>";
                    string encrypteddata = SymmIOS.Encrypt(data, Constants.IOSEXCHANGE);
                    keyManager.WriteAllText(filepath, encrypteddata);
                    isDeviceAdded = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return isDeviceAdded;
        }

        /// <summary>
        /// Lists every entry in the login's 2FA file whose lid matches while ignoring case, and
        /// returns devicename, deviceid and twofatype for each one. A missing file gives an empty
        /// list. An entry without twofatype is reported as APP.
        /// </summary>
        public static List<deviceinfo> fnGetDevicesRegisteredForTwoFA(string strIndividualFolderPath, string strLoginID, out string strError)
        {
            List<deviceinfo> lstDeviceInfo = new List<deviceinfo>();
            strError = string.Empty;
            try
            {
                string filepath = Path.Combine(strIndividualFolderPath, strLoginID + "_2fa.txt");
                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    string twoFAFile = keyManager.ReadAllText(filepath);
                    string data = string.Empty;
                    // The decrypt result is not looked at; the XML in data is parsed either way.
                    SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE,out data);
                    XmlDocument xmldocLoginids = new XmlDocument();
                    xmldocLoginids.LoadXml(data);
                    XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");
                    if (nodeList.Count > 0)
                    {
                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            if (node.SelectSingleNode("lid") != null)
                            {
                                if (string.Compare(node.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    deviceinfo dv = new deviceinfo();
                                    // A matching entry must have devicename and deviceid children.
                                    // Otherwise the indexer returns null and reading InnerText
                                    // throws, which the catch logs and rethrows.
                                    string deviceName = node["devicename"].InnerText;
                                    string strdeviceid = node["deviceid"].InnerText;
                                    if (node["twofatype"] != null)
                                    {
                                        dv.twofatype = node["twofatype"].InnerText;
                                    }
                                    else
                                    {
                                        dv.twofatype = "APP";
                                    }
                                    dv.deviceId = strdeviceid;
                                    dv.deviceName = deviceName;
                                    lstDeviceInfo.Add(dv);
                                }
                            }

                        }
                    }
                }
                    
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return lstDeviceInfo;

        }

        /// <summary>
        /// Starts SMS pairing. It generates a new secret, stores it with the login and phone in the
        /// encrypted _2faMob.txt pending file, then texts the secret's current PIN to the phone.
        /// The pending file is written before the SMS goes out, so it exists even if sending fails,
        /// and each call stores a new secret under the same file name. The result is whatever
        /// SendSMS.sendSMS_for2FA reports, and strError is never set here.
        /// </summary>
        public static bool fnSendOTPfor2FAPairing(string strKeysIndividualFolder,string loginid,string phone,out string strError)
        {
            bool isSmsSent = false;
            strError = string.Empty;
            try
            {
                string secret = GenerateKey();
                string filepath = Path.Combine(strKeysIndividualFolder, loginid + "_2faMob.txt");
                KParameterXmlGenerator kparameterXml = new KParameterXmlGenerator();
                kparameterXml.fnAddParameter("lid", loginid);
                kparameterXml.fnAddParameter("phone", phone);
                kparameterXml.fnAddParameter("secret", secret);
                // The pending file uses its own root, twofactorauthenticationsms, holding lid,
                // phone and secret directly rather than deviceinfo entries.
                string data = "<twofactorauthenticationsms>" + kparameterXml.fnGetXml() + "</twofactorauthenticationsms>";
                DBKeyManager keyManager = new DBKeyManager();
                string encrypteddata = SymmIOS.Encrypt(data, Constants.IOSEXCHANGE);
                keyManager.WriteAllText(filepath, encrypteddata);
                TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                // The PIN comes from the same library and secret flag that
                // fnValidateOTPfor2FAPairing uses to check it, so the two must stay in step.
                string pin = tfa.GetCurrentPIN(secret, false);
                string strSms = "OTP for device pairing is " + pin + ". This OTP is valid for 5 minutes. OTP is confidential. Please do not share it with anyone.";
                KHelper.fnCaptureInfoToLogs("Sending device pairing OTP to " + phone);
                isSmsSent = SendSMS.sendSMS_for2FA(phone, strSms);
                

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return isSmsSent;
        }
        /// <summary>
        /// Sends a login verification code by SMS. For each entry with a lid child and a twofatype
        /// of exactly SMS, the current PIN of its secret is texted to the number stored in its
        /// deviceid element. The lid text itself is not compared with loginid. If several entries
        /// qualify, each gets a text, and the result reflects only the last send. A missing file or
        /// no SMS entry returns false.
        /// </summary>
        public static bool fnSendOTPforAuthenticationWhileLogin(string strKeysIndividualFolder, string loginid,out string strError)
        {
            bool isSmsSent = false;
            strError = string.Empty;
            try
            {
                string filepath = Path.Combine(strKeysIndividualFolder, loginid + "_2fa.txt");
                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    string twoFAFile = keyManager.ReadAllText(filepath);
                    
                    string data = string.Empty;
                    SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE,out data);
                    XmlDocument xmldocLoginids = new XmlDocument();
                    xmldocLoginids.LoadXml(data);
                    XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");
                    if (nodeList.Count > 0)
                    {

                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            if (node.SelectSingleNode("lid") != null)
                            {
                                if (node.SelectSingleNode("twofatype") != null )
                                {
                                    // twofatype was checked just above, so the indexer returns an
                                    // element here.
                                    if(node["twofatype"].InnerText.Equals("SMS"))

                                    {
                                        // An SMS entry needs both a secret and a deviceid; if one
                                        // is missing, the InnerText read throws, which is logged
                                        // and rethrown.
                                        string secret = node.SelectSingleNode("secret").InnerText;
                                        string mobileNumber = node.SelectSingleNode("deviceid").InnerText;
                                        TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                                        string pin = tfa.GetCurrentPIN(secret, false);
                                        string strSMS = "Verification code for Quatefen manager login is " + pin + ". This verification code is valid for 5 minutes. Verification code is confidential. Please do not share it with anyone.";
                                        isSmsSent = SendSMS.sendSMS_for2FA(mobileNumber, strSMS);

                                    }
                                }
                            }

                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return isSmsSent;
        }
        /// <summary>
        /// Second step of SMS pairing. It reads the pending _2faMob.txt file, checks the OTP
        /// against the stored secret and, only on success, returns that secret through the out
        /// parameter. A failed decrypt or a rejected code gives false with 'Invalid verification
        /// code'. Exceptions are logged and rethrown.
        /// </summary>
        public static bool fnValidateOTPfor2FAPairing(string strKeysIndividualFolder, string loginid,string OTP, out string strError,out string secret)
        {
            bool isValidated = false;
            strError = string.Empty;
            secret = string.Empty;
            try
            {
                string filepath = Path.Combine(strKeysIndividualFolder,  loginid + "_2faMob.txt");
                DBKeyManager keyManager = new DBKeyManager();
                string twoFAFile = keyManager.ReadAllText(filepath);
                string data = string.Empty;
                if (SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE, out data))
                {
                    XmlDocument xmldocLoginids = new XmlDocument();
                    xmldocLoginids.LoadXml(data);
                    if (xmldocLoginids.SelectNodes("/twofactorauthenticationsms/secret") != null)
                    {

                        // A missing secret element makes SelectSingleNode return null, and reading
                        // InnerText then throws into the catch.
                        string strsecret = xmldocLoginids.SelectSingleNode("/twofactorauthenticationsms/secret").InnerText; 
                        TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                        // Validation uses the same plain-text secret flag as GetCurrentPIN in
                        // fnSendOTPfor2FAPairing.
                        if (tfa.ValidateTwoFactorPIN(strsecret, OTP, false))
                        {
                            isValidated = true;
                            secret = strsecret;
                        }
                        else
                        {
                            strError = "Invalid verification code";
                        }
                    }
                    else
                        strError = "Invalid verification code";
                }
                else
                    strError = "Invalid verification code";

               

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return isValidated;
        }

        /// <summary>
        /// Picks entries and builds the PIN the same way as fnSendOTPforAuthenticationWhileLogin.
        /// It sends through SendSMS.sendSMS_for2FA_2 with a platform value, returns that call's
        /// message in strMessage and logs the path when the file is missing. With several SMS
        /// entries, strMessage and the result come from the last send.
        /// </summary>
        public static bool fnSendOTPforAuthenticationWhileLogin_2(string strKeysIndividualFolder, string userName,string platform ,out string strMessage)
        {
            bool isSmsSent = false;
            strMessage = string.Empty;
            try
            {
                string filepath = Path.Combine(strKeysIndividualFolder, userName + "_2fa.txt");
                DBKeyManager keyManager = new DBKeyManager();
                if (keyManager.FileExists(filepath))
                {
                    string twoFAFile = keyManager.ReadAllText(filepath);

                    string data = string.Empty;
                    SymmIOS.Decrypt(twoFAFile, Constants.IOSEXCHANGE, out data);
                    XmlDocument xmldocLoginids = new XmlDocument();
                    xmldocLoginids.LoadXml(data);
                    XmlNodeList nodeList = xmldocLoginids.SelectNodes("/twofactorauthentication/deviceinfo");
                    if (nodeList.Count > 0)
                    {

                        for (int i = 0; i < nodeList.Count; i++)
                        {
                            XmlNode node = nodeList.Item(i);
                            if (node.SelectSingleNode("lid") != null)
                            {
                                if (node.SelectSingleNode("twofatype") != null && node.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
                                {
                                    string secret = node.SelectSingleNode("secret").InnerText;
                                    // The number is read from deviceid here, as in
                                    // fnSendOTPforAuthenticationWhileLogin.
                                    string mobileNumber = node.SelectSingleNode("deviceid").InnerText;
                                    TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                                    string pin = tfa.GetCurrentPIN(secret, false);
                                    string strSMS = "Verification code for Quatefen manager login is " + pin + ". This verification code is valid for 5 minutes. Verification code is confidential. Please do not share it with anyone.";
                                    isSmsSent = SendSMS.sendSMS_for2FA_2(mobileNumber, strSMS, platform, out strMessage);

                                }
                            }

                        }
                    }
                }
                else
                {
                    // A missing file is only logged; the method returns false and strMessage stays
                    // empty.
                    KHelper.fnCaptureInfoToLogs("Failed to get 2FA file, file path : " + filepath);
                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return isSmsSent;
        }
    }


    /// <summary>
    /// Data record returned by fnGetDevicesRegisteredForTwoFA, one per matching entry in the 2FA
    /// file.
    /// </summary>
    [Serializable]
    public class deviceinfo
    {
        /// <summary>
        /// Holds the devicename element text; fnCheckIfTheLoginIDHas2FAEnabled reads this same
        /// element as the phone number for SMS entries.
        /// </summary>
        public string deviceName { get; set; }
        public string deviceId { get; set; }
        /// <summary>
        /// Holds the stored twofatype text, or APP when the entry has none.
        /// </summary>
        public string twofatype { get; set; }
    }

}
