/*
 * Carries a user's identity record: corporate and keys IDs, email, Jid, public key, group
 * memberships and a previous status string. The constructor fills every field, so no property
 * returns null until a caller assigns one.
 */
namespace KHelperFunctions
{
    public sealed class LockChatIdentityStatus
    {
        private long m_nCorporateID;
        private long m_nKeysID;
        private string m_strEmail;
        private string m_strJid;
        private string m_strPublicKey;
        /// <summary>
        /// An empty string means no groups; two groups read like 12|40.
        /// </summary>
        private string m_strUserGroups;           // Pipe separated list of UserGroupDistributionID
        private string m_strOldStatus;            // Old status

        public long CorporateID
        {
            get => m_nCorporateID;
            set => m_nCorporateID = value;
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

        public string Jid
        {
            get => m_strJid;
            set => m_strJid = value;
        }

        public string PublicKey
        {
            get => m_strPublicKey;
            set => m_strPublicKey = value;
        }

        public string UserGroups
        {
            get => m_strUserGroups;
            set => m_strUserGroups = value;
        }

        public string OldStatus
        {
            get => m_strOldStatus;
            set => m_strOldStatus = value;
        }

        public LockChatIdentityStatus()
        {
            // Set to invalid values
            m_nCorporateID = -1;
            // -1 marks both IDs as unset; 0 is not used for that.
            m_nKeysID = -1;
            m_strEmail = "";
            m_strJid = "";
            m_strPublicKey = "";
            m_strUserGroups = "";
            m_strOldStatus = "";
        }
    }
}
