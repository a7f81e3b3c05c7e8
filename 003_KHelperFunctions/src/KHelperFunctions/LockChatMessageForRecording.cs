/*
 * Carries one message to be recorded for a corporate id. The constructor creates GroupMembers as
 * an empty list, so callers can add members without a null check.
 */
using System;
using System.Collections.Generic;

namespace KHelperFunctions
{
    public sealed class LockChatMessageForRecording
    {
        public long CorporateID { get; set; }
        public string MessageID { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Message { get; set; }
        public List<string> GroupMembers { get; set; }
        public LockChatTaskType ActionType { get; set; }
        public string ActionData { get; set; }
        public DateTime Created { get; set; }

        public LockChatMessageForRecording()
        {
            GroupMembers = new List<string>();
        }
    }
}
