using System.IO;

namespace KHelperFunctions
{
    public static class SecureSignFunctions
    {
        /// <summary>
        /// True while another handle keeps the file from being opened exclusively.
        /// </summary>
        public static bool CheckIfFileIsBeingUsed(string strFilePath)
        {
            try
            {
                using (new FileStream(strFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }
    }
}
