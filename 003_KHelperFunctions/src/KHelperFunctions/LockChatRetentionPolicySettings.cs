/*
 * Groups the retention limits for recorded messages and for attachments, an expiration offset and
 * a user key; nothing here interprets their units.
 */
namespace KHelperFunctions
{
    public sealed class LockChatRetentionPolicySettings
    {
        private int m_nRetentionForRecordedMessages;            // Set to zero if nothing is set
        private int m_nRetentionForAttachments;                 // Set to zero if nothing is set
        private int m_nOffsetExpiration;
        private string m_strLockChatUserKey;

        public int RetentionForRecordedMessages
        {
            get => m_nRetentionForRecordedMessages;
            set => m_nRetentionForRecordedMessages = value;
        }

        public int RetentionForAttachments
        {
            get => m_nRetentionForAttachments;
            set => m_nRetentionForAttachments = value;
        }

        public int OffsetExpiration
        {
            get => m_nOffsetExpiration;
            set => m_nOffsetExpiration = value;
        }

        public string LockChatUserKey
        {
            get => m_strLockChatUserKey;
            set => m_strLockChatUserKey = value;
        }

        /// <summary>
        /// All three numbers start at zero and the key empty, so a new instance follows the
        /// zero-means-unset convention noted on the retention fields.
        /// </summary>
        public LockChatRetentionPolicySettings()
        {
            m_nRetentionForRecordedMessages = 0;
            m_nRetentionForAttachments = 0;
            m_nOffsetExpiration = 0;
            m_strLockChatUserKey = "";
        }
    }
}
