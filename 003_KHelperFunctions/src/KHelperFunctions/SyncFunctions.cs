/*
 * Moves table rows between MySQL connections as text. fnGetTableAndData reads rows matching a key
 * into a DBTable, together with INSERT and UPDATE templates built from the result's columns.
 * fnUpdateOrInsertRow then writes one DBRow through a connection: it counts matching rows and runs
 * the UPDATE template if any match, or the INSERT template if none do. Cell values travel as
 * strings, with marker prefixes for nulls and byte arrays that the writer turns back into
 * parameter values. The templates must come from the same read as the rows, because the SET
 * parameters are named after the columns and the key values are already embedded as literals.
 * fnGetSingleFieldValues and fnGetEmailAddresses are lookup helpers, and the quotes the first can
 * add are removed again by the second.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KHelperFunctions
{
    public class SyncFunctions
    {
        /// <summary>
        /// Returns the rows plus the two write templates; strKey and Value are parallel comma
        /// lists, and strOperator and strComparer join and compare each key/value pair.
        /// </summary>
        public static DBTable fnGetTableAndData(string strTableName, string strKey, string Value, MySqlConnection connection, string strOperator = "AND", string strDropFieldNamesInInsertAndUpdateQuery = "", string strKeyReferenceField = "", string strLastSyncDate = "1900-01-01 00:00:00", string strComparer = "=", string strAdditionalConditionAnded = "", bool bDoNotUseCreatedModified = false)
        {
            // The sync date is parsed here only to seed the DBTable; nothing else in this method
            // reads it.
            DateTime dtLastSyncDate = Convert.ToDateTime(strLastSyncDate);
            DBTable dBTable = new DBTable(strTableName, strKeyReferenceField, dtLastSyncDate, strAdditionalConditionAnded, bDoNotUseCreatedModified);
            try
            {
                dBTable.strInsertQuery = "INSERT INTO `" + strTableName + "` ";
                string strInsertInitialPart = "";
                string strInsertValues = "";
                dBTable.strUpdateQuery = "UPDATE `" + strTableName + "` SET ";
                // One key condition serves both the SELECT and the UPDATE template; when strKey is
                // empty it stays as " WHERE (" and fnUpdateOrInsertRow recognises that ending as
                // "no key".
                string strUpdateAppendKeyCondition = " WHERE (";
                List<string> lstKeys = new List<string>();
                List<string> lstValues = new List<string>();
                List<string> lstFieldsToDrop = new List<string>();

                if (!string.IsNullOrEmpty(strDropFieldNamesInInsertAndUpdateQuery))
                {
                    // Dropped fields are left out of the templates only; every row read below
                    // still holds them.
                    lstFieldsToDrop = new List<string>(strDropFieldNamesInInsertAndUpdateQuery.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }

                string strGetQuery = "";

                if (!string.IsNullOrEmpty(strKey))
                {
                    if (strKey.Contains(","))
                    {
                        // Keys and values are split at the same commas and paired by position, so
                        // a value that contains a comma shifts every later pairing.
                        string[] strKeys = strKey.Split(new char[] { ',' });
                        lstKeys = new List<string>(strKeys);
                        lstValues = new List<string>(Value.Split(new char[] { ',' }));
                        for (int i = 0; i < strKeys.Length; i++)
                        {
                            if (i > 0)
                            {
                                strUpdateAppendKeyCondition += " " + strOperator + " ";
                            }
                            // For strKey "a,b", strOperator "AND" and strComparer "=", the
                            // condition becomes " WHERE (`a`=@value0 AND `b`=@value1".
                            strUpdateAppendKeyCondition += "`" + strKeys[i] + "`" + strComparer + "@value" + i;
                        }
                    }
                    else
                    {
                        strUpdateAppendKeyCondition += "`" + strKey + "`" + strComparer + "@value0";
                        lstValues.Add(Value);
                        lstKeys.Add(strKey);
                    }
                    // The closing parenthesis is added only in the keyed branch, so the unkeyed
                    // condition keeps its bare " WHERE (" ending.
                    strUpdateAppendKeyCondition += ")";
                    strGetQuery = "SELECT * FROM `" + strTableName + "` " + strUpdateAppendKeyCondition;
                    if (!string.IsNullOrEmpty(strAdditionalConditionAnded))
                    {
                        // The extra condition is wrapped in parentheses here so that an OR inside
                        // it cannot escape the key match; the unkeyed branch below uses it as the
                        // whole WHERE clause.
                        strGetQuery += " AND (" + strAdditionalConditionAnded + ")";
                    }
                }
                else
                {
                    strGetQuery = "SELECT * FROM `" + strTableName + "`";
                    if (!string.IsNullOrEmpty(strAdditionalConditionAnded))
                    {
                        strGetQuery += " WHERE " + strAdditionalConditionAnded;
                    }
                }

                using (var cmd = new MySqlCommand(strGetQuery, connection))
                {
                    for (int i = 0; i < lstValues.Count; i++)
                    {
                        // Parameter numbers follow value positions, matching the @valueN names
                        // written into the condition.
                        cmd.Parameters.AddWithValue("@value" + i, lstValues[i]);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        strInsertInitialPart = "";
                        strInsertValues = "";
                        // The templates are built from the result's column metadata, so they exist
                        // even when the read returns no rows.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string strFieldName = reader.GetName(i);
                            if (lstFieldsToDrop.Contains(strFieldName))
                            {
                                continue;
                            }
                            strInsertInitialPart += "`" + strFieldName + "`,";
                            // Placeholders use the column ordinal, so dropping fields leaves gaps:
                            // with columns a, b, c and b dropped, the values are
                            // @insertvalue0,@insertvalue2.
                            strInsertValues += "@insertvalue" + i + ",";

                            // A "modified" column is always put into SET, even when it is one of
                            // the keys; any other key column is kept out of SET.
                            if (strFieldName.Equals("modified", StringComparison.OrdinalIgnoreCase))
                            {
                                dBTable.strUpdateQuery += "`" + strFieldName + "`=@" + strFieldName + ",";

                            }
                            else if (!lstKeys.Contains(strFieldName))
                            {
                                dBTable.strUpdateQuery += "`" + strFieldName + "`=@" + strFieldName + ",";
                            }
                        }
                        // Each field was written with a trailing comma, so only the last one is
                        // trimmed away.
                        dBTable.strUpdateQuery = dBTable.strUpdateQuery.TrimEnd(new char[] { ',' });
                        strInsertInitialPart = strInsertInitialPart.TrimEnd(new char[] { ',' });
                        strInsertValues = strInsertValues.TrimEnd(new char[] { ',' });
                        dBTable.strInsertQuery += "(" + strInsertInitialPart + ") VALUES (" + strInsertValues + ")";
                        dBTable.strUpdateQuery += strUpdateAppendKeyCondition;
                        for (int i = 0; i < lstValues.Count; i++)
                        {
                            // Key values are baked into the UPDATE template as escaped, quoted
                            // literals, so only the per-column @fieldname parameters remain for
                            // fnUpdateOrInsertRow to supply.
                            dBTable.strUpdateQuery = dBTable.strUpdateQuery.Replace("@value" + i, "'" + MySqlHelper.EscapeString(lstValues[i]) + "'");
                        }

                        while (reader.Read())
                        {
                            DBRow dbrow = new DBRow();

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Every column is stored, including dropped ones, in reader order,
                                // which is the order the insert parameters are later numbered in.
                                string colName = reader.GetName(i);
                                string colValue = "";
                                if (!DBNull.Value.Equals(reader.GetValue(i)))
                                {

                                    if (reader.GetFieldType(i).ToString() == "System.DateTime")
                                    {
                                        // Dates are stored to the second, so any fractional
                                        // seconds are lost in the copy.
                                        colValue = Convert.ToDateTime(reader.GetValue(i)).ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                    else if (reader.GetFieldType(i).ToString() == "System.Boolean")
                                    {
                                        // Booleans become "1" or "0" so they can be written back
                                        // as numbers.
                                        colValue = Convert.ToBoolean(reader.GetValue(i)) ? "1" : "0";
                                    }
                                    else if (reader.GetFieldType(i).ToString() == "System.Byte[]")
                                    {
                                        colValue = Convert.ToBase64String((byte[])reader.GetValue(i));
                                        // Binary data is Base64 text behind a marker, for example
                                        // bytes 1,2,3 become "*BYTEARRAY*AQID"; the writer removes
                                        // the marker and decodes the rest.
                                        colValue = "*BYTEARRAY*" + colValue;
                                    }
                                    else
                                    {
                                        colValue = reader.GetValue(i).ToString();
                                    }
                                }
                                else
                                {
                                    // The marker keeps a database null apart from an empty string,
                                    // which would otherwise look the same.
                                    colValue = "*MARKNULL*";
                                }
                                dbrow.rowData.Add(colName, colValue);
                            }

                            dBTable.lstRows.Add(dbrow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return dBTable;
        }

        /// <summary>
        /// Looks up the email column of keysdata for each given key id, with one parameter per id;
        /// ids with no match add nothing, and result order is whatever the database returns.
        /// </summary>
        public static List<string> fnGetEmailAddresses(MySqlConnection connection, List<string> lstKeysId)
        {
            List<string> lstEmailIds = new List<string>();
            try
            {
                List<string> lstParamNames = new List<string>();
                for (int i = 0; i < lstKeysId.Count; i++)
                {
                    lstParamNames.Add("@keyid" + i);
                }
                using (var cmd = new MySqlCommand("SELECT `email` from keysdata WHERE `keys_id` IN (" + String.Join(",", lstParamNames) + ")", connection))
                {
                    for (int i = 0; i < lstKeysId.Count; i++)
                    {
                        // Ids may arrive quoted, for example from fnGetSingleFieldValues with
                        // bAddQuotes set, so the quotes are stripped before binding: "'42'" is
                        // bound as 42.
                        cmd.Parameters.AddWithValue(lstParamNames[i], fnStripEnclosingQuotes(lstKeysId[i]));
                    }
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            lstEmailIds.Add(reader["email"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return lstEmailIds;
        }

        /// <summary>
        /// Removes one pair of surrounding single quotes. Null, single-character strings and values
        /// not quoted at both ends come back unchanged.
        /// </summary>
        private static string fnStripEnclosingQuotes(string strValue)
        {
            if (strValue != null && strValue.Length >= 2 && strValue[0] == '\'' && strValue[strValue.Length - 1] == '\'')
            {
                return strValue.Substring(1, strValue.Length - 2);
            }
            return strValue;
        }

        /// <summary>
        /// Returns one column's values as strings, filtered by an optional key equality; with
        /// bAddQuotes each value is wrapped in single quotes, for example 7 becomes '7'.
        /// </summary>
        public static List<string> fnGetSingleFieldValues(MySqlConnection connection, string strKey, string strValue, string strIDName, string strTableName, bool bAddQuotes = false)
        {
            List<string> lstIDs = new List<string>();
            try
            {
                string strQuery = "SELECT `" + strIDName + "` from " + strTableName;

                if (!string.IsNullOrEmpty(strKey))
                {
                    strQuery += " WHERE `" + strKey + "`=@value";
                }
                using (var cmd = new MySqlCommand(strQuery, connection))
                {
                    // The parameter is added even when there is no WHERE clause, in which case the
                    // query does not use it.
                    cmd.Parameters.AddWithValue("@value", strValue);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (!bAddQuotes)
                            {
                                lstIDs.Add(reader[strIDName].ToString());
                            }
                            else
                            {
                                lstIDs.Add("'" + reader[strIDName].ToString() + "'");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return lstIDs;
        }

        /// <summary>
        /// Writes one row read by fnGetTableAndData: it counts matching rows in the target, updates
        /// them if the count is above zero, and otherwise inserts the row.
        /// </summary>
        public static void fnUpdateOrInsertRow(DBRow row, MySqlConnection connection, DBTable dBTable)
        {
            try
            {
                string strKeyValueAppendWithCondition = "";
                if(!string.IsNullOrEmpty(dBTable.strKeyReferenceFields))
                {
                    foreach (string strField in new List<string>(dBTable.strKeyReferenceFields.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))
                    {
                        if(!string.IsNullOrEmpty(strKeyValueAppendWithCondition))
                        {
                            strKeyValueAppendWithCondition += " AND ";
                        }
                        // Reference fields "a,b" produce "a=@a AND b=@b", bound below from the
                        // row's own values, so each reference field must be a column of the row.
                        strKeyValueAppendWithCondition += strField + "=@" + strField;
                    }
                }
                string strGetQuery = "SELECT count(*) from " + dBTable.strTableName;

                if (!string.IsNullOrEmpty(strKeyValueAppendWithCondition))
                {
                    strGetQuery += " WHERE " + strKeyValueAppendWithCondition;
                }
                else if (!dBTable.strUpdateQuery.EndsWith("WHERE ("))
                {
                    // Without key reference fields the row is found by the key it was read with.
                    strGetQuery += dBTable.strUpdateQuery.Substring(dBTable.strUpdateQuery.IndexOf(" WHERE "));
                }

                bool bIsPresent = false;

                using (var cmd = new MySqlCommand(strGetQuery, connection))
                {
                    foreach(string strField in new List<string>(dBTable.strKeyReferenceFields.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))
                    {
                        cmd.Parameters.AddWithValue("@" + strField, row.rowData[strField]);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Only the first result row is read, and any count above zero counts
                            // as present.
                            if (Convert.ToInt32(reader[0]) > 0)
                            {
                                bIsPresent = true;
                            }
                        }
                    }
                }
                if (bIsPresent)
                {
                    string query = dBTable.strUpdateQuery;

                    // Find the index of the "WHERE" keyword
                    int whereIndex = query.IndexOf("WHERE");

                    // Replace the "WHERE" condition with the key reference fields, if any
                    if (!string.IsNullOrEmpty(strKeyValueAppendWithCondition))
                    {
                        // Everything from the first "WHERE" onward is cut off and replaced, so the
                        // update matches the reference fields rather than the key used for the
                        // read.
                        query = query.Substring(0, whereIndex);
                        query += " WHERE " + strKeyValueAppendWithCondition;
                    }
                    using (var cmd = new MySqlCommand(query, connection))
                    {
                        // A parameter is added for every column, keys included, but the query uses
                        // only the @fieldname names that fnGetTableAndData put into SET.
                        foreach (KeyValuePair<string, string> keyValuePair in row.rowData)
                        {
                            if (keyValuePair.Value.Equals("*MARKNULL*", StringComparison.OrdinalIgnoreCase))
                            {
                                // The null marker is bound as a null parameter value instead of
                                // the literal marker text.
                                cmd.Parameters.AddWithValue("@" + keyValuePair.Key, null);
                            }
                            else if (keyValuePair.Value.StartsWith("*BYTEARRAY*", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] arrBytes = KHelper.fnConvertFromBase64ToByteArray(keyValuePair.Value.Substring("*BYTEARRAY*".Length));
                                cmd.Parameters.AddWithValue("@" + keyValuePair.Key, arrBytes);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }

                        // Update statements for this one table are written to the log before they
                        // run.
                        if (dBTable.strTableName.Equals("corporate_group_configurations"))
                        {
                            KHelper.fnCaptureInfoToLogs("Update query for group config : " + query, false, "");
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (var cmd = new MySqlCommand(dBTable.strInsertQuery, connection))
                    {
                        // The counter increases for every row entry, dropped fields included, so
                        // the numbers line up with the column-ordinal placeholders as long as the
                        // entries come back in reader order; dropped columns get parameters the
                        // query does not use.
                        int i = 0;
                        foreach (KeyValuePair<string, string> keyValuePair in row.rowData)
                        {
                            if (keyValuePair.Value.Equals("*MARKNULL*", StringComparison.OrdinalIgnoreCase))
                            {
                                cmd.Parameters.AddWithValue("@insertvalue" + (i++), null);
                            }
                            else if (keyValuePair.Value.StartsWith("*BYTEARRAY*", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] arrBytes = KHelper.fnConvertFromBase64ToByteArray(keyValuePair.Value.Substring("*BYTEARRAY*".Length));
                                cmd.Parameters.AddWithValue("@insertvalue" + (i++), arrBytes);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@insertvalue" + (i++), keyValuePair.Value);
                            }
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                string strExceptionDetails = e.Message;
                // Builds a brace-wrapped list of every column name and value of the failing row,
                // so the thrown message identifies which row failed.
                string strKeyValuePair = "{" + string.Join(",", row.rowData.Select(d => string.Format("\"{0}\": [{1}]", d.Key, string.Join(",", d.Value)))) + "}";
                strExceptionDetails += "\r\n" + strKeyValuePair;
                // The log receives only the original message, while the thrown exception also
                // carries the row dump.
                KHelper.fnCaptureInfoToLogs("Exception while update or insert, ex : " + e.Message, false, "");
                throw new Exception("Exception in fnUpdateOrInsertRow :" + strExceptionDetails);
            }

        }
    }
}
