/*
 * Builds the shared fixtures for the LockChat tests. WriteConfig writes an appliance
 * QuatefenConfig.xml whose lockchat section points at a local chat server, a REST base and MariaDB
 * schemas, and whose gss section names the test GSS folder. Gxk secures a byte buffer in a GXK for
 * a list of users and returns it as Base64. KeyPair makes fresh RSA XML key pairs to give those
 * users.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GXK;
using KHelperFunctions;
using QuatefenCore;

namespace Backend.Tests
{
    /// <summary>The appliance's QuatefenConfig.xml for the LockChat tests, pointing at the test MariaDB.</summary>
    internal static class LockChatSetup
    {
        /// <summary>
        /// Folder written into gss/gssfolderpath; the tests expect the LockChat media, message,
        /// audit and key folders under it.
        /// </summary>
        public const string GssFolder = TestPaths.Root + "/lcgss";
        public const string RestBase = "localhost:19091/plugins/restapi/v1/";

        /// <summary>
        /// Overwrites any existing config on each call, so every caller starts from the same
        /// settings.
        /// </summary>
        public static void WriteConfig()
        {
            // Created first because File.WriteAllText does not create missing directories.
            Directory.CreateDirectory(TestPaths.ApplianceFolder);
            // Most values go through fnBase64, but password is written as plain text and
            // db_password is encrypted with SymmIOS under IOSEXCHANGE; the main and audit schemas
            // share one database, and the OpenFire schema is separate.
            string strConfig = "<?xml version=\"1.0\" encoding=\"utf-8\"?><quatefen_config><lockchat>" +
                fnBase64("server", "chat.test.local:5222") + fnBase64("username", "admin") + "<password>adminpass</password>" + fnBase64("resturl", RestBase) +
                fnBase64("db_server", "127.0.0.1") + fnBase64("db_username", "backend") +
                "<db_password>" + KSecure.SymmIOS.Encrypt("backend", KSecure.Constants.IOSEXCHANGE) + "</db_password>" +
                fnBase64("lc_db_name", "backend_test") + fnBase64("audits_db_name", "backend_test") + fnBase64("of_db_name", "backend_openfire") +
                "</lockchat><gss><gssfolderpath>" + GssFolder + "</gssfolderpath></gss></quatefen_config>";
            File.WriteAllText(Path.Combine(TestPaths.ApplianceFolder, "QuatefenConfig.xml"), strConfig);
        }

        /// <summary>
        /// Wraps the value, converted to Base64 from its UTF-8 bytes, in an element named by the
        /// key; the key is not escaped, so it must be a valid element name.
        /// </summary>
        private static string fnBase64(string strKey, string strValue)
        {
            return "<" + strKey + ">" + KHelper.fnConvertToBase64ForUTF8(strValue) + "</" + strKey + ">";
        }

        /// <summary>A GXK secured for the users (the first is the owner), as Base64.</summary>
        public static string Gxk(byte[] arrData, params KeyValuePair<string, string>[] arrUsersWithPublicKeys)
        {
            // One NORMAL document named data carries InputData.
            GXKFile objGxk = new GXKFile { InputData = arrData };
            objGxk.fnAddDocument(new SecuredDocument { Type = GXKFILETYPE.NORMAL, Name = "data" });
            // Users are added in array order and only index 0 is flagged Owner, so the owner's
            // pair must come first.
            for (int i = 0; i < arrUsersWithPublicKeys.Length; i++)
                objGxk.fnAddUser(new QuatefenUser { EmailId = arrUsersWithPublicKeys[i].Key, AsymmKey = arrUsersWithPublicKeys[i].Value, Owner = i == 0 });
            // Runs after the document and every user are added; the secured result is then read
            // from OutputData.
            objGxk.fnSecureBuffer();
            return System.Convert.ToBase64String(objGxk.OutputData);
        }

        /// <summary>A new RSA key pair as XML (private, public).</summary>
        public static KeyValuePair<string, string> KeyPair()
        {
            // A 1024-bit key; ToXmlString(true) includes the private parameters and false only the
            // public ones, so Key is private and Value is public.
            using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider(1024))
                return new KeyValuePair<string, string>(objRsa.ToXmlString(true), objRsa.ToXmlString(false));
        }
    }
}
