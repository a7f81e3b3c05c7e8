/*
 * Describes one contact row in a review's chat list, including a display string for its last
 * message time. SetLastMessageTimestamp must run before LastMessageDateAsString is read, because
 * that property has no setter and is otherwise empty. The method shifts the stored date by a
 * client offset in minutes, then picks a time, "Yesterday" or a date string.
 */
using System;
using System.Reflection;

namespace KHelperFunctions
{
    public sealed class LockChatReviewContact
    {
        private string m_strReviewID;
        private string m_strContactID;
        private string m_strContactName;
        private DateTime m_dtLastMessageDate;
        private string m_strLastMessage;
        private string m_strLastMessageSender;
        private bool m_bIsGroup;
        private string m_strLastMessageDateAsString;

        public string ReviewID { get => m_strReviewID; set => m_strReviewID = value; }
        public string ContactID { get => m_strContactID; set => m_strContactID = value; }
        public string ContactName { get => m_strContactName; set => m_strContactName = value; }
        public DateTime LastMessageDate { get => m_dtLastMessageDate; set => m_dtLastMessageDate = value; }
        public string LastMessage { get => m_strLastMessage; set => m_strLastMessage = value; }
        public string LastMessageSender { get => m_strLastMessageSender; set => m_strLastMessageSender = value; }
        public bool IsGroup { get => m_bIsGroup; set => m_bIsGroup = value; }
        public string LastMessageDateAsString { get => m_strLastMessageDateAsString; }

        public LockChatReviewContact()
        {
            m_strReviewID = "";
            m_strContactID = "";
            m_strContactName = "";
            m_dtLastMessageDate = DateTime.MinValue;
            m_strLastMessage = "";
            m_strLastMessageSender = "";
            m_bIsGroup = false;
            m_strLastMessageDateAsString = "";
        }

        public void SetLastMessageTimestamp(string strTimezoneOffset)
        {
            try
            {
                // A missing or non-numeric offset leaves nTimeZoneOffset at 0, so the stored date
                // is used unchanged.
                int.TryParse(strTimezoneOffset, out int nTimeZoneOffset);
                // The offset is subtracted: "-60" adds 60 minutes, so 22:30 becomes 23:30, while
                // "120" takes two hours off.
                DateTime dtLocalTime = m_dtLastMessageDate.AddMinutes(-1 * nTimeZoneOffset);

                // Today and yesterday are judged against the server's local date, and the time and
                // date strings follow the current culture.
                if (dtLocalTime.Date.Equals(DateTime.Now.Date))
                {
                    m_strLastMessageDateAsString = dtLocalTime.ToShortTimeString();
                }
                else if (dtLocalTime.Date.Equals(DateTime.Now.Date.AddDays(-1)))
                {
                    m_strLastMessageDateAsString = "Yesterday";
                }
                else
                {
                    m_strLastMessageDateAsString = dtLocalTime.ToShortDateString();
                }
            }
            catch (Exception ex)
            {
                // Failures go to KHelper.fnCaptureExceptionToLogs with the method's signature
                // text, and the display string keeps its earlier value.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
        }
    }
}
