// Stand-in for the outside KSecure library: AES encryption keyed by the given string (a random IV
// is stored in front of the cipher text), and hashing by algorithm name.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    public static class Constants
    {
        public static string IOSEXCHANGE = "ios-exchange-key";
    }

    public static class SymmIOS
    {
        private static Aes fnCreateAes(string strKey)
        {
            Aes objAes = Aes.Create();
            using (SHA256 objSha = SHA256.Create())
                objAes.Key = objSha.ComputeHash(Encoding.UTF8.GetBytes(strKey ?? ""));
            return objAes;
        }

        public static byte[] Encrypt(byte[] arrPlain, string strKey)
        {
            using (Aes objAes = fnCreateAes(strKey))
            using (MemoryStream ms = new MemoryStream())
            {
                objAes.GenerateIV();
                ms.Write(objAes.IV, 0, objAes.IV.Length);
                using (CryptoStream cs = new CryptoStream(ms, objAes.CreateEncryptor(), CryptoStreamMode.Write))
                    cs.Write(arrPlain, 0, arrPlain.Length);
                return ms.ToArray();
            }
        }

        public static bool Decrypt(byte[] arrCipher, string strKey, out byte[] arrPlain)
        {
            arrPlain = null;
            try
            {
                using (Aes objAes = fnCreateAes(strKey))
                {
                    byte[] arrIV = new byte[16];
                    Array.Copy(arrCipher, arrIV, 16);
                    using (ICryptoTransform objDecryptor = objAes.CreateDecryptor(objAes.Key, arrIV))
                        arrPlain = objDecryptor.TransformFinalBlock(arrCipher, 16, arrCipher.Length - 16);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string Encrypt(string strPlain, string strKey)
        {
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(strPlain ?? ""), strKey));
        }

        /// <summary>False, with "" out, when the text is not cipher text made with this key.</summary>
        public static bool Decrypt(string strCipher, string strKey, out string strPlain)
        {
            strPlain = "";
            byte[] arrPlain;
            try
            {
                if (!Decrypt(Convert.FromBase64String(strCipher), strKey, out arrPlain))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            strPlain = Encoding.UTF8.GetString(arrPlain);
            return true;
        }
    }

    public static class SimpleHash
    {
        /// <summary>Base64 of the named hash of the text; with bSalt a random salt is hashed in and appended.</summary>
        public static string ComputeHash(string strText, string strAlgorithm, bool bSalt)
        {
            byte[] arrSalt = new byte[bSalt ? 8 : 0];
            if (bSalt)
                using (RandomNumberGenerator objRng = RandomNumberGenerator.Create())
                    objRng.GetBytes(arrSalt);
            byte[] arrText = Encoding.UTF8.GetBytes(strText ?? "");
            byte[] arrInput = new byte[arrText.Length + arrSalt.Length];
            arrText.CopyTo(arrInput, 0);
            arrSalt.CopyTo(arrInput, arrText.Length);
            using (HashAlgorithm objHash = HashAlgorithm.Create(strAlgorithm))
            {
                byte[] arrHash = objHash.ComputeHash(arrInput);
                byte[] arrResult = new byte[arrHash.Length + arrSalt.Length];
                arrHash.CopyTo(arrResult, 0);
                arrSalt.CopyTo(arrResult, arrHash.Length);
                return Convert.ToBase64String(arrResult);
            }
        }
    }
}
