using System;
using System.Collections.Generic;

namespace KHelperFunctions
{
    /// <summary>
    /// The rows of one table read for a sync, with the insert and update statements built for them.
    /// </summary>
    public class DBTable
    {
        public string strTableName = "";
        /// <summary>Comma-separated fields that identify a row in the target table.</summary>
        public string strKeyReferenceFields = "";
        public string strInsertQuery = "";
        public string strUpdateQuery = "";
        public List<DBRow> lstRows = new List<DBRow>();

        /// <summary>
        /// The sync date, the extra condition and the created/modified flag are taken as the callers
        /// pass them; nothing reads them back.
        /// </summary>
        public DBTable(string strTableName, string strKeyReferenceFields, DateTime dtLastSyncDate, string strAdditionalConditionAnded, bool bDoNotUseCreatedModified)
        {
            this.strTableName = strTableName;
            this.strKeyReferenceFields = strKeyReferenceFields;
        }
    }

    /// <summary>
    /// One row as column name to value text (see SyncFunctions.fnGetTableAndData for the encodings).
    /// </summary>
    public class DBRow
    {
        public Dictionary<string, string> rowData = new Dictionary<string, string>();
    }
}
