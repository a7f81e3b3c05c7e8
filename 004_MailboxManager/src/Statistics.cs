using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MailboxManager
{
    /// <summary>
    /// A user's mailbox counters and read marks, kept in statistics.dat through BinaryFormatter.
    /// </summary>
    [Serializable]
    public class Statistics
    {
        public List<string> lstReadGXK = new List<string>();
        /// <summary>Absent from files written before it existed, so it may read back null.</summary>
        [OptionalField]
        public List<string> lstNotifiedGXK = new List<string>();
        public int nNewInboxEmails;
        public int nTotalInboxEmails;
        public int nTotalSentItemsEmails;
        public List<GWAEntry> lstTop5NewEmails = new List<GWAEntry>();
    }
}
