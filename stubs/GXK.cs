// Stand-in for the maker's GXK container library. A container is this stand-in's own XML layout:
// the owner, each user with the AES key wrapped for the user's RSA public key (OAEP), the
// documents' names, and the data encrypted with that AES key. Calls return 0 on success; anything
// else sets Error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using QuatefenCore;

namespace GXK
{
    public class QuatefenUser
    {
        public string EmailId { get; set; } = "";
        /// <summary>The user's RSA key as XML: the public key to secure for.</summary>
        public string AsymmKey { get; set; } = "";
        public bool Owner { get; set; }
    }

    public class GXKFile
    {
        private readonly List<SecuredDocument> m_lstDocuments = new List<SecuredDocument>();
        private readonly Dictionary<string, byte[]> m_dicWrappedKeys = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private byte[] m_arrIV;
        private byte[] m_arrCipher;

        public byte[] InputData { get; set; }
        public byte[] OutputData { get; private set; }
        public List<QuatefenUser> Users { get; } = new List<QuatefenUser>();
        public string Owner { get; private set; } = "";
        public bool YotiVerifyRecipients { get; set; }
        public string YotiReceipt { get; set; } = "";
        public string Error { get; private set; } = "";

        public void fnAddUser(QuatefenUser user)
        {
            Users.Add(user);
        }

        public void fnAddDocument(SecuredDocument document)
        {
            m_lstDocuments.Add(document);
        }

        public QuatefenUser fnGetUserAt(int nIndex)
        {
            return Users[nIndex];
        }

        public SecuredDocument fnGetDocumentAt(int nIndex)
        {
            return m_lstDocuments[nIndex];
        }

        /// <summary>Encrypts InputData for every user into OutputData.</summary>
        public int fnSecureBuffer()
        {
            return fnRun(() =>
            {
                if (InputData == null || Users.Count == 0)
                    throw new InvalidOperationException("Nothing to secure or no users.");
                XmlDocument objDoc = new XmlDocument();
                XmlElement objRoot = objDoc.CreateElement("gxk");
                objDoc.AppendChild(objRoot);
                using (Aes objAes = Aes.Create())
                {
                    foreach (QuatefenUser objUser in Users)
                    {
                        if (objUser.Owner)
                            Owner = objUser.EmailId;
                        using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider())
                        {
                            objRsa.FromXmlString(objUser.AsymmKey);
                            XmlElement objUserNode = fnAppend(objRoot, "user", Convert.ToBase64String(objRsa.Encrypt(objAes.Key, true)));
                            objUserNode.SetAttribute("email", objUser.EmailId);
                            objUserNode.SetAttribute("owner", objUser.Owner.ToString());
                        }
                    }
                    foreach (SecuredDocument objDocument in m_lstDocuments)
                        fnAppend(objRoot, "document", objDocument.Name).SetAttribute("type", objDocument.Type.ToString());
                    fnAppend(objRoot, "yotiverify", YotiVerifyRecipients.ToString());
                    fnAppend(objRoot, "yotireceipt", YotiReceipt);
                    fnAppend(objRoot, "iv", Convert.ToBase64String(objAes.IV));
                    using (ICryptoTransform objEncryptor = objAes.CreateEncryptor())
                        fnAppend(objRoot, "data", Convert.ToBase64String(objEncryptor.TransformFinalBlock(InputData, 0, InputData.Length)));
                }
                OutputData = Encoding.UTF8.GetBytes(objDoc.OuterXml);
            });
        }

        /// <summary>Reads the container in InputData: users, owner and documents.</summary>
        public int fnLoadGXKFromBuffer()
        {
            return fnRun(() =>
            {
                XmlDocument objDoc = new XmlDocument();
                objDoc.LoadXml(Encoding.UTF8.GetString(InputData));
                Users.Clear();
                m_lstDocuments.Clear();
                m_dicWrappedKeys.Clear();
                Owner = "";
                foreach (XmlElement objUserNode in objDoc.SelectNodes("/gxk/user"))
                {
                    QuatefenUser objUser = new QuatefenUser { EmailId = objUserNode.GetAttribute("email"), Owner = bool.Parse(objUserNode.GetAttribute("owner")) };
                    Users.Add(objUser);
                    m_dicWrappedKeys[objUser.EmailId] = Convert.FromBase64String(objUserNode.InnerText);
                    if (objUser.Owner)
                        Owner = objUser.EmailId;
                }
                foreach (XmlElement objDocumentNode in objDoc.SelectNodes("/gxk/document"))
                    m_lstDocuments.Add(new SecuredDocument { Name = objDocumentNode.InnerText, Type = (GXKFILETYPE)Enum.Parse(typeof(GXKFILETYPE), objDocumentNode.GetAttribute("type")) });
                YotiVerifyRecipients = bool.Parse(objDoc.SelectSingleNode("/gxk/yotiverify").InnerText);
                YotiReceipt = objDoc.SelectSingleNode("/gxk/yotireceipt").InnerText;
                m_arrIV = Convert.FromBase64String(objDoc.SelectSingleNode("/gxk/iv").InnerText);
                m_arrCipher = Convert.FromBase64String(objDoc.SelectSingleNode("/gxk/data").InnerText);
            });
        }

        public int fnLoadGXK(string strPath)
        {
            try
            {
                InputData = File.ReadAllBytes(strPath);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return 1;
            }
            return fnLoadGXKFromBuffer();
        }

        /// <summary>Decrypts the container in InputData for the user with the user's RSA private key (XML) into OutputData.</summary>
        public int fnRestoreFromBuffer(string strUser, string strPrivateKeyXml)
        {
            int nResult = fnLoadGXKFromBuffer();
            if (nResult != 0)
                return nResult;
            return fnRun(() =>
            {
                byte[] arrWrappedKey;
                if (!m_dicWrappedKeys.TryGetValue(strUser ?? "", out arrWrappedKey))
                    throw new InvalidOperationException("The user " + strUser + " is not in the container.");
                using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider())
                using (Aes objAes = Aes.Create())
                {
                    objRsa.FromXmlString(strPrivateKeyXml);
                    using (ICryptoTransform objDecryptor = objAes.CreateDecryptor(objRsa.Decrypt(arrWrappedKey, true), m_arrIV))
                        OutputData = objDecryptor.TransformFinalBlock(m_arrCipher, 0, m_arrCipher.Length);
                }
            });
        }

        private int fnRun(Action fnWork)
        {
            Error = "";
            try
            {
                fnWork();
                return 0;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return 1;
            }
        }

        private static XmlElement fnAppend(XmlElement objParent, string strName, string strText)
        {
            XmlElement objNode = objParent.OwnerDocument.CreateElement(strName);
            objNode.InnerText = strText ?? "";
            objParent.AppendChild(objNode);
            return objNode;
        }
    }
}
