/*
 * Records one authoriser's part in a review request: their email, internal or external type,
 * decision status, acceptance time, a key and any rejection reason.
 * LockChatPlaybackReviewRequestBackend keeps a list of these and uses the latest
 * AuthoriserAcceptTime among them as the start of the review window.
 */
using MySql.Data.MySqlClient;
using System;

namespace KHelperFunctions
{
    public sealed class LockChatAuthoriserForReview
    {
        private string m_strEmail;                                              // Email address of authoriser
        private LockChatAuthoriserForReviewStatus m_objAuthoriserStatus;   // Authorisation result
        private LockChatReviewerType m_objAuthoriserType;                     // Authoriser type - External or Internal
        private DateTime m_dtAuthoriserAcceptTime;                              // Time of acceptance
        private string m_strLockChatkey;                                        // LockChat key for this authoriser
        private string m_strReasonForRejection;                                 // Reason for rejection

        public string Email
        {
            get => m_strEmail;
            set => m_strEmail = value;
        }

        public LockChatAuthoriserForReviewStatus AuthoriserStatus
        {
            get => m_objAuthoriserStatus;
            set => m_objAuthoriserStatus = value;
        }

        public LockChatReviewerType AuthoriserType
        {
            get => m_objAuthoriserType;
            set => m_objAuthoriserType = value;
        }

        public DateTime AuthoriserAcceptTime
        {
            get => m_dtAuthoriserAcceptTime;
            set => m_dtAuthoriserAcceptTime = value;
        }

        public string LockChatKey
        {
            get => m_strLockChatkey;
            set => m_strLockChatkey = value;
        }

        public string ReasonForRejection
        {
            get => m_strReasonForRejection;
            set => m_strReasonForRejection = value;
        }

        // Constructor
        public LockChatAuthoriserForReview()
        {
            m_strEmail = "";
            // Status and type start as INVALID, so an entry nobody has filled in can be told apart
            // from a real decision.
            m_objAuthoriserStatus = LockChatAuthoriserForReviewStatus.INVALID;
            m_objAuthoriserType = LockChatReviewerType.INVALID;
            // MinValue marks "not accepted yet". In the backend's maximum over acceptance times it
            // never outranks a real time, and if every entry still holds it the remaining time
            // comes out as zero.
            m_dtAuthoriserAcceptTime = DateTime.MinValue;
            m_strLockChatkey = "";
            m_strReasonForRejection = "";
        }
    }
}
