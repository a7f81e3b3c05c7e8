/*
 * Holds one audit record: who acted (email, optional corporate id), which action, from which
 * device and public IP, and when, plus an IP location and free-text details. Column attributes map
 * the properties to database columns. The enum AuditAction is not mapped itself; it is stored and
 * read back as text through AuditActionMap. CorporateID is marked NotMapped as well as having a
 * column name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace KHelperFunctions
{
    [Serializable]
    public sealed class LockChatAudit
    {
        /// <summary>
        /// Starts at -1 from the parameterless constructor and keeps that until a value is
        /// assigned.
        /// </summary>
        private long m_nLockChatAuditId;
        [Column("audit_id")]
        public long LockChatAuditId { get { return m_nLockChatAuditId; } set { m_nLockChatAuditId = value; } }

        private string m_strCorporateID;
        [NotMapped]
        [Column("corporate_id")]
        public string CorporateID { get { return m_strCorporateID; } set { m_strCorporateID = value; } }

        private string m_strEmail;
        [Column("email")]
        public string Email { get { return m_strEmail; } set { m_strEmail = value; } }

        private LockChatAuditAction m_objAuditAction;
        [NotMapped]
        public LockChatAuditAction AuditAction { get { return m_objAuditAction; } set { m_objAuditAction = value; } }

        [Column("action")]
        [Display(Name = "Action")]
        public string AuditActionMap
        {
            get
            {
                // An enum value with no defined name formats as its number, so a value of 7 gives
                // "LockChat.7". The setter's TryParse accepts that numeric form too, so such
                // values survive a round trip.
                return string.Format("LockChat.{0}", AuditAction);
            }
            set
            {
                LockChatAuditAction objLockChatAuditAction;

                // Takes the value with or without the "LockChat." prefix that the getter writes;
                // any unparsable text is ignored silently.
                if (Enum.TryParse(value?.Replace("LockChat.", ""), out objLockChatAuditAction))
                {
                    // On a failed parse AuditAction keeps its previous value, which on a new
                    // object is the enum's default. Enum.TryParse here is case-sensitive, so a
                    // name in a different case is dropped.
                    AuditAction = objLockChatAuditAction;
                }
            }
        }

        private string m_strDevice;
        [Column("device")]
        public string Device { get { return m_strDevice; } set { m_strDevice = value; } }

        private DateTime m_dtTimestamp;
        [Column("timestamp")]
        public DateTime Timestamp { get { return m_dtTimestamp; } set { m_dtTimestamp = value; } }

        private string m_strPublicIP;
        [Column("public_ip")]
        public string PublicIP { get { return m_strPublicIP; } set { m_strPublicIP = value; } }

        private string m_strIPLocation;
        [Column("ip_location")]
        public string IPLocation { get { return m_strIPLocation; } set { m_strIPLocation = value; } }

        private string m_strDetails;
        [Column("details")]
        public string Details { get { return m_strDetails; } set { m_strDetails = value; } }

        /// <summary>
        /// Sets every string except CorporateID to empty. CorporateID stays null and AuditAction
        /// stays at the enum default.
        /// </summary>
        public LockChatAudit()
        {
            m_nLockChatAuditId = -1;
            m_strEmail = "";
            m_strDevice = "";
            m_dtTimestamp = DateTime.MinValue;
            m_strPublicIP = "";
            m_strIPLocation = "";
            m_strDetails = "";
        }

        /// <summary>
        /// Chains to this() first, so IPLocation and Details start empty. A null email, device or
        /// IP throws ArgumentNullException. CorporateID is not set and stays null.
        /// </summary>
        public LockChatAudit(string strEmail, LockChatAuditAction objAuditAction, string strDevice, DateTime dtTimestamp, string strPublicIP) : this()
        {
            m_strEmail = strEmail ?? throw new ArgumentNullException("strEmail");
            m_objAuditAction = objAuditAction;
            m_strDevice = strDevice ?? throw new ArgumentNullException("strDevice");
            m_dtTimestamp = dtTimestamp;
            m_strPublicIP = strPublicIP ?? throw new ArgumentNullException("strPublicIP");
        }

        /// <summary>
        /// Same as the constructor above, except that the corporate id is stored as given, null
        /// included.
        /// </summary>
        public LockChatAudit(string strCorporateID, string strEmail, LockChatAuditAction objAuditAction, string strDevice, DateTime dtTimestamp, string strPublicIP) : this()
        {
            m_strCorporateID = strCorporateID;
            m_strEmail = strEmail ?? throw new ArgumentNullException("strEmail");
            m_objAuditAction = objAuditAction;
            m_strDevice = strDevice ?? throw new ArgumentNullException("strDevice");
            m_dtTimestamp = dtTimestamp;
            m_strPublicIP = strPublicIP ?? throw new ArgumentNullException("strPublicIP");
        }

        public override string ToString()
        {
            try
            {
                // Uses AuditActionMap, so the action appears with its "LockChat." prefix. The id
                // and CorporateID are not part of the text. The timestamp is formatted with the
                // current culture.
                return string.Format("{0} - {1} - {2} - {3} - {4} - {5} - {6}", m_strEmail, AuditActionMap, m_strDevice, m_dtTimestamp, m_strPublicIP, m_strIPLocation, m_strDetails);
            }
            catch (Exception)
            {
                return base.ToString();
            }
        }
    }
}
