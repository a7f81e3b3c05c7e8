/*
 * Holds one chat review request as the backend sees it: parties, date range, reason, the
 * authorisers who approve it, review and read statuses, key material and an expiry. TimeRemaining
 * derives the review window from the latest authoriser acceptance plus Duration minutes.
 * TimeRemainingString renders that span as text, so both depend on LockChatAuthorisers and
 * Duration being filled first. ActiveReviewFilePath is marked to be left out of Newtonsoft JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KHelperFunctions
{
    public sealed class LockChatPlaybackReviewRequestBackend
    {
        private string m_strFrom;
        private string m_strTo;
        private DateTime m_dtStartDate;
        private DateTime m_dtEndDate;
        private string m_strReason;
        /// <summary>
        /// Review length in minutes. TimeRemaining adds it to the latest acceptance time, and the
        /// constructor starts it at 30.
        /// </summary>
        private int m_nDuration;
        private string m_strRequestID;

        private bool m_bAllowAttachmentAccess;

        /// <summary>
        /// Authorisers for this request. The constructor creates an empty list, and TimeRemaining
        /// reads the latest AuthoriserAcceptTime from it.
        /// </summary>
        private List<LockChatAuthoriserForReview> m_lstLockChatAuthorisers;

        private LockChatRequestForReviewStatus m_objReviewStatus;
        /// <summary>
        /// Tracked apart from ReviewStatus with the same enum type; both start as INVALID.
        /// </summary>
        private LockChatRequestForReviewStatus m_objReviewReadStatus;

        private string m_strSessionID;
        private string m_strReviewer;                             //This is the email that has requested the Chat Review

        private string m_strDecryptionKeyFirstPart;               //Decryption key first part (to be transferred)
        private string m_strDecryptionKeySecondPart;              //Decryption key second part (to be transferred)

        private string m_strRecordingPrivateKey;

        // backend
        private string m_strActiveReviewFilePath;
        private DateTime m_dtExpiresAt;
        private string m_strUserDecryptionKey;

        public string From
        {
            get => m_strFrom;
            set => m_strFrom = value;
        }

        public string To
        {
            get => m_strTo;
            set => m_strTo = value;
        }

        public DateTime StartDate
        {
            get => m_dtStartDate;
            set => m_dtStartDate = value;
        }

        public DateTime EndDate
        {
            get => m_dtEndDate;
            set => m_dtEndDate = value;
        }

        public string Reason
        {
            get => m_strReason;
            set => m_strReason = value;
        }

        public int Duration
        {
            get => m_nDuration;
            set => m_nDuration = value;
        }

        public string RequestID
        {
            get => m_strRequestID;
            set => m_strRequestID = value;
        }

        public bool AllowAttachmentAccess
        {
            get => m_bAllowAttachmentAccess;
            set => m_bAllowAttachmentAccess = value;
        }

        public List<LockChatAuthoriserForReview> LockChatAuthorisers
        {
            get => m_lstLockChatAuthorisers;
            set => m_lstLockChatAuthorisers = value;
        }

        public LockChatRequestForReviewStatus ReviewStatus
        {
            get => m_objReviewStatus;
            set => m_objReviewStatus = value;
        }

        public LockChatRequestForReviewStatus ReviewReadStatus
        {
            get => m_objReviewReadStatus;
            set => m_objReviewReadStatus = value;
        }

        public string SessionID
        {
            get => m_strSessionID;
            set => m_strSessionID = value;
        }

        public string Reviewer
        {
            get => m_strReviewer;
            set => m_strReviewer = value;
        }

        public string DecryptionkeyFirstPart
        {
            get => m_strDecryptionKeyFirstPart;
            set => m_strDecryptionKeyFirstPart = value;
        }

        public string DecryptionkeySecondPart
        {
            get => m_strDecryptionKeySecondPart;
            set => m_strDecryptionKeySecondPart = value;
        }

        public string RecordingPrivateKey
        {
            get => m_strRecordingPrivateKey;
            set => m_strRecordingPrivateKey = value;
        }

        /// <summary>
        /// JsonIgnore keeps this path out of Newtonsoft output, and it stays at the constructor's
        /// empty string when read back from JSON.
        /// </summary>
        [JsonIgnore]
        public string ActiveReviewFilePath
        {
            get => m_strActiveReviewFilePath;
            set => m_strActiveReviewFilePath = value;
        }

        public DateTime ExpiresAt
        {
            get => m_dtExpiresAt;
            set => m_dtExpiresAt = value;
        }

        public string UserDecryptionKey
        {
            get => m_strUserDecryptionKey;
            set => m_strUserDecryptionKey = value;
        }

        public LockChatPlaybackReviewRequestBackend()
        {
            m_strFrom = "";
            m_strTo = "";
            // Start, end and expiry default to local DateTime.Now at construction; none of them
            // feeds TimeRemaining.
            m_dtStartDate = DateTime.Now;
            m_dtEndDate = DateTime.Now;
            m_strReason = "";
            m_nDuration = 30;
            m_strRequestID = "";

            m_bAllowAttachmentAccess = false;

            m_lstLockChatAuthorisers = new List<LockChatAuthoriserForReview>();

            m_objReviewStatus = LockChatRequestForReviewStatus.INVALID;
            m_objReviewReadStatus = LockChatRequestForReviewStatus.INVALID;

            m_strSessionID = "";
            m_strReviewer = "";
            m_strDecryptionKeyFirstPart = "";
            m_strDecryptionKeySecondPart = "";

            m_strRecordingPrivateKey = "";

            m_strActiveReviewFilePath = "";
            m_dtExpiresAt = DateTime.Now;
            m_strUserDecryptionKey = "";
        }

        // Calculates the remaining time for the current request
        public TimeSpan TimeRemaining
        {
            get
            {
                try
                {
                    // UtcNow is used, so acceptance times are compared as UTC values.
                    DateTime dtNow = DateTime.UtcNow;
                    // The latest acceptance starts the clock. An empty list makes Max throw
                    // InvalidOperationException and a null list throws ArgumentNullException; both
                    // fall to the catch and give zero.
                    DateTime dtReviewStartDate = m_lstLockChatAuthorisers.Max(auth => auth.AuthoriserAcceptTime);
                    // Example: a latest acceptance of 10:00 UTC and a Duration of 30 give an end
                    // of 10:30. At 10:20 UTC the result is 10 minutes, and at 10:45 it is zero.
                    DateTime dtDurationEndDate = dtReviewStartDate.AddMinutes(m_nDuration);

                    TimeSpan ts;
                    // Clamped so the returned span is never negative.
                    if (dtNow > dtDurationEndDate)
                    {
                        ts = TimeSpan.FromSeconds(0);
                    }
                    else
                    {
                        ts = dtDurationEndDate - dtNow;
                    }

                    return ts;
                }
                catch (Exception)
                {
                    return TimeSpan.FromSeconds(0);
                }
            }
        }

        public string TimeRemainingString
        {
            get
            {
                TimeSpan ts = TimeRemaining;

                // Zero or less reads as expired, which includes every failure path in
                // TimeRemaining.
                if (TimeSpan.Zero >= ts)
                {
                    return "Expired";
                }

                string strTimeRemaining = "Time Remaining: ";

                // TotalHours is truncated, so days fold into hours: 1 day 2 hours 5 minutes shows
                // as 26 hours. Under one hour, no hours part is printed.
                if (0 < (int)ts.TotalHours)
                {
                    strTimeRemaining += string.Format("{0} hours", (int)ts.TotalHours);
                }

                // Minutes is the 0 to 59 component and is skipped when zero, so 2 h 0 m 3 s gives
                // "Time Remaining: 2 hours 3 seconds".
                if (0 < ts.Minutes)
                {
                    strTimeRemaining += string.Format(" {0} minutes", ts.Minutes);
                }

                // Seconds always print, even 0, so 1 h 5 m 7 s yields "Time Remaining: 1 hours 5
                // minutes 7 seconds".
                strTimeRemaining += string.Format(" {0} seconds", ts.Seconds);
                return strTimeRemaining;
            }
        }
    }
}
