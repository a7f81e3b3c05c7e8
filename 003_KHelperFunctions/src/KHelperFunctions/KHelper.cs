/*
 * Gathers static helpers used across the program: Base64 and text encoding, XML and JSON result
 * envelopes, random strings, logging, symmetric encryption of strings and files, DNS lookups, and
 * SOAP calls to a web service. fnCaptureExceptionToLogs and fnCallWS follow the same request path.
 * They encrypt the parameter XML with KSecure.SymmIOS, set process-wide TLS and certificate checks
 * on ServicePointManager, take the endpoint from the gwp_url setting or a default, and post a SOAP
 * envelope through WebClient. Settings come from ConfigReader.fnReadWebConfigData. Most methods
 * swallow exceptions and return an empty or default value, while the file encryptors and the
 * Encrypt/Decrypt pair let them reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ConfigReader;
using System.Threading;
using System.Threading.Tasks;

namespace KHelperFunctions
{
    public class KHelper
    {
        /// <summary>
        /// The 16-byte IV shared by Encrypt and Decrypt. Both must use the same bytes or decryption
        /// fails.
        /// </summary>
        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("tu89geji340t89u2");
        /// <summary>
        /// Key size in bits; keysize / 8 gives the 32 bytes taken from PasswordDeriveBytes.
        /// </summary>
        private const int keysize = 256;


        /// <summary>
        /// ASCII encoding turns any character outside 0-127 into '?', so fnConvertToBase64ForUTF8
        /// is the one for non-ASCII text. Null input throws.
        /// </summary>
        public static string fnConvertToBase64(string strData)
        {
            return System.Convert.ToBase64String(Encoding.ASCII.GetBytes(strData));
        }

        public static string fnConvertToBase64(byte[] toEncodeAsBytes)
        {
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Returns an empty string for null, empty or malformed Base64 instead of throwing. The
        /// bytes are read as ASCII, which pairs this with fnConvertToBase64(string).
        /// </summary>
        public static string fnConvertFromBase64(string strData)
        {
            string strDecodedString = "";

            try
            {
                if (!string.IsNullOrEmpty(strData))
                {
                    byte[] encDataByte = System.Convert.FromBase64String(strData);
                    strDecodedString = Encoding.ASCII.GetString(encDataByte);
                }
            }
            catch (Exception)
            {
            }

            return strDecodedString;
        }

        /// <summary>
        /// UTF-8 counterpart of fnConvertFromBase64, with the same empty result on bad input.
        /// </summary>
        public static string fnConvertFromBase64ForUTF8(string strData)
        {
            string strDecodedString = "";

            try
            {
                if (!string.IsNullOrEmpty(strData))
                {
                    byte[] encDataByte = System.Convert.FromBase64String(strData);
                    strDecodedString = Encoding.UTF8.GetString(encDataByte);
                }
            }
            catch (Exception)
            {
            }

            return strDecodedString;
        }

        public static string fnConvertToBase64ForUTF8(string strData)
        {
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(strData));
        }

        /// <summary>
        /// Unlike the string decoders, this one lets a FormatException or ArgumentNullException
        /// reach the caller.
        /// </summary>
        public static byte[] fnConvertFromBase64ToByteArray(string strData)
        {
            return System.Convert.FromBase64String(strData);
        }

        /// <summary>
        /// Builds the XML envelope by concatenation. Only strResult is changed: it is trimmed and
        /// lowercased, so " True " becomes "true". The other arguments go in as given, so strData
        /// may carry its own markup. A null strResult throws.
        /// </summary>
        public static string fnGenerateReturnXML(string strRootTag, string strResult, string strMessage, string strData)
        {
            return "<" + strRootTag + "><result>" + strResult.Trim().ToLower() + "</result><message>" + strMessage + "</message><data>" + strData + "</data></" + strRootTag + ">";
        }

        /// <summary>
        /// Returns the text of the first &lt;language&gt; element anywhere in the document, or
        /// "en-GB" when there is none or xmlDoc is null.
        /// </summary>
        public static string fnGetLanguageFromParams(XmlDocument xmlDoc)
        {
            string strLanguage = "en-GB";

            try
            {
                if (xmlDoc.GetElementsByTagName("language")[0] != null)
                    strLanguage = xmlDoc.GetElementsByTagName("language")[0].InnerText;
            }
            catch (Exception)
            {
            }

            return strLanguage;
        }

        /// <summary>
        /// Serialises the messages as a JSON array with Json.NET. A null array or a serialisation
        /// error gives an empty string, and a call with no arguments gives "[]".
        /// </summary>
        public static string fnGetMessageJson(params MultilingualMessage[] list)
        {
            string messageJson = string.Empty;

            try
            {
                if (list != null)
                {
                    messageJson = JsonConvert.SerializeObject(list.ToList());
                }
            }
            catch (Exception)
            {
            }

            return messageJson;
        }

        /// <summary>
        /// Returns indented JSON text with result, message and data keys. A null dataJson gives
        /// "data": "", so the data key is always present.
        /// </summary>
        public static string fnGenerateReturnJSON(string strResult, string strMessage, JObject dataJson)
        {
            JObject jResult = new JObject();
            jResult.Add("result", strResult);
            jResult.Add("message", strMessage);

            try
            {
                if (dataJson != null)
                    jResult.Add("data", dataJson);
                else
                    jResult.Add("data", "");
            }
            catch (Exception)
            {
                jResult.Add("data", "");
            }

            return jResult.ToString();
        }

        /// <summary>
        /// Each character takes four random bytes as a uint and indexes the 51-letter alphabet by
        /// the remainder. A value of 100 gives 100 % 51 = 49, the letter "y", which the case fold
        /// below turns into "Y" when lowerCase is false. The fold runs after picking, so both
        /// halves of the alphabet feed a single-case result. A size of zero or less gives an empty
        /// string.
        /// </summary>
        public static string fnRandomString(int size, bool lowerCase)
        {
            string strRandomString = "";

            try
            {
                StringBuilder builder = new StringBuilder();
                using (var rng = new RNGCryptoServiceProvider())
                {
                    var data = new byte[4];
                    while (size-- > 0)
                    {
                        rng.GetBytes(data);
                        uint value = BitConverter.ToUInt32(data, 0);
                        builder.Append("ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"[(int)(value % "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".Length)]);
                    }
                }

                if (lowerCase)
                    strRandomString = builder.ToString().ToLower();
                else
                    strRandomString = builder.ToString().ToUpper();
            }
            catch (Exception)
            {
            }

            return strRandomString;
        }

        /// <summary>
        /// Same scheme with ten digits: a value of 123 gives 123 % 10 = 3. A length of zero or less
        /// gives an empty string.
        /// </summary>
        public static string fnRandomNumberAsString(int nLength)
        {
            try
            {
                const string chars = "0123456789";
                var builder = new StringBuilder(nLength);

                using (var rng = new RNGCryptoServiceProvider())
                {
                    var data = new byte[4];
                    while (nLength-- > 0)
                    {
                        rng.GetBytes(data);
                        uint value = BitConverter.ToUInt32(data, 0);
                        builder.Append(chars[(int)(value % chars.Length)]);
                    }
                }

                return builder.ToString();
            }
            catch (Exception)
            {

            }

            return "";
        }

        /// <summary>
        /// Reads enablelogging and logfilepath for siteName on every call; a missing or unparsable
        /// enablelogging leaves logging off. The write runs on a pool task, so the caller does not
        /// wait, and write errors are dropped.
        /// </summary>
        public static void fnCaptureInfoToLogs(string strMessage, bool bAuditable = false, string siteName = "")
        {
            //CHECK IF LOGGING IS NEEDED
            bool bEnableLogging = false;
            Boolean.TryParse(ConfigReader.ConfigReader.fnReadWebConfigData("enablelogging", siteName), out bEnableLogging);
            string strLogFilePath = ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", siteName);

            if (bEnableLogging)
            {
                // The id is read here, before Task.Run, so it names the calling thread. Padding to
                // 12 characters turns thread 7 into "th_id=7" plus five spaces ahead of the
                // message.
                string strThread = "th_id=";
                strThread += System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
                strMessage = strThread.PadRight(12) + strMessage;

                Task.Run(() =>
                {
                    try
                    {
                        FileLog.fnLogToFile(strMessage, FileLog.INFO, strLogFilePath);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Appends to &lt;folder&gt;\&lt;module&gt;.log. The folder is the temporaryworkfolder
        /// setting with a trailing backslash added, or C:\temporaryworkfolder\ when the setting is
        /// unset; folder D:\work and module Mail give D:\work\Mail.log. Runs on the caller's thread
        /// and drops any error.
        /// </summary>
        public static void fnCaptureLogsToModuleFile(string strMessage, string strModule)
        {
            try
            {
                string strLogFile = strModule + ".log";
                string strTempWorklFolder = ConfigReader.ConfigReader.fnReadWebConfigData("temporaryworkfolder", "");
                if (string.IsNullOrEmpty(strTempWorklFolder))
                    strTempWorklFolder = "C:\\temporaryworkfolder\\";
                else
                {
                    if (!strTempWorklFolder.EndsWith("\\"))
                        strTempWorklFolder += "\\";
                }

                strLogFile = strTempWorklFolder + strLogFile;

                FileLog.fnLogToSpecificFile(strMessage, strLogFile, FileLog.INFO);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns at once; the report is built and sent on a pool task. It writes the message to
        /// the Windows event log under strAppName and strLogName, then posts it encrypted to the
        /// web service as a REPORT_EXCEPTION command. Failures in either step are swallowed, so the
        /// caller gets no sign of whether the report arrived.
        /// </summary>
        public static void fnCaptureExceptionToLogs(string strAppName, string strLogName, string strFunctionName, Exception ex, string strDataToCapture = "", string siteName = "")
        {
            // Taken on the caller's thread before Task.Run; inside the task the id would belong to
            // a pool thread.
            string strProcessID = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            Task.Run(() =>
            {
                string strMsg = "[APPLICATION: " + strAppName + "]\r\n";

                strMsg += "[FUNCTION: " + strFunctionName + "]\r\n";

                // A null ex still produces a report, holding only the application, function and
                // captured-data lines.
                if (ex != null)
                {
                    if (ex.Message != null)
                        strMsg += "[EXCEPTION: " + ex.Message.ToString() + "]\r\n";
                    else
                        strMsg += "[EXCEPTION: NO EXCEPTION MESSAGE]\r\n";

                    if (ex.InnerException != null)
                        strMsg += "[INNER EXCEPTION: " + ex.InnerException.ToString() + "]\r\n";
                    else
                        strMsg += "[INNER EXCEPTION: NO INNER EXCEPTION]\r\n";

                    if (ex.StackTrace != null)
                        strMsg += "[STACK TRACE: " + ex.StackTrace.ToString() + "]\r\n";
                    else
                        strMsg += "[STACK TRACE: NO STACK TRACE]\r\n";
                }

                //ADD CAPTURED DATA
                strMsg += "[CAPTURED DATA: " + strDataToCapture + "]\r\n";

                try
                {
                    //LOG LOCALLY AS WELL
                    try
                    {
                        EventLog myLog = new EventLog();
                        myLog.Source = strAppName;
                        myLog.Log = strLogName;
                        myLog.WriteEntry(strMsg, System.Diagnostics.EventLogEntryType.Error);
                        myLog.Close();
                    }
                    catch (Exception)
                    {
                    }

                    // Without a site name the default is LIVE, unless logfilepath lies under
                    // c:\appliancefolder\. In that case the next folder name, lowercased, is used,
                    // so c:\ApplianceFolder\SiteA\logs\app.log gives "sitea". A path with no
                    // further backslash makes Substring throw, which is caught and keeps LIVE.
                    if (string.IsNullOrEmpty(siteName))
                    {
                        siteName = "LIVE";
                        try
                        {
                            string strLogLocationPath = ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", "");
                            if (strLogLocationPath.StartsWith("c:\\appliancefolder\\", StringComparison.OrdinalIgnoreCase))
                            {
                                strLogLocationPath = strLogLocationPath.ToLower().Replace("c:\\appliancefolder\\", "");
                                siteName = strLogLocationPath.Substring(0, strLogLocationPath.IndexOf('\\'));
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // call webservice
                    String strObject = "CLIENT";
                    String strCommand = "REPORT_EXCEPTION";


                    String strParams = "<parameters>";
                    strParams += "<process_id><![CDATA[" + strProcessID + "]]></process_id>";
                    strParams += "<platform><![CDATA[" + strAppName + "]]></platform>";
                    strParams += "<sitename><![CDATA[" + siteName + "]]></sitename>";
                    strParams += "<exception><![CDATA[" + strMsg + " EXCEPTION]]></exception>";
                    strParams += "</parameters>";
                    // The encrypted text is wrapped in entity-escaped markers so the whole block
                    // travels as text inside the strXMLParameters element.
                    strParams = "&lt;parameters&gt;" + KSecure.SymmIOS.Encrypt(strParams, KSecure.Constants.IOSEXCHANGE) + "&lt;/parameters&gt;";

                    // ServicePointManager settings are static, so this protocol choice and the
                    // callback below apply to every later HTTPS request in the process, not only
                    // this one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                    // validate_ssl defaults to true. Any value Boolean.TryParse does not read as
                    // true turns it off, because TryParse sets its out argument to false on
                    // failure.
                    bool validateSSL = true;
                    string strValidateSSL = ConfigReader.ConfigReader.fnReadWebConfigData("validate_ssl", "");
                    if (!string.IsNullOrEmpty(strValidateSSL))
                        Boolean.TryParse(strValidateSSL, out validateSSL);

                    string strGWPWS = "https://gwp.quatefen.com/GWPService.asmx";
                    if (!validateSSL)
                    {
                        // Only the web service's own host is taken without a valid certificate.
                        ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                        {
                            // strGWPWS is captured as a variable, not copied, so the authority
                            // compared here is the one it holds when the request runs. That is the
                            // gwp_url endpoint when that setting replaced the default below.
                            return sslerror == System.Net.Security.SslPolicyErrors.None || (se is HttpWebRequest && ((HttpWebRequest)se).RequestUri.Authority == new Uri(strGWPWS).Authority);
                        };
                    }
                    else
                    {
                        // With validation on, any certificate error is logged through
                        // fnCaptureInfoToLogs and rejects the connection.
                        ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                        {
                            bool isValid = true;
                            if (sslerror != System.Net.Security.SslPolicyErrors.None)
                            {
                                fnCaptureInfoToLogs("SSL Certificate Error: " + sslerror.ToString());
                                isValid = false;
                            }
                            return isValid;
                        };
                    }

                    using (WebClient client = new WebClient())
                    {
                        // check for custom gwp_url
                        string strURL = ConfigReader.ConfigReader.fnReadWebConfigData("gwp_url", "");
                        // A custom gwp_url without the service file name gets one: a value ending
                        // in /api becomes /api/GWPService.asmx. A value already ending in
                        // GWPService.asmx, in any letter case, is used as is.
                        if (!string.IsNullOrEmpty(strURL))
                        {
                            if (!strURL.EndsWith("GWPService.asmx", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!strURL.EndsWith("/"))
                                    strURL += "/";

                                strURL += "GWPService.asmx";
                            }

                            strGWPWS = strURL;
                        }

                        using (WebClient wc = new WebClient())
                        {
                            //check if proxy is set
                            string strProxyHost = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host", "");
                            // When proxy_host is set, it becomes the proxy address for this
                            // request.
                            if (!string.IsNullOrEmpty(strProxyHost))
                                wc.Proxy = new WebProxy(strProxyHost);

                            //Build SOAP Header to call webservice
                            wc.Headers.Add("SOAPAction", "\"https://gwp.quatefen.com/fnExecuteCommand\"");
                            wc.Headers.Add("Content-Type", "text/xml; charset=utf-8");

                            String soapString;
                            soapString = @"<?xml version=""1.0"" encoding=""utf-8""?>";
                            soapString += @"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">";
                            soapString += @"<soap:Body>";
                            soapString += @"<fnExecuteCommand xmlns=""https://gwp.quatefen.com"">";
                            soapString += @"<strObjectName>" + strObject + "</strObjectName>";
                            soapString += @"<strCommand>" + strCommand + "</strCommand>";
                            soapString += @"<strXMLParameters>" + strParams + "</strXMLParameters>";
                            soapString += @"</fnExecuteCommand>";
                            soapString += @"</soap:Body>";
                            soapString += @"</soap:Envelope>";

                            //Prepare the web request
                            Byte[] byteArray = Encoding.UTF8.GetBytes(soapString);
                            // The response is not read; only a thrown error, which is swallowed
                            // below, shows a failed post.
                            wc.UploadData(strGWPWS, byteArray);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// UTF-8 bytes of the string without a byte-order mark; null throws.
        /// </summary>
        public static byte[] fnGetByte(string strData)
        {
            return new UTF8Encoding().GetBytes(strData);
        }

        /// <summary>
        /// Sends a HEAD request and treats the URL as reachable on 200 or 407. HttpWebRequest
        /// throws for error statuses, so 401 and 407 answers end up in the catch, where their
        /// status number in the message accepts them. Other errors, a malformed URL and a non-HTTP
        /// scheme give false.
        /// </summary>
        public static bool fnCheckIfURLIsValid(string strUrl)
        {
            try
            {
                HttpWebRequest request = System.Net.WebRequest.Create(strUrl) as HttpWebRequest;
                request.Method = "HEAD";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    return (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired);
            }
            catch (Exception ex)
            {
                bool isValidFlag = false;
                if (ex.Message.Contains("401") || ex.Message.Contains("407"))
                    isValidFlag = true;

                return isValidFlag;
            }
        }

        /// <summary>
        /// Rewrites any text DateTime.TryParse accepts in the current culture as yyyy-MM-dd
        /// HH:mm:ss. Text it rejects is returned unchanged, so the caller cannot tell from the
        /// result type whether conversion happened.
        /// </summary>
        public static string fnConvertToDateTime(string strData)
        {
            DateTime dt;
            string strDateStamp = strData;
            if (DateTime.TryParse(strData, out dt))
            {
                strDateStamp = dt.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return strDateStamp;
        }

        /// <summary>
        /// Returns DateTime.MinValue when parsing fails, because TryParse sets its out argument to
        /// that default.
        /// </summary>
        public static DateTime fnConvertToDateTimeAsDateTime(string strData)
        {
            DateTime dt;
            DateTime.TryParse(strData, out dt);
            return dt;
        }

        /// <summary>
        /// Only &amp;lt; and &amp;gt; are turned back into angle brackets; other entities such as
        /// &amp;amp; stay as they are.
        /// </summary>
        public static string fnGetXMLForNormalisedXML(string normalisedXML)
        {
            normalisedXML = normalisedXML.Replace("&lt;", "<");
            normalisedXML = normalisedXML.Replace("&gt;", ">");
            return normalisedXML;
        }

        /// <summary>
        /// Derives a 32-byte key from passPhrase with PasswordDeriveBytes and no salt. It then
        /// encrypts the UTF-8 bytes with Rijndael in CBC mode, using initVectorBytes and the
        /// default padding, and returns Base64. The same phrase and text always give the same
        /// output, and only Decrypt with the same phrase reverses it.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            // convert our text into a byte array
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // our derived key is actually all that is needed for the Rijndael encryption
            using (var password = new PasswordDeriveBytes(passPhrase, null))
            {
                // create our key from our initial key “password”
                var keyBytes = password.GetBytes(keysize / 8);

                // create a new instance of the RijndaelManaged class and set the cipher mode used to CBC
                using (var rij = new RijndaelManaged())
                {
                    rij.Mode = CipherMode.CBC;

                    using (var encryptor = rij.CreateEncryptor(keyBytes, initVectorBytes))
                    {
                        using (var ms = new MemoryStream())
                        {
                            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                            {
                                cs.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the padded last block; reading ms before
                                // this would lose the end of the ciphertext.
                                cs.FlushFinalBlock();

                                return Convert.ToBase64String(ms.ToArray());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws on malformed Base64, on a wrong phrase (bad padding) and on a null argument; none
        /// of these are caught here.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            // convert our base64 encoded string back into a byte array
            var cipherTextBytes = Convert.FromBase64String(cipherText);

            // our derived key is actually all that is needed for the Rijndael encryption
            using (var password = new PasswordDeriveBytes(passPhrase, null))
            {
                // create our key from our initial key “password”
                var keyBytes = password.GetBytes(keysize / 8);

                // create a new instance of the RijndaelManaged class and set the cipher mode used to CBC
                using (var rij = new RijndaelManaged())
                {
                    rij.Mode = CipherMode.CBC;

                    using (var decryptor = rij.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (var ms = new MemoryStream(cipherTextBytes))
                        {
                            using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                            {
                                // Plaintext is never longer than its ciphertext, so this buffer is
                                // large enough. Only the rijLen bytes actually read are decoded.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var rijLen = cs.Read(plainTextBytes, 0, plainTextBytes.Length);

                                return Encoding.UTF8.GetString(plainTextBytes, 0, rijLen);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// tag is an XPath expression evaluated from the document, so "email" matches only a root
        /// element of that name, while "//email" matches anywhere. An invalid expression or a null
        /// document gives an empty string.
        /// </summary>
        public static string fnReadXMLDataFromParameters(XmlDocument xmlDoc, string tag)
        {
            string strWantedData = "";

            try
            {
                if (xmlDoc.SelectSingleNode(tag) != null)
                    strWantedData = xmlDoc.SelectSingleNode(tag).InnerText;
            }
            catch (Exception)
            {
            }

            return strWantedData;
        }

        /// <summary>
        /// Replaces a file's UTF-8 text with its KSecure.SymmIOS ciphertext in place. It repeats
        /// SecureSignFunctions.CheckIfFileIsBeingUsed until that returns false, then reads the
        /// whole file, encrypts it and writes the result back to the same path. A missing file is
        /// left alone, and any error is rethrown to the caller.
        /// </summary>
        public static void EncryptFileData(string filePath)
        {

            try
            {
                if (File.Exists(filePath))
                {
                    while (SecureSignFunctions.CheckIfFileIsBeingUsed(filePath))
                    {
                    }

                    string fileContent = string.Empty;
                    using (FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] inputBytes = new byte[sourceStream.Length];
                        int length = (int)sourceStream.Length;
                        int offset = 0;
                        // Read may return fewer bytes than asked for, so the loop continues until
                        // the whole length is in or the stream ends.
                        while (length > 0)
                        {
                            int read = sourceStream.Read(inputBytes, offset, length);
                            if (read == 0)
                                break;

                            offset += read;
                            length -= read;
                        }

                        fileContent = Encoding.UTF8.GetString(inputBytes, 0, inputBytes.Length);
                    }

                    fileContent = KSecure.SymmIOS.Encrypt(fileContent, KSecure.Constants.IOSEXCHANGE);
                    byte[] EncryptedbInput = System.Text.Encoding.UTF8.GetBytes(fileContent);
                    int iCount = EncryptedbInput.Length;

                    using (FileStream fs_target = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        fs_target.Write(EncryptedbInput, 0, iCount);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the same read, encrypt and rewrite steps as EncryptFileData on filePath.
        /// </summary>
        public static void EncryptFileDataUsingMailBoxManager(string filePath, string strMailDataFolder, string strEmail)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    while (SecureSignFunctions.CheckIfFileIsBeingUsed(filePath))
                    {
                    }

                    string fileContent = string.Empty;
                    using (FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] inputBytes = new byte[sourceStream.Length];
                        int length = (int)sourceStream.Length;
                        int offset = 0;
                        while (length > 0)
                        {
                            int read = sourceStream.Read(inputBytes, offset, length);
                            if (read == 0)
                                break;

                            offset += read;
                            length -= read;
                        }

                        fileContent = Encoding.UTF8.GetString(inputBytes, 0, inputBytes.Length);
                    }

                    fileContent = KSecure.SymmIOS.Encrypt(fileContent, KSecure.Constants.IOSEXCHANGE);
                    byte[] EncryptedbInput = System.Text.Encoding.UTF8.GetBytes(fileContent);
                    int iCount = EncryptedbInput.Length;

                    using (FileStream fs_target = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        fs_target.Write(EncryptedbInput, 0, iCount);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Resolves the host of an absolute URL to one address string. A host that is already an IP
        /// literal is returned without DNS, and a name with one address uses that address. With
        /// several addresses the first IPv4 one is taken, and if there is none the result is empty.
        /// A lookup failure also gives an empty string, but a string that is not an absolute URI
        /// throws from the Uri constructor before the try.
        /// </summary>
        public static string fnRecordIPForURL(string serverNameOrURL)
        {
            IPAddress ip = null;
            String strIP = "";

            Uri uriResult = new Uri(serverNameOrURL);

            string hostName = uriResult.DnsSafeHost;
            IPHostEntry hostEntry = null;
            IPAddress hostIP = null;
            try
            {

                // TryParse fills hostIP when the host is already an address, which is how a
                // literal skips the lookup.
                if (!IPAddress.TryParse(hostName, out hostIP))
                {

                    hostEntry = Dns.GetHostEntry(hostName);
                    if (hostEntry != null && hostEntry.AddressList != null && hostEntry.AddressList.Length > 0)
                    {
                        if (hostEntry.AddressList.Length == 1)
                        {
                            hostIP = hostEntry.AddressList[0];
                        }
                        else
                        {
                            foreach (var ipaddr in hostEntry.AddressList)
                            {
                                if (ipaddr.AddressFamily.Equals(System.Net.Sockets.AddressFamily.InterNetwork))
                                {
                                    hostIP = ipaddr;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even after a swallowed lookup error and copies whatever hostIP holds, which
                // is null unless the literal parse or the lookup set it.
                ip = hostIP;
            }

            if (ip != null)
                strIP = ip.ToString();

            return strIP;
        }

        /// <summary>
        /// Posts one fnExecuteCommand SOAP call and returns the raw response envelope as UTF-8
        /// text, with strXMLParameters encrypted and wrapped as in fnCaptureExceptionToLogs. Any
        /// failure, from encryption to the HTTP post, is logged through fnCaptureExceptionToLogs
        /// and replaced by a gwp envelope with result false, so the caller always gets a string.
        /// </summary>
        public static string fnCallWS(string strObjectName, string strCommand, string strXMLParameters)
        {
            string strResponse = "";

            try
            {
                strXMLParameters = "&lt;parameters&gt;" + KSecure.SymmIOS.Encrypt(strXMLParameters, KSecure.Constants.IOSEXCHANGE) + "&lt;/parameters&gt;";
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                bool validateSSL = true;
                string strValidateSSL = ConfigReader.ConfigReader.fnReadWebConfigData("validate_ssl", "");
                if (!string.IsNullOrEmpty(strValidateSSL))
                    Boolean.TryParse(strValidateSSL, out validateSSL);

                string strGWPWS = "https://gwp.quatefen.com/GWPService.asmx";
                if (!validateSSL)
                {
                    // Only the web service's own host is taken without a valid certificate.
                    ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                    {
                        // As in fnCaptureExceptionToLogs, the captured strGWPWS is read when the
                        // request runs, so the host let through is the gwp_url endpoint if one is
                        // set below.
                        return sslerror == System.Net.Security.SslPolicyErrors.None || (se is HttpWebRequest && ((HttpWebRequest)se).RequestUri.Authority == new Uri(strGWPWS).Authority);
                    };
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                    {
                        bool isValid = true;
                        if (sslerror != System.Net.Security.SslPolicyErrors.None)
                        {
                            fnCaptureInfoToLogs("SSL Certificate Error: " + sslerror.ToString());
                            isValid = false;
                        }
                        return isValid;
                    };
                }

                using (WebClient client = new WebClient())
                {
                    // check for custom gwp_url
                    string strURL = ConfigReader.ConfigReader.fnReadWebConfigData("gwp_url", "");
                    if (!string.IsNullOrEmpty(strURL))
                    {
                        if (!strURL.EndsWith("GWPService.asmx", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!strURL.EndsWith("/"))
                                strURL += "/";

                            strURL += "GWPService.asmx";
                        }

                        strGWPWS = strURL;
                    }

                    using (WebClient wc = new WebClient())
                    {
                        //check if proxy is set
                        string strProxyHost = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host", "");
                        if (!string.IsNullOrEmpty(strProxyHost))
                            wc.Proxy = new WebProxy(strProxyHost);

                        //Build SOAP Header to call webservice
                        wc.Headers.Add("SOAPAction", "\"https://gwp.quatefen.com/fnExecuteCommand\"");
                        wc.Headers.Add("Content-Type", "text/xml; charset=utf-8");

                        String soapString;
                        soapString = @"<?xml version=""1.0"" encoding=""utf-8""?>";
                        soapString += @"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">";
                        soapString += @"<soap:Body>";
                        soapString += @"<fnExecuteCommand xmlns=""https://gwp.quatefen.com"">";
                        soapString += @"<strObjectName>" + strObjectName + "</strObjectName>";
                        soapString += @"<strCommand>" + strCommand + "</strCommand>";
                        soapString += @"<strXMLParameters>" + strXMLParameters + "</strXMLParameters>";
                        soapString += @"</fnExecuteCommand>";
                        soapString += @"</soap:Body>";
                        soapString += @"</soap:Envelope>";

                        //Prepare the web request
                        Byte[] byteArray = Encoding.UTF8.GetBytes(soapString);
                        Byte[] bytesResult = wc.UploadData(strGWPWS, byteArray);

                        strResponse = Encoding.UTF8.GetString(bytesResult);
                    }
                }
            }
            catch (Exception ex)
            {
                strResponse = fnGenerateReturnXML("gwp", "false", "Error calling webservice.", "");
                fnCaptureExceptionToLogs("fnCallWS", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
            }

            return strResponse;
        }

        /// <summary>
        /// An instance method, unlike the rest of the class. It calls GET_APPLIANCE_VERSION at
        /// strURL without setting up TLS, a proxy or certificate checks itself. It returns true
        /// only when the decrypted online version is at least strVersionToCheck. Any error, a false
        /// result, or a version without exactly four dot-separated parts gives false.
        /// </summary>
        public bool fnVerifyHybridApplianceVersion(string strVersionToCheck, string strURL)
        {
            bool isValid = false;

            try
            {
                using (WebClient wc = new WebClient())
                {
                    //Build SOAP Header to call webservice
                    wc.Headers.Add("SOAPAction", "\"https://gwp.quatefen.com/fnExecuteCommand\"");
                    wc.Headers.Add("Content-Type", "text/xml; charset=utf-8");

                    String soapString;
                    soapString = @"<?xml version=""1.0"" encoding=""utf-8""?>";
                    soapString += @"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">";
                    soapString += @"<soap:Body>";
                    soapString += @"<fnExecuteCommand xmlns=""https://gwp.quatefen.com"">";
                    soapString += @"<strObjectName>CLIENT</strObjectName>";
                    soapString += @"<strCommand>GET_APPLIANCE_VERSION</strCommand>";
                    soapString += @"<strXMLParameters></strXMLParameters>";
                    soapString += @"</fnExecuteCommand>";
                    soapString += @"</soap:Body>";
                    soapString += @"</soap:Envelope>";

                    //Prepare the web request
                    Byte[] byteArray = Encoding.UTF8.GetBytes(soapString);
                    Byte[] bytesResult = wc.UploadData(strURL, byteArray);

                    string strResult = System.Text.Encoding.Default.GetString(bytesResult);

                    if (!string.IsNullOrEmpty(strResult) && strResult.Contains("fnExecuteCommandResponse"))
                    {
                        // The result is cut out between the first opening and closing
                        // fnExecuteCommandResult tags, and its &lt; and &gt; entities are restored
                        // so it parses as XML.
                        int iFrom = strResult.IndexOf("<fnExecuteCommandResult>") + "<fnExecuteCommandResult>".Length;
                        int iTo = strResult.IndexOf("</fnExecuteCommandResult>");
                        strResult = strResult.Substring(iFrom, iTo - iFrom);
                        strResult = strResult.Replace("&lt;", "<");
                        strResult = strResult.Replace("&gt;", ">");

                        bool bResp = false;
                        string strData = "";
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(strResult);
                        XmlNode nResult = xmlDoc.SelectSingleNode("//result");
                        if (nResult != null && nResult.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            bResp = true;
                            if (xmlDoc.SelectSingleNode("//data") != null)
                                strData = xmlDoc.SelectSingleNode("//data").InnerText;
                        }

                        if (bResp)
                        {
                            string strDeryptedData = "";
                            KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, out strDeryptedData);

                            // compare version
                            if (!string.IsNullOrEmpty(strDeryptedData))
                            {
                                string[] arrOnlineVersion = strDeryptedData.Split('.');
                                string[] arrLocalApplianceVersion = strVersionToCheck.Split('.');

                                if (arrOnlineVersion.Length == 4 && arrLocalApplianceVersion.Length == 4)
                                {
                                    int nMajor1 = Convert.ToInt32(arrOnlineVersion[0]);
                                    int nMinor1 = Convert.ToInt32(arrOnlineVersion[1]);
                                    int nBuild1 = Convert.ToInt32(arrOnlineVersion[2]);
                                    int nRevision1 = Convert.ToInt32(arrOnlineVersion[3]);

                                    int nMajor2 = Convert.ToInt32(arrLocalApplianceVersion[0]);
                                    int nMinor2 = Convert.ToInt32(arrLocalApplianceVersion[1]);
                                    int nBuild2 = Convert.ToInt32(arrLocalApplianceVersion[2]);
                                    int nRevision2 = Convert.ToInt32(arrLocalApplianceVersion[3]);

                                    if (nMajor1 != nMajor2)
                                        isValid = nMajor1 > nMajor2;
                                    else if (nMinor1 != nMinor2)
                                        isValid = nMinor1 > nMinor2;
                                    else if (nBuild1 != nBuild2)
                                        isValid = nBuild1 > nBuild2;
                                    else
                                        isValid = nRevision1 >= nRevision2;
                                }
                            }
                        }
                        else
                        {
                            isValid = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return isValid;
        }

        /// <summary>
        /// Returns at once and deletes the file from a pool task after sleeping the given number of
        /// minutes, counted from the call. The try here covers only scheduling the task, so a
        /// failed delete is not caught by it. Minute values above 35791 overflow the int
        /// millisecond count.
        /// </summary>
        public static void fnMarkForDelete(string strFileToDelete, int nMinutesToWaitBeforeDeleteFromModifiedDate = 0)
        {
            bool bDeleted = false;

            //MARK DELETE AFTER OPERATION COMPLETE
            try
            {
                Task.Run(() =>
                {
                    //WAIT UNTIL IT'S MARKED READY FOR DELETE WITH MODIFIED DATE
                    System.Threading.Thread.Sleep(nMinutesToWaitBeforeDeleteFromModifiedDate * 60 * 1000);

                    if (System.IO.File.Exists(strFileToDelete))
                        System.IO.File.Delete(strFileToDelete);
                    else
                        bDeleted = true;
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
