/*
 * Carries one user's license record: keys ID, email, Jid, public key, license details text and a
 * numeric status. The status starts at -12, and SetStatus maps text onto it, so the number
 * reflects the last recognised string.
 */
using System;

namespace KHelperFunctions
{
    public sealed class LockChatUserLicenseDetails
    {
        private long m_nKeysID;
        private string m_strEmail;
        private int m_nStatus;
        private string m_strJid;
        private string m_strPublicKey;
        private string m_strLicenseDetails;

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

        public int Status
        {
            get => m_nStatus;
            set => m_nStatus = value;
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

        public string LicenseDetails
        {
            get => m_strLicenseDetails;
            set => m_strLicenseDetails = value;
        }

        public LockChatUserLicenseDetails()
        {
            // Set to invalid values
            m_nKeysID = -1;
            m_strEmail = "";
            // -12 stays until SetStatus sees "Active" or "Inactive".
            m_nStatus = -12;
            m_strJid = "";
            m_strPublicKey = "";
            m_strLicenseDetails = "";
        }

        /// <summary>
        /// Matching ignores case, so "ACTIVE" gives 0 and "inactive" gives -3. Any other text keeps
        /// the current status, and a null argument throws NullReferenceException before either
        /// test.
        /// </summary>
        public void SetStatus(string strStatus)
        {
            if (strStatus.Equals("Active", StringComparison.OrdinalIgnoreCase))
            {
                m_nStatus = 0; // Active license
            }
            else if (strStatus.Equals("Inactive", StringComparison.OrdinalIgnoreCase))
            {
                m_nStatus = -3; // No license found or inactive
            }
        }
    }
}
