/*
 * Serializable task record: type, owner, device, IP, creation time, status and status data, task
 * data, failure count, additional data and an email flag. Each richer constructor calls the
 * previous one, so defaults are set first and every required string is checked for null in turn.
 * GetPreviousTaskIfAny uses a MySqlConnection supplied by the caller to look in lockchat_tasks for
 * an earlier task that shares the same additional data.
 */
using MySql.Data.MySqlClient;
using System;

namespace KHelperFunctions
{
    [Serializable]
    public sealed class LockChatTask
    {
        private long m_nTaskID;
        public long TaskID { get { return m_nTaskID; } set { m_nTaskID = value; } }

        private LockChatTaskType m_objTaskType;
        public LockChatTaskType TaskType { get { return m_objTaskType; } set { m_objTaskType = value; } }

        private string m_strTaskOwner;
        public string TaskOwner { get { return m_strTaskOwner; } set { m_strTaskOwner = value; } }

        private string m_strTaskOwnerDeviceID;
        public string TaskOwnerDeviceID { get { return m_strTaskOwnerDeviceID; } set { m_strTaskOwnerDeviceID = value; } }

        private string m_strDevice;
        public string Device { get { return m_strDevice; } set { m_strDevice = value; } }

        private string m_strPublicIP;
        public string PublicIP { get { return m_strPublicIP; } set { m_strPublicIP = value; } }

        private DateTime m_dtTaskCreatedOn;
        public DateTime TaskCreatedOn { get { return m_dtTaskCreatedOn; } set { m_dtTaskCreatedOn = value; } }

        private LockChatTaskStatus m_objTaskStatus;
        public LockChatTaskStatus TaskStatus { get { return m_objTaskStatus; } set { m_objTaskStatus = value; } }

        private DateTime m_dtStatusModifiedOn;
        public DateTime StatusModifiedOn { get { return m_dtStatusModifiedOn; } set { m_dtStatusModifiedOn = value; } }

        private string m_strStatusData;
        public string StatusData { get { return m_strStatusData; } set { m_strStatusData = value; } }

        private string m_strTaskData;
        public string TaskData { get { return m_strTaskData; } set { m_strTaskData = value; } }

        private short m_nFailedCount;
        public short FailedCount { get { return m_nFailedCount; } set { m_nFailedCount = value; } }

        private string m_strAdditionalData;
        public string AdditionalData { get { return m_strAdditionalData; } set { m_strAdditionalData = value; } }

        private bool m_bEmailSent;
        public bool EmailSent { get { return m_bEmailSent; } set { m_bEmailSent = value; } }

        public LockChatTask()
        {
            // TaskID and FailedCount start at -1, both enums start at INVALID, times start at
            // MinValue and strings start empty.
            m_nTaskID = -1;
            m_objTaskType = LockChatTaskType.INVALID;
            m_strTaskOwner = "";
            m_strTaskOwnerDeviceID = "";
            m_strDevice = "";
            m_strPublicIP = "";
            m_dtTaskCreatedOn = DateTime.MinValue;
            m_objTaskStatus = LockChatTaskStatus.INVALID;
            m_dtStatusModifiedOn = DateTime.MinValue;
            m_strStatusData = "";
            m_strTaskData = "";
            m_nFailedCount = -1;
            m_strAdditionalData = "";
            m_bEmailSent = false;
        }

        public LockChatTask(LockChatTaskType lockChatTaskType, string strTaskData) : this()
        {
            m_objTaskType = lockChatTaskType;
            // A null task data throws ArgumentNullException; this() has already set the defaults.
            m_strTaskData = strTaskData ?? throw new ArgumentNullException("strTaskData");
        }

        public LockChatTask(LockChatTaskType lockChatTaskType, string strTaskOwner, string strDevice, string strPublicIP, string strTaskData) : this(lockChatTaskType, strTaskData)
        {
            // TaskOwnerDeviceID is set by no constructor and stays empty unless it is assigned.
            m_strTaskOwner = strTaskOwner ?? throw new ArgumentNullException("strTaskOwner");
            m_strDevice = strDevice ?? throw new ArgumentNullException("strDevice");
            m_strPublicIP = strPublicIP ?? throw new ArgumentNullException("strPublicIP");
        }

        public LockChatTask(LockChatTaskType lockChatTaskType, string strTaskOwner, string strDevice, string strPublicIP, string strTaskData, string strAdditionalData) : this(lockChatTaskType, strTaskOwner, strDevice, strPublicIP, strTaskData)
        {
            // Only this constructor sets AdditionalData, which GetPreviousTaskIfAny needs in order
            // to search at all.
            m_strAdditionalData = strAdditionalData ?? throw new ArgumentNullException("strAdditionalData");
        }

        public LockChatTask GetPreviousTaskIfAny(MySqlConnection connection)
        {
            // Returns null when AdditionalData is empty, when the type is not one of the nine
            // group task types below, or when no row matches. ExecuteReader needs the connection
            // to be open already. The connection is not closed here, so the caller still owns it.
            LockChatTask lockChatTask = null;

            if (!string.IsNullOrEmpty(m_strAdditionalData))
            {
                if (m_objTaskType == LockChatTaskType.ADD_MEMBERS || m_objTaskType == LockChatTaskType.REMOVE_MEMBERS || m_objTaskType == LockChatTaskType.APPOINT_ADMIN || m_objTaskType == LockChatTaskType.DISMISS_ADMIN
                    || m_objTaskType == LockChatTaskType.EXIT_GROUP || m_objTaskType == LockChatTaskType.DELETE_GROUP
                    || m_objTaskType == LockChatTaskType.CHANGE_GROUP_NAME || m_objTaskType == LockChatTaskType.CHANGE_GROUP_AVATAR || m_objTaskType == LockChatTaskType.CHANGE_GROUP_DESCRIPTION)
                {
                    // Only rows with a smaller id count as earlier. An unsaved task with TaskID -1
                    // therefore only matches rows whose id is below -1. LIMIT 1 has no ORDER BY,
                    // so the query does not fix which earlier row comes back when several match.
                    using (MySqlCommand command = new MySqlCommand("SELECT * FROM lockchat_tasks WHERE additional_data=@additional_data AND lc_task_id<@lc_task_id LIMIT 1;", connection))
                    {
                        command.Parameters.AddWithValue("@additional_data", m_strAdditionalData);
                        command.Parameters.AddWithValue("@lc_task_id", m_nTaskID);

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The row is mapped by
                                // LockChatObjectBuilder.LockChatTaskFromDbReader. The using blocks
                                // dispose the reader and the command once the row is read.
                                lockChatTask = LockChatObjectBuilder.LockChatTaskFromDbReader(reader);
                            }
                        }
                    }
                }
            }

            return lockChatTask;
        }
    }
}
