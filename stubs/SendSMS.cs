// Stand-in for the SMS gateway client: the gateway can't be had here, so each message is recorded
// as one line "number<TAB>platform<TAB>text" in sms.txt in the folder named by the appSetting
// "smsfolder".
using System;
using System.Configuration;
using System.IO;

namespace KHelperFunctions
{
    public static class SendSMS
    {
        public static bool sendSMS_for2FA(string strNumber, string strText)
        {
            string strMessage;
            return sendSMS_for2FA_2(strNumber, strText, "", out strMessage);
        }

        public static bool sendSMS_for2FA_2(string strNumber, string strText, string strPlatform, out string strMessage)
        {
            if (string.IsNullOrEmpty(strNumber) || string.IsNullOrEmpty(strText))
            {
                strMessage = "Number and text are required.";
                return false;
            }
            try
            {
                string strFolder = ConfigurationManager.AppSettings["smsfolder"] ?? "";
                Directory.CreateDirectory(strFolder);
                lock (typeof(SendSMS))
                    File.AppendAllText(Path.Combine(strFolder, "sms.txt"), strNumber + "\t" + strPlatform + "\t" + strText.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                strMessage = "Sent";
                return true;
            }
            catch (Exception ex)
            {
                strMessage = ex.Message;
                return false;
            }
        }
    }
}
