/*
 * Describes a reviewer on a request, serialized by Newtonsoft under short keys: r_id, e, j, s, t
 * and pk. No enum converter is attached here, so Newtonsoft's default writes the status and type
 * as numbers. The constructor sets the strings to empty and both enums to INVALID.
 */
using Newtonsoft.Json;

namespace KHelperFunctions
{
    public sealed class LockChatReviewer
    {
        private string m_strRequestID;
        private string m_strEmail;
        private string m_strJid;
        private LockChatReviewerStatus m_objLockChatReviewerStatus;
        private LockChatReviewerType m_objLockChatReviewerType;
        private string m_strPublicKey;

        [JsonProperty(PropertyName = "r_id")]
        public string RequestID { get => m_strRequestID; set => m_strRequestID = value; }

        [JsonProperty(PropertyName = "e")]
        public string Email { get => m_strEmail; set => m_strEmail = value; }

        [JsonProperty(PropertyName = "j")]
        public string Jid { get => m_strJid; set => m_strJid = value; }

        [JsonProperty(PropertyName = "s")]
        public LockChatReviewerStatus LockChatReviewerStatus { get => m_objLockChatReviewerStatus; set => m_objLockChatReviewerStatus = value; }

        [JsonProperty(PropertyName = "t")]
        public LockChatReviewerType LockChatReviewerType { get => m_objLockChatReviewerType; set => m_objLockChatReviewerType = value; }

        [JsonProperty(PropertyName = "pk")]
        public string PublicKey { get => m_strPublicKey; set => m_strPublicKey = value; }

        public LockChatReviewer()
        {
            m_strRequestID = "";
            m_strEmail = "";
            m_strJid = "";
            // The namespace prefix makes these refer to the enum types rather than to the
            // properties of the same names.
            m_objLockChatReviewerStatus = KHelperFunctions.LockChatReviewerStatus.INVALID;
            m_objLockChatReviewerType = KHelperFunctions.LockChatReviewerType.INVALID;
            m_strPublicKey = "";
        }
    }
}
