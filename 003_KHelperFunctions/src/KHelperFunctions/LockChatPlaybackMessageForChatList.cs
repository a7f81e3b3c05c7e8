using System;

namespace KHelperFunctions
{
    /// <summary>
    /// One recorded message for a playback chat list, holding the ciphertext for a single
    /// recipient.
    /// </summary>
    public sealed class LockChatPlaybackMessageForChatList
    {
        /// <summary>
        /// -1 means no message has been loaded.
        /// </summary>
        private long m_nRecordedMessageID;                  // Recorded message ID (or Task ID in message outbox)
        private string m_strMessageFrom;                    // From 
        private string m_strMessageTo;                      // To
        private string m_strMessage;                        // The encrypted message (base64 encoded) for this recipient
        private DateTime m_dtCreated;                       // Created (time and date) (in UTC)

        /// <summary>
        /// ReviewID links to the public keys needed to read Message, so it must travel with the
        /// row.
        /// </summary>
        private string m_strReviewID;                       // This is the review ID from the activity database. Use this to get the public keys
        private string m_strSessionID;                      // This is the session ID (if the user was using LockChat for thick or win client) 
        /// <summary>
        /// Only a hint; it does not decide how the message is handled.
        /// </summary>
        private bool m_bIsGroup;                            // This is just a hint to understand if it's a group message or not

        public long RecordedMessageID
        {
            get => m_nRecordedMessageID;
            set => m_nRecordedMessageID = value;
        }

        public string MessageFrom
        {
            get => m_strMessageFrom;
            set => m_strMessageFrom = value;
        }

        public string MessageTo
        {
            get => m_strMessageTo;
            set => m_strMessageTo = value;
        }

        public string Message
        {
            get => m_strMessage;
            set => m_strMessage = value;
        }

        public DateTime Created
        {
            get => m_dtCreated;
            set => m_dtCreated = value;
        }

        public string ReviewID
        {
            get => m_strReviewID;
            set => m_strReviewID = value;
        }

        public string SessionID
        {
            get => m_strSessionID;
            set => m_strSessionID = value;
        }

        public bool IsGroup
        {
            get => m_bIsGroup;
            set => m_bIsGroup = value;
        }

        // Constructor
        public LockChatPlaybackMessageForChatList()
        {
            m_nRecordedMessageID = -1;
            m_strMessageFrom = "";
            m_strMessageTo = "";
            m_strMessage = "";
            m_dtCreated = DateTime.MinValue;
            m_strReviewID = "";
            m_strSessionID = "";
            m_bIsGroup = false;
        }
    }
}
