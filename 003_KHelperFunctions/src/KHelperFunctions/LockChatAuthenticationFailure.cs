/*
 * Counts failed authentications and keeps the time of the next allowed attempt. CanAuthenticate
 * checks only the count against a limit the caller passes in; NextAuthentication is not consulted.
 */
using System;

namespace KHelperFunctions
{
    public sealed class LockChatAuthenticationFailure
    {
        private short m_nAuthenticationFailureCount;
        public short AuthenticationFailureCount { get { return m_nAuthenticationFailureCount; } set { m_nAuthenticationFailureCount = value; } }

        private DateTime m_dtNextAuthentication;
        public DateTime NextAuthentication { get { return m_dtNextAuthentication; } set { m_dtNextAuthentication = value; } }

        public LockChatAuthenticationFailure()
        {
            m_nAuthenticationFailureCount = 0;
            m_dtNextAuthentication = DateTime.MinValue;
        }

        public LockChatAuthenticationFailure(short nAuthenticationFailureCount, DateTime dtNextAuthentication) : this()
        {
            m_nAuthenticationFailureCount = nAuthenticationFailureCount;
            m_dtNextAuthentication = dtNextAuthentication;
        }

        public bool CanAuthenticate(int nAuthenticationRetryCount)
        {
            // With a limit of 3, a count of 2 passes and a count of 3 fails. With a limit of 0,
            // even a fresh record with count 0 is refused.
            if (m_nAuthenticationFailureCount >= nAuthenticationRetryCount)
                return false;

            return true;
        }
    }
}
