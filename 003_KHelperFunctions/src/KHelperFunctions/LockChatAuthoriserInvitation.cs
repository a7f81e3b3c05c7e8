/*
 * Carries one authoriser invitation: its own ID, the KeysID it belongs to, the invitee email, the
 * request ID, and created, modified and expiration times.
 */
using MySql.Data.MySqlClient;
using System;

namespace KHelperFunctions
{
    public sealed class LockChatAuthoriserInvitation
    {
        /// <summary>
        /// No constructor sets defaults, so the strings start as null, the IDs at 0 and every
        /// DateTime at DateTime.MinValue. Sibling classes use empty strings and -1 instead.
        /// </summary>
        private long m_nLockChatAuthoriserInvitationID;
        private long m_nKeysID; 
        private string m_strEmail;
        private string m_strRequestID;
        private DateTime m_dtCreated;
        private DateTime m_dtModified;
        private DateTime m_dtExpiration;

        public long LockChatAuthoriserInvitationID
        {
            get => m_nLockChatAuthoriserInvitationID;
            set => m_nLockChatAuthoriserInvitationID = value;
        }

        public long KeysID
        {
            get => m_nKeysID;
            set => m_nKeysID = value;
        }

        public string Email
        {
            get => m_strEmail;
            set => m_strEmail = value;
        }

        public string RequestID
        {
            get => m_strRequestID;
            set => m_strRequestID = value;
        }

        public DateTime Created
        {
            get => m_dtCreated;
            set => m_dtCreated = value;
        }

        public DateTime Modified
        {
            get => m_dtModified;
            set => m_dtModified = value;
        }

        public DateTime Expiration
        {
            get => m_dtExpiration;
            set => m_dtExpiration = value;
        }
    }
}
