/*
 * Tracks one OTP request for an identity: the code, the counts and times of send retries and
 * verification attempts, the next allowed times, and the block and error flags. fnCanSendOTP and
 * fnCanVerifyOTP decide whether an action may proceed. When one is refused, the matching
 * fnGetReturnValue method builds the XML reply for the client through KHelper.fnGenerateReturnXML.
 * All time checks compare against DateTime.UtcNow, so NextRetry and NextVerification must hold UTC
 * times.
 */
using System;

namespace KHelperFunctions
{
    public sealed class LockChatOtpTransaction
    {
        private long m_nTransactionID;
        public long TransactionID { get { return m_nTransactionID; } set { m_nTransactionID = value; } }

        private string m_strIdentity;
        public string Identity { get { return m_strIdentity; } set { m_strIdentity = value; } }

        private string m_strOtp;
        public string Otp { get { return m_strOtp; } set { m_strOtp = value; } }

        private DateTime m_dtTransactionTimestamp;
        public DateTime Timestamp { get { return m_dtTransactionTimestamp; } set { m_dtTransactionTimestamp = value; } }

        private DateTime m_dtLastRetryAt;
        public DateTime LastRetryAt { get { return m_dtLastRetryAt; } set { m_dtLastRetryAt = value; } }

        private int m_nRetryCount;
        public int RetryCount { get { return m_nRetryCount; } set { m_nRetryCount = value; } }

        private DateTime m_dtLastVerificationAttemptAt;
        public DateTime LastVerificationAttemptAt { get { return m_dtLastVerificationAttemptAt; } set { m_dtLastVerificationAttemptAt = value; } }

        private int m_nVerificationCount;
        public int VerificationCount { get { return m_nVerificationCount; } set { m_nVerificationCount = value; } }

        private string m_strTemporaryToken;
        public string TemporaryToken { get { return m_strTemporaryToken; } set { m_strTemporaryToken = value; } }

        private string m_strDeviceID;
        public string DeviceID { get { return m_strDeviceID; } set { m_strDeviceID = value; } }

        private string m_strPublicIP;
        public string PublicIP { get { return m_strPublicIP; } set { m_strPublicIP = value; } }

        private bool m_bIsDeleted;
        public bool IsDeleted { get { return m_bIsDeleted; } set { m_bIsDeleted = value; } }

        private bool m_bError;
        public bool Error { get { return m_bError; } set { m_bError = value; } }

        private DateTime m_dtNextRetry;
        public DateTime NextRetry { get { return m_dtNextRetry; } set { m_dtNextRetry = value; } }

        private DateTime m_dtNextVerification;
        public DateTime NextVerification { get { return m_dtNextVerification; } set { m_dtNextVerification = value; } }

        private bool m_bIsRequestorBlocked;
        public bool IsRequestorBlocked { get { return m_bIsRequestorBlocked; } set { m_bIsRequestorBlocked = value; } }

        public LockChatOtpTransaction()
        {
            m_nTransactionID = -1;
            m_strIdentity = "";
            m_strOtp = "";
            m_dtTransactionTimestamp = DateTime.MinValue;
            m_dtLastRetryAt = DateTime.MinValue;
            m_nRetryCount = 0;
            m_dtLastVerificationAttemptAt = DateTime.MinValue;
            m_nVerificationCount = 0;
            m_strTemporaryToken = "";
            m_strDeviceID = "";
            m_strPublicIP = "";
            m_bIsDeleted = false;
            m_bError = false;
            // Starting both at the current UTC time lets a fresh transaction send and verify at
            // once, because neither time is in the future and neither equals MinValue.
            m_dtNextRetry = DateTime.UtcNow;
            m_dtNextVerification = DateTime.UtcNow;
            m_bIsRequestorBlocked = false;
        }

        /// <summary>
        /// Checks run in order: block flag, then the error flag or a NextRetry of MinValue, then a
        /// NextRetry still in the future. For example, a NextRetry 30 seconds ahead gives false,
        /// and one now or in the past gives true.
        /// </summary>
        public bool fnCanSendOTP()
        {
            if (IsRequestorBlocked)
                return false;

            if (Error || NextRetry == DateTime.MinValue)
                return false;

            if (NextRetry > DateTime.UtcNow)
                return false;

            return true;
        }

        /// <summary>
        /// Unlike sending, verification ignores IsRequestorBlocked.
        /// </summary>
        public bool fnCanVerifyOTP()
        {
            if (Error || NextVerification == DateTime.MinValue)
                return false;

            if (NextVerification > DateTime.UtcNow)
                return false;

            return true;
        }

        public string fnGetReturnValueForClientForSendingOTP(string strReason)
        {
            // Code "2" is the fallback reply, returned for the error and MinValue cases that are
            // not matched below.
            string strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "2", "");

            if (IsRequestorBlocked)
            {
                // The reason is only read when the requestor is blocked; a null reason then throws
                // NullReferenceException. The comparison ignores case.
                if (strReason.Equals("FORGOT_PASSWORD", StringComparison.OrdinalIgnoreCase))
                {
                    strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "5", "");
                }
                else
                {
                    strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "8", "");
                }
            }
            else if (NextRetry > DateTime.UtcNow)
            {
                // The time is written with hundredths of a second after a colon, not a dot.
                strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "3", "<parameters><next_retry>" + NextRetry.ToString("yyyy-MM-dd HH:mm:ss:ff") + "</next_retry></parameters>");
            }

            return strRetVal;
        }

        public string fnGetReturnValueForClientForVerifyingOTP()
        {
            string strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "2", "");

            // Only a future NextVerification changes the reply; every other refusal keeps code
            // "2".
            if (NextVerification > DateTime.UtcNow)
            {
                strRetVal = KHelper.fnGenerateReturnXML("gwp", "false", "3", "<parameters><next_verification>" + NextVerification.ToString("yyyy-MM-dd HH:mm:ss:ff") + "</next_verification></parameters>");
            }

            return strRetVal;
        }
    }
}
