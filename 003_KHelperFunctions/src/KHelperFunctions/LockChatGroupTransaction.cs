/*
 * Serializable record of one group action: its task type, who performed it (name and JID), who it
 * affected (name and JID), and when. There is no constructor, so the strings start null, Timestamp
 * starts at DateTime.MinValue and the type starts at the enum default.
 */
using System;

namespace KHelperFunctions
{
    [Serializable]
    public sealed class LockChatGroupTransaction
    {
        private LockChatTaskType m_objGroupTransactionType;
        public LockChatTaskType GroupTransactionType { get { return m_objGroupTransactionType; } set { m_objGroupTransactionType = value; } }

        private string m_strTransactionBy;
        public string TransactionBy { get { return m_strTransactionBy; } set { m_strTransactionBy = value; } }

        private string m_strTransactionByJID;
        public string TransactionByJID { get { return m_strTransactionByJID; } set { m_strTransactionByJID = value; } }

        private string m_strAffectedIdentity;
        public string AffectedIdentity { get { return m_strAffectedIdentity; } set { m_strAffectedIdentity = value; } }

        private string m_strAffectedIdentityJID;
        public string AffectedIdentityJID { get { return m_strAffectedIdentityJID; } set { m_strAffectedIdentityJID = value; } }

        private DateTime m_dtTimestamp;
        public DateTime Timestamp { get { return m_dtTimestamp; } set { m_dtTimestamp = value; } }

        public override string ToString()
        {
            try
            {
                // Uses the names only, not the JIDs; for example "ADD_MEMBERS by A for B on
                // <timestamp>". Null names format as empty text.
                return string.Format("{0} by {1} for {2} on {3}", m_objGroupTransactionType, m_strTransactionBy, m_strAffectedIdentity, m_dtTimestamp);
            }
            catch (Exception)
            {
                return base.ToString();
            }
        }
    }
}
