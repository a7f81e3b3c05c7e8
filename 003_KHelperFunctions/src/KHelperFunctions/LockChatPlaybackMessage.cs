/*
 * Holds one message for playback: contact, sender, recipient, message text, a task-type status, a
 * status timestamp and a message timestamp. The constructor gives the strings empty defaults and
 * picks a starting status.
 */
using System;

namespace KHelperFunctions
{
    public sealed class LockChatPlaybackMessage
    {
        private string m_strContactID;
        private string m_strFrom;
        private string m_strTo;
        private string m_strMessage;
        private LockChatTaskType  m_objMessageStatus;
        private DateTime m_dtStatusTimestamp;
        private DateTime m_dtTimestamp;

        public string ContactID
        {
            get => m_strContactID;
            set => m_strContactID = value;
        }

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

        public string Message
        {
            get => m_strMessage;
            set => m_strMessage = value;
        }

        public LockChatTaskType MessageStatus
        {
            get => m_objMessageStatus;
            set => m_objMessageStatus = value;
        }

        public DateTime StatusTimestamp
        {
            get => m_dtStatusTimestamp;
            set => m_dtStatusTimestamp = value;
        }

        public DateTime Timestamp
        {
            get => m_dtTimestamp;
            set => m_dtTimestamp = value;
        }

        public LockChatPlaybackMessage()
        {
            m_strContactID = "";
            m_strFrom = "";
            m_strTo = "";
            m_strMessage = "";
            // Status starts as DELIVERY_STATUS rather than an invalid marker, so a new instance
            // already reports a real task type.
            m_objMessageStatus = LockChatTaskType.DELIVERY_STATUS;
            // Only Timestamp is set here. StatusTimestamp keeps default(DateTime), which also
            // equals DateTime.MinValue, so both read as unset until assigned.
            m_dtTimestamp = DateTime.MinValue;
        }
    }
}
