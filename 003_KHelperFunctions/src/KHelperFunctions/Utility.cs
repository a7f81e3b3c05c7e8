using System.IO;
using System.Text.RegularExpressions;

namespace KHelperFunctions
{
    public static class Utility
    {
        /// <summary>
        /// Creates the folder when it is missing.
        /// </summary>
        public static void fnCheckDirectory(string strPath)
        {
            if (!Directory.Exists(strPath))
                Directory.CreateDirectory(strPath);
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// True for one address of the form local@domain.tld, without spaces.
        /// </summary>
        public static bool ValidateEmail(this string strEmail)
        {
            return strEmail != null && Regex.IsMatch(strEmail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static string fnConvertToBase64(this string strData)
        {
            return KHelper.fnConvertToBase64ForUTF8(strData);
        }
    }
}
