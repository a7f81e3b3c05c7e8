/*
 * Carries a delivery report for Newtonsoft JSON under short keys: m_id holds the original message
 * ID and t holds the timestamp.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace KHelperFunctions
{
    public sealed class LockChatDeliveryReportRecordingData
    {
        private string m_strOriginalMessageID;                      // Original message ID, in MD5 format
        private DateTime m_dtTimestamp;                             // Date / time stamp

        [JsonProperty("m_id")]
        public string OriginalMessageID { get => m_strOriginalMessageID; set => m_strOriginalMessageID = value; }

       [JsonProperty("t")]
        public DateTime Timestamp { get => m_dtTimestamp; set => m_dtTimestamp = value; }
    }
}
