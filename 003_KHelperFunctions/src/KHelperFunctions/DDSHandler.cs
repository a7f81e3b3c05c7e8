using ConfigReader;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace KHelperFunctions
{
    /// <summary>
    /// Holds no fields. Every instance method works only through the SQLite file under the
    /// strDBBaseFolder it is given, or through the configured MySQL connection for one delete, so
    /// instances carry no state between calls and any instance can serve any folder.
    /// </summary>
    public class DDSHandler
    {
        #region secure sign like functions
        /// <summary>
        /// Builds one SecureSignDocument per reference number, in input order, by running the same
        /// aggregate query for each reference over a single connection. A reference with no
        /// matching row still yields an entry: a new SecureSignDocument holding only default
        /// values. Unlike fnGetDocumentWithReferenceNo it loads no template metadata, so signatory
        /// custom fields and the document's customfields map are not filled here. On an exception
        /// the loop stops, strError gets the message, and the documents finished before the failure
        /// are returned, so the caller sees a list shorter than the input.
        /// </summary>
        public List<SecureSignDocument> fnGetMultipleDocDetails(List<string> lstDocReferenceNos, out string strError, string strDBBaseFolder = "")
        {
            // Starts empty, so an empty input list, or a failure before the first document,
            // returns an empty list rather than null.
            List<SecureSignDocument> lstSecureSignDocuments = new List<SecureSignDocument>();
            SecureSignDocument objSecureSignDocument = null;
            string query = "";

            strError = string.Empty;
            string activationMessage = string.Empty;
            try
            {
                string returnMessage = string.Empty;

                // Returns the document row plus one joined string per signatory column. Each
                // column is a subquery over the same signatories-to-metadata join filtered by
                // @DOC_REF_ID; SQLite binds every use of that name to the one value added below.
                // Values are joined with commas, except display names and decline reasons, which
                // use the '$@#@$' separator because those texts can hold commas. For several
                // columns NULL or empty text becomes 'NA', since group_concat drops NULLs and the
                // value would vanish from the string. Custom field columns come back as entries of
                // the form email##text.
                query = @"select dcm.*,(select group_concat(signatoryemail) from(select signatoryemail from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatories, (select group_concat(signatorydisplayname, '$@#@$') from(select signatorydisplayname from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatorydisplayname, (select group_concat(signatoryorder) from(select signatoryorder from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatoryorder, (select group_concat(hassigned) from(select hassigned from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as hassigned, (select group_concat(addedasreviewer) from(select addedasreviewer from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as addedasreviewer, (select group_concat(hasdeclined) from(select hasdeclined from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as hasdeclined, (select group_concat(declinedreason, '$@#@$') from(select case when declinedreason is NULL or declinedreason is '' then 'NA' else declinedreason end as declinedreason from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as declinedreason, (select group_concat(signdatetime) from(select case when signdatetime is NULL or signdatetime is '' then 'NA' else signdatetime end as signdatetime from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signdatetime, (select group_concat(notificationremindercount) from(select notificationremindercount from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as notificationremindercount, (select group_concat(consentstatus) from(select case when consentstatus is NULL or consentstatus is '' then 'NA' else consentstatus end as consentstatus from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as consentstatus, (select group_concat(signused) from(select case when signused is NULL or signused is '' then 'NA' else signused end as signused from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signused, (select group_concat(stampused) from(select case when stampused is NULL or stampused is '' then 'NA' else stampused end as stampused from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as stampused, (select group_concat(signatorydesignation) from(select case when signatorydesignation is NULL or signatorydesignation is '' then 'NA' else signatorydesignation end as signatorydesignation from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatorydesignation,(select group_concat(usethisname) from(select case when usethisname is NULL or usethisname is '' then 'NA' else usethisname end as usethisname from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as usethisname,(select group_concat(signatoryemail || '##' || field_label) from(select ds.signatoryemail, dcf.field_label from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_label, (select group_concat(signatoryemail || '##' || type) from(select ds.signatoryemail, dcf.type from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_type, (select group_concat(signatoryemail || '##' || value) from(select ds.signatoryemail, dcf.value from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_value, (select group_concat(signatoryemail || '##' || default_value) from(select ds.signatoryemail, dcf.default_value from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_default_value FROM dds_created_metadata dcm where dcm.docreference = @DOC_REF_ID;";
                // One connection serves every reference in the list and is disposed after the
                // loop. If fnConnectToDatabase could not open the file it returns null, the
                // command built from it is null too, and the exception from using it lands in the
                // outer catch, which sets strError.
                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    foreach(var r in lstDocReferenceNos)
                    {
                        // A fresh command per reference, so each run starts with exactly one
                        // binding for @DOC_REF_ID instead of adding the name again to a reused
                        // command.
                        using (SqliteCommand mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                        {
                            // Created before the read so that a reference with no row is still
                            // represented by an empty object when it is added to the result list
                            // further down.
                            objSecureSignDocument = new SecureSignDocument();
                            mySqlCommand.Parameters.AddWithValue("@DOC_REF_ID", r);

                            using (SqliteDataReader reader = mySqlCommand.ExecuteReader())
                            {
                                // docreference is declared UNIQUE in the schema, so at most one
                                // row comes back and only that row is read.
                                if(reader.Read())
                                {
                                    // reading creation date
                                    try
                                    {
                                        // creationdate is parsed with the invariant culture; text
                                        // that doesn't parse is ignored here and CreationDate
                                        // keeps its default value.
                                        DateTime dtCreationDateTime = Convert.ToDateTime(reader["creationdate"].ToString(), CultureInfo.InvariantCulture);
                                        objSecureSignDocument.CreationDate = dtCreationDateTime;
                                    }
                                    catch (Exception) { }
                                    // reading the document owner
                                    string strDocOwner = reader["lid"].ToString();
                                    // reading the reference number
                                    string strReferenceNo = reader["docreference"].ToString();
                                    // reading the signing method
                                    string strSignMethod = reader["signtype"].ToString();
                                    // reading the document subject
                                    string strDocSubject = reader["docsubject"].ToString();
                                    // reading the document status
                                    string strDocStatus = reader["docstatus"].ToString();
                                    // reading the document message
                                    string strDocMessage = reader["docmessage"].ToString();
                                    // reading the document file name
                                    string strFileName = reader["docfilename"].ToString();
                                    // reading the allowed expiry
                                    string strAllowExpiry = reader["allowexpiry"].ToString();
                                    // reading the allow supporting document download
                                    string strAllowSupportingDocDownload = reader["allowsupportingdocdownload"].ToString();
                                    // reading the show consent for each every doc
                                    string strShowConsentForEveryDoc = reader["showconsentforeverydoc"].ToString();
                                    // reading the continue signing on reject
                                    string strContinueSequenceOnReject = reader["continuesequenceonreject"].ToString();
                                    // reading the consent text
                                    string strConsentText = reader["consent_text"].ToString();
                                    // reading the template id
                                    string strTemplateId = reader["template_id"].ToString();
                                    // reading the signatoryemail
                                    string strSignatories = reader["signatories"].ToString();
                                    // reading the displayableName
                                    string strSignatorydisplaynames = reader["signatorydisplayname"].ToString();
                                    // reading the signatoryorder
                                    string strSignatoryorders = reader["signatoryorder"].ToString();
                                    // reading the hassigned
                                    string strHassignedvalues = reader["hassigned"].ToString();
                                    // reading the addedasreviewer
                                    string straddedasreviewer = reader["addedasreviewer"].ToString();
                                    // reading the hasdeclined
                                    string strHasDeclinedvalues = reader["hasdeclined"].ToString();
                                    // reading the declinedreason
                                    string strDeclinedreason = reader["declinedreason"].ToString();
                                    // reading the signdatetime
                                    string strSigndatetime = reader["signdatetime"].ToString();
                                    // reading the notificationremindercount
                                    string strNotificationremindercount = reader["notificationremindercount"].ToString();
                                    // reading the consentstatus
                                    string strConsentstatus = reader["consentstatus"].ToString();
                                    // reading the signused
                                    string strSignused = reader["signused"].ToString();
                                    // reading the stampused
                                    string strStampused = reader["stampused"].ToString();
                                    //reading the signatorydesignation
                                    string strsignatorydesignation = reader["signatorydesignation"].ToString();
                                    //reading the usethisname
                                    string strusethisname = reader["usethisname"].ToString();
                                    //reading the customfield lables
                                    string strCustomfield_label = reader["customfield_label"].ToString();
                                    //reading the customfield types
                                    string strCustomfield_type = reader["customfield_type"].ToString();
                                    //reading the customfield value
                                    string strCustomfield_value = reader["customfield_value"].ToString();
                                    //reading the customfield default value
                                    string strCustomfield_default_value = reader["customfield_default_value"].ToString();

                                    // A SQL NULL arrives as DBNull.Value, whose text is empty, so
                                    // it gives false just like "0". InsertIntoDDSMetadata writes 1
                                    // or 0 into this TEXT column, which SQLite keeps as the text
                                    // "1" or "0", and only "1" gives true.
                                    if (reader["created_on_newux"] != null)
                                    {
                                        if (reader["created_on_newux"].ToString() == "1")
                                        {
                                            objSecureSignDocument.created_on_newux = true;
                                        }
                                        else
                                        {
                                            objSecureSignDocument.created_on_newux = false;
                                        }
                                    }
                                    // metadata_info and supporting_document are copied as text; a
                                    // SQL NULL comes back as DBNull.Value and so becomes an empty
                                    // string, not null.
                                    object objMetadataInfoValue = reader["metadata_info"];
                                    if (objMetadataInfoValue != null)
                                    {
                                        objSecureSignDocument.strMetadataInfo = objMetadataInfoValue.ToString();
                                    }
                                    object objSupportDocumentName = reader["supporting_document"];
                                    if (objSupportDocumentName != null)
                                    {
                                        objSecureSignDocument.strSupportingDocument = objSupportDocumentName.ToString();
                                    }

                                    // The plain text columns are copied as read; a NULL column
                                    // reaches these fields as an empty string because each value
                                    // went through ToString().
                                    objSecureSignDocument.document_message = strDocMessage;
                                    objSecureSignDocument.document_owner = strDocOwner;
                                    objSecureSignDocument.document_Reference = strReferenceNo;
                                    objSecureSignDocument.document_subject = strDocSubject;
                                    objSecureSignDocument.document_status = strDocStatus;
                                    objSecureSignDocument.sign_method = strSignMethod;
                                    objSecureSignDocument.document_file_name = strFileName;
                                    objSecureSignDocument.allow_Expiry = strAllowExpiry;
                                    objSecureSignDocument.consentText = strConsentText;
                                    objSecureSignDocument.templateUsed = strTemplateId;

                                    // The three flags are stored as integers:
                                    // InsertIntoDDSMetadata binds bools, which the SQLite provider
                                    // writes as 1 or 0. Any nonzero value gives true and "0" gives
                                    // false. Text that Convert.ToInt16 rejects, such as the empty
                                    // string from a NULL column, throws before the flag is
                                    // touched, so the flag keeps its default.
                                    try
                                    {
                                        Int16 iAllowSupportingDocDownload = Convert.ToInt16(strAllowSupportingDocDownload);
                                        objSecureSignDocument.allowSupportingDocDownload = false;
                                        if (iAllowSupportingDocDownload != 0)
                                        {
                                            objSecureSignDocument.allowSupportingDocDownload = true;
                                        }
                                    }
                                    catch (Exception) { }
                                    // Same rule as the download flag: "1" gives true, "0" gives
                                    // false, an empty or non-numeric value leaves the default.
                                    try
                                    {
                                        Int16 iShowConsentForEveryDoc = Convert.ToInt16(strShowConsentForEveryDoc);
                                        objSecureSignDocument.showConsentForEveryDoc = false;
                                        if (iShowConsentForEveryDoc != 0)
                                        {
                                            objSecureSignDocument.showConsentForEveryDoc = true;
                                        }
                                    }
                                    catch (Exception) { }
                                    // Same rule again; this flag is also read by
                                    // UpdateDocStatus_for_CompleteSigning, where "0" means a
                                    // decline stops a sequential document.
                                    try
                                    {
                                        Int16 iContinueSequenceOnReject = Convert.ToInt16(strContinueSequenceOnReject);
                                        objSecureSignDocument.continueSequenceOnReject = false;
                                        if (iContinueSequenceOnReject != 0)
                                        {
                                            objSecureSignDocument.continueSequenceOnReject = true;
                                        }
                                    }
                                    catch (Exception) { }

                                    //process the signatory info parameters
                                    List<string> lstSignatories = new List<string>();
                                    // Emails, orders and reminder counts are split with
                                    // RemoveEmptyEntries, and the email list decides how many
                                    // SignatoryInfo objects are built: a string holding two
                                    // comma-separated addresses makes two.
                                    if (!string.IsNullOrEmpty(strSignatories))
                                    {
                                        lstSignatories = strSignatories.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                    }
                                    List<string> lstsignatorydisplaynames = new List<string>();
                                    if (!string.IsNullOrEmpty(strSignatorydisplaynames))
                                    {
                                        // Names are split on the same '$@#@$' separator the query
                                        // used, so a name such as 'Smith, Jo' stays one entry
                                        // instead of breaking at its comma.
                                        lstsignatorydisplaynames = strSignatorydisplaynames.Split(new string[] { "$@#@$" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                    }
                                    List<string> lstorders = new List<string>();
                                    if (!string.IsNullOrEmpty(strSignatoryorders))
                                    {
                                        lstorders = strSignatoryorders.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                    }

                                    // These splits keep empty entries so that positions stay
                                    // aligned with the email list: a value of '1,0,1' gives
                                    // ['1','0','1'], and index 1 belongs to the second signatory.
                                    List<string> lstSigned = new List<string>();
                                    if (!string.IsNullOrEmpty(strHassignedvalues))
                                    {
                                        lstSigned = strHassignedvalues.Split(new char[] { ',' }).ToList();
                                    }

                                    List<string> lstaddedasreviewer = new List<string>();
                                    if (!string.IsNullOrEmpty(straddedasreviewer))
                                    {
                                        lstaddedasreviewer = straddedasreviewer.Split(new char[] { ',' }).ToList();
                                    }

                                    List<string> lstusethisname = new List<string>();
                                    if (!string.IsNullOrEmpty(strusethisname))
                                    {
                                        lstusethisname = strusethisname.Split(new char[] { ',' }).ToList();
                                    }

                                    List<string> lstsignatorydesignation = new List<string>();
                                    if (!string.IsNullOrEmpty(strsignatorydesignation))
                                    {
                                        lstsignatorydesignation = strsignatorydesignation.Split(new char[] { ',' }).ToList();
                                    }

                                    List<string> lstHasDeclined = new List<string>();
                                    if (!string.IsNullOrEmpty(strHasDeclinedvalues))
                                    {
                                        lstHasDeclined = strHasDeclinedvalues.Split(new char[] { ',' }).ToList();
                                    }
                                    List<string> lstDeclinedReason = new List<string>();
                                    if (!string.IsNullOrEmpty(strDeclinedreason))
                                    {
                                        // Because the query turns an empty reason into 'NA', every
                                        // signatory contributes an entry: 'NA$@#@$Too late' gives
                                        // ['NA','Too late'], and the first signatory's
                                        // DeclineReason becomes 'NA', not an empty string.
                                        lstDeclinedReason = strDeclinedreason.Split(new string[] { "$@#@$" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                    }
                                    List<string> lstNotificationReminderCount = new List<string>();
                                    if (!string.IsNullOrEmpty(strNotificationremindercount))
                                    {
                                        lstNotificationReminderCount = strNotificationremindercount.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                    }
                                    List<string> lstConsentStatus = new List<string>();
                                    if (!string.IsNullOrEmpty(strConsentstatus))
                                    {
                                        lstConsentStatus = strConsentstatus.Split(new char[] { ',' }).ToList();
                                    }
                                    List<string> lstsignused = new List<string>();
                                    if (!string.IsNullOrEmpty(strSignused))
                                    {
                                        lstsignused = strSignused.Split(new char[] { ',' }).ToList();
                                    }
                                    List<string> lststampused = new List<string>();
                                    if (!string.IsNullOrEmpty(strStampused))
                                    {
                                        lststampused = strStampused.Split(new char[] { ',' }).ToList();
                                    }
                                    // Sign times follow the same 'NA' rule in the query, so a
                                    // signatory who has not signed ends up with SignDateTime 'NA'
                                    // rather than an empty string.
                                    List<string> lstSigndatetime = new List<string>();
                                    if (!string.IsNullOrEmpty(strSigndatetime))
                                    {
                                        lstSigndatetime = strSigndatetime.Split(new char[] { ',' }).ToList();
                                    }
                                    List<string> lstCustomFieldLabels = new List<string>();
                                    if (!string.IsNullOrEmpty(strCustomfield_label))
                                    {
                                        lstCustomFieldLabels = strCustomfield_label.Split(new char[] { ',' }).ToList();
                                    }
                                    List<string> lstCustomFieldValues = new List<string>();
                                    if (!string.IsNullOrEmpty(strCustomfield_value))
                                    {
                                        lstCustomFieldValues = strCustomfield_value.Split(new char[] { ',' }).ToList();
                                    }

                                    // Set to an empty list first so a document without signatories
                                    // returns an empty list, never null.
                                    objSecureSignDocument.lstSignatoryInfo = new List<SignatoryInfo>();
                                    if (lstSignatories != null && lstSignatories.Count > 0)
                                    {
                                        List<SignatoryInfo> lstinfo = new List<SignatoryInfo>();
                                        // Every list is read at the same index, which pairs the
                                        // values only if the query returned each column's values
                                        // in the same signatory order.
                                        for (int loop = 0; loop < lstSignatories.Count; loop++)
                                        {
                                            SignatoryInfo objNewSignatoryInfo = new SignatoryInfo();
                                            objNewSignatoryInfo.SignatoryEmail = lstSignatories[loop];

                                            objNewSignatoryInfo.consentstatus = string.Empty;
                                            // Each optional list is guarded by Count > loop, so a
                                            // shorter list leaves later signatories with the
                                            // default set just above instead of throwing.
                                            if (lstConsentStatus != null && lstConsentStatus.Count > loop)
                                            {
                                                objNewSignatoryInfo.consentstatus = lstConsentStatus[loop];
                                            }

                                            //sno
                                            if (lstorders != null && lstorders.Count == lstSignatories.Count)
                                            {
                                                // Order is applied only when exactly one value
                                                // exists per email; otherwise every signatory keeps
                                                // the default and the sort further down keeps query
                                                // order. A non-numeric value throws here with no
                                                // local catch, ending the whole call in the outer
                                                // catch.
                                                objNewSignatoryInfo.SignatoryOrderforNotification = Convert.ToInt32(lstorders[loop]);
                                            }
                                            //signatory_name
                                            if (lstsignatorydisplaynames != null && lstsignatorydisplaynames.Count == lstSignatories.Count)
                                            {
                                                // Display names need the same exact count match; on
                                                // any mismatch SignatoryName is left unset for every
                                                // signatory of the document.
                                                objNewSignatoryInfo.SignatoryName = lstsignatorydisplaynames[loop];
                                            }

                                            // signed or not
                                            objNewSignatoryInfo.SignStatus = "";
                                            // SignStatus becomes "Yes" for any nonzero number,
                                            // "No" for 0, and stays "" when the entry is empty or
                                            // not a number. For '1,0' the first signatory gets
                                            // "Yes" and the second "No"; InsertIntoDDSMetadata
                                            // maps "Yes" back to 1.
                                            if (lstSigned != null && lstSigned.Count > loop)
                                            {
                                                try
                                                {
                                                    string strStatus = lstSigned[loop];
                                                    if (!string.IsNullOrEmpty(strStatus))
                                                    {
                                                        if (Convert.ToInt16(strStatus) != 0)
                                                        {
                                                            objNewSignatoryInfo.SignStatus = "Yes";
                                                        }
                                                        else
                                                        {
                                                            objNewSignatoryInfo.SignStatus = "No";
                                                        }
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                            //addedasreviewer
                                            if (lstaddedasreviewer != null && lstaddedasreviewer.Count > loop)
                                            {
                                                // addedasreviewer is left unset when the entry is
                                                // empty or not a number; otherwise any nonzero value
                                                // means true.
                                                try
                                                {
                                                    string strStatus = lstaddedasreviewer[loop];
                                                    if (!string.IsNullOrEmpty(strStatus))
                                                    {
                                                        if (Convert.ToInt16(strStatus) != 0)
                                                        {
                                                            objNewSignatoryInfo.addedasreviewer = true;
                                                        }
                                                        else
                                                        {
                                                            objNewSignatoryInfo.addedasreviewer = false;
                                                        }
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                            //bUseThisName
                                            if (lstusethisname != null && lstusethisname.Count > loop)
                                            {
                                                // usethisname arrives as 'NA' when the column was
                                                // empty, which Convert.ToInt16 rejects, so
                                                // bUseThisName keeps its default in that case.
                                                try
                                                {
                                                    string strStatus = lstusethisname[loop];
                                                    if (!string.IsNullOrEmpty(strStatus))
                                                    {
                                                        if (Convert.ToInt16(strStatus) != 0)
                                                        {
                                                            objNewSignatoryInfo.bUseThisName = true;
                                                        }
                                                        else
                                                        {
                                                            objNewSignatoryInfo.bUseThisName = false;
                                                        }
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                            //strsignatorydesignations
                                            objNewSignatoryInfo.strDesignation = string.Empty;
                                            // Designations come through with 'NA' for empty
                                            // values, so a signatory without one gets 'NA' in
                                            // strDesignation rather than an empty string.
                                            if (lstsignatorydesignation != null && lstsignatorydesignation.Count > loop)
                                            {
                                                objNewSignatoryInfo.strDesignation = lstsignatorydesignation[loop];
                                            }
                                            // HasDeclined
                                            objNewSignatoryInfo.HasDeclined = false;
                                            // HasDeclined starts false and only a nonzero number
                                            // turns it on; empty or unparseable values keep false.
                                            if (lstHasDeclined != null && lstHasDeclined.Count > loop)
                                            {
                                                try
                                                {
                                                    string strDeclined = lstHasDeclined[loop];
                                                    if (!string.IsNullOrEmpty(strDeclined))
                                                    {
                                                        if (Convert.ToInt16(strDeclined) != 0)
                                                        {
                                                            objNewSignatoryInfo.HasDeclined = true;
                                                        }
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                            //DeclineReason
                                            objNewSignatoryInfo.DeclineReason = string.Empty;
                                            if (lstDeclinedReason != null && lstDeclinedReason.Count > loop)
                                            {
                                                objNewSignatoryInfo.DeclineReason = lstDeclinedReason[loop];
                                            }
                                            //stampused
                                            objNewSignatoryInfo.stampused = string.Empty;
                                            // Stamp and signature values are copied as text,
                                            // including the 'NA' placeholder the query puts in for
                                            // empty columns.
                                            if (lststampused != null && lststampused.Count > loop)
                                            {
                                                objNewSignatoryInfo.stampused = lststampused[loop];
                                            }
                                            //signused
                                            objNewSignatoryInfo.signused = string.Empty;
                                            if (lstsignused != null && lstsignused.Count > loop)
                                            {
                                                objNewSignatoryInfo.signused = lstsignused[loop];
                                            }
                                            // Sign DateTime
                                            objNewSignatoryInfo.SignDateTime = string.Empty;
                                            if (lstSigndatetime != null && lstSigndatetime.Count > loop)
                                            {
                                                try
                                                {
                                                    string strSignDate = lstSigndatetime[loop];
                                                    if (!string.IsNullOrEmpty(strSignDate))
                                                    {
                                                        objNewSignatoryInfo.SignDateTime = strSignDate;
                                                    }
                                                }
                                                catch (Exception) { }
                                            }

                                            lstinfo.Add(objNewSignatoryInfo);
                                        }

                                        // OrderBy is a stable sort, so signatories with equal
                                        // SignatoryOrderforNotification keep the order the query
                                        // gave them: orders 2, 1, 2 for signatories a, b, c give
                                        // b, a, c.
                                        lstinfo = lstinfo.OrderBy(m => m.SignatoryOrderforNotification).ToList();

                                        objSecureSignDocument.lstSignatoryInfo = lstinfo;

                                    }
                                }
                            }
                        }

                        // Added even when no row matched, so every input reference has an entry up
                        // to the point of any failure.
                        lstSecureSignDocuments.Add(objSecureSignDocument);
                    }

                    }
                }
            catch (Exception ex)
            {
                // Clearing this local has no effect on the list already built; the caller gets the
                // documents processed before the exception and the message in strError.
                objSecureSignDocument = null;
                strError = ex.Message;
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return lstSecureSignDocuments;
        }

        /// <summary>
        /// Deletes the document's rows from dds_documents by docrefid. Returns 0 when the statement
        /// ran, including when no row matched, and -1 only when the affected count is negative; an
        /// exception is logged and also returns 0.
        /// </summary>
        public int DeleteDDSDocumentForToBeSignedData(string strDocRefId)
        {
            int iReturnValue = 0;
            try
            {
                MySqlCommand mySqlCommand = null;
                int iAffectedRows = 0;
                string strErrorMessage = string.Empty;

                // This delete goes to the MySQL database named by the "quatefendds" connection
                // string, not to the local SQLite file used elsewhere in this class.
                using (MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendds")))
                {
                    // MySqlConnection does not open itself, so Open must precede the command; the
                    // using blocks close and dispose it even if ExecuteNonQuery throws.
                    connection.Open();
                    using (mySqlCommand = new MySqlCommand("delete from dds_documents where docrefid=@docrefid;", connection))
                    {

                        mySqlCommand.Parameters.AddWithValue("@docrefid", strDocRefId);
                        iAffectedRows = mySqlCommand.ExecuteNonQuery();
                    }
                }

                if (iAffectedRows < 0)
                {
                    iReturnValue = -1;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return iReturnValue;
        }

        /// <summary>
        /// Removes a document and its children from the SQLite file in three steps: the custom
        /// fields of its signatories, then the signatories, then the metadata row, so no child row
        /// is left pointing at a parent that is gone. Returns 0 on success, including a reference
        /// with no rows at all, -1 when a delete reports a negative count, and 0 after a logged
        /// exception.
        /// </summary>
        public int DeleteDDSDocumentMetaData(string strDocRefId, string strDBBaseFolder)
        {
            int iReturnValue = 0;
            string query = string.Empty;
            string strErrorMessage = string.Empty;
            try
            {
                SqliteCommand mySqlCommand = null;
                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    string strSignatoryids = string.Empty;
                    // Collects the ids of every signatory on the document first, because
                    // dds_custom_fields links to signatories, not to the document.
                    query = @"select ds.dds_signatories_id from dds_signatories ds inner join dds_created_metadata dcm on dcm.dds_created_metadata_id=ds.dds_created_metadata_id where dcm.docreference=@docreference;";
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        mySqlCommand.Parameters.AddWithValue("@docreference", strDocRefId);
                        using (SqliteDataReader reader = mySqlCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Builds a comma list of ids: ids 4 and 7 give "4,7," here, and
                                // the TrimEnd below turns that into "4,7".
                                strSignatoryids = strSignatoryids + reader["dds_signatories_id"].ToString().Trim() + ",";
                            }
                        }
                    }
                    strSignatoryids = strSignatoryids.TrimEnd(new char[] { ',' });

                    int iCustomfieldRowsAffedted = 0;
                    // With no signatories the string is empty, both child deletes are skipped, the
                    // count stays 0, and the metadata delete still runs.
                    if (!string.IsNullOrEmpty(strSignatoryids))
                    {
                        // The ids are the integer keys just read from the table and are placed
                        // straight into the IN list, because one bound parameter stands for one
                        // value and can't expand into a list.
                        query = @"delete from dds_custom_fields where dds_signatories_id in(" + strSignatoryids + ");";
                        using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                        {
                            iCustomfieldRowsAffedted = mySqlCommand.ExecuteNonQuery();
                        }
                    }
                    if (!string.IsNullOrEmpty(strSignatoryids))
                    {
                        query = @"delete from dds_signatories where dds_signatories_id in(" + strSignatoryids + ");";
                        using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                        {
                            // The same counter now holds the signatory delete count, which gates
                            // the metadata delete below; the custom field count it held before is
                            // overwritten.
                            iCustomfieldRowsAffedted = mySqlCommand.ExecuteNonQuery();
                        }
                    }

                    // ExecuteNonQuery reports the rows deleted, so any value from 0 upward counts
                    // as success and lets the parent row go.
                    if (iCustomfieldRowsAffedted >= 0)
                    {
                        query = @"delete from dds_created_metadata where docreference=@docreference";
                        using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                        {
                            mySqlCommand.Parameters.AddWithValue("@docreference", strDocRefId);
                            iCustomfieldRowsAffedted = mySqlCommand.ExecuteNonQuery();
                        }
                        if (iCustomfieldRowsAffedted < 0)
                        {
                            iReturnValue = -1;
                        }
                    }
                    else
                    {
                        iReturnValue = -1;
                    }


                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");

            }
            return iReturnValue;
        }

        /// <summary>
        /// Soft-deletes a template: the row stays, is_deleted becomes 1 and modified gets the
        /// current UTC time. Returns the rows changed, so 0 means no template with that name or a
        /// logged failure; the name match ignores case because the column is COLLATE NOCASE. The
        /// no-name listing in GetListOfddsdoctemplatesConfigured filters on is_deleted=0, while
        /// lookups by file name in GetDDSTemplateData and GetTemplateDataFromReferenceNo still find
        /// the row.
        /// </summary>
        public int DeleteDocumentTemplate(string strTemplateFileName, string strDBBaseFolder)
        {
            int iEffectedRows = 0;
            try
            {
                string strQuery = string.Empty;
                strQuery = @"update dds_templates set modified=@modified,is_deleted=1 where template_file_name=@templatefile;";

                SqliteCommand mySqlCommand = null;

                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(strQuery, connection))
                    {

                        // The DateTime value is handed to the SQLite provider, which stores it as
                        // text in the modified column.
                        mySqlCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                        mySqlCommand.Parameters.AddWithValue("@templatefile", strTemplateFileName);
                        // Every row whose template_file_name matches is updated, since the column
                        // carries no UNIQUE constraint.
                        iEffectedRows = mySqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");

            }
            return iEffectedRows;
        }

        /// <summary>
        /// Reports whether the document row has created_on_newux set to "1", and hands back its
        /// merged_file_info and docfilename through the out parameters. When no row matches, or
        /// after a logged failure before the read, it returns false with both outputs empty; a NULL
        /// column also comes back as an empty string.
        /// </summary>
        public bool fnIsDocumentCreatedFromNewUX(string strDocReferenceNo, out string strMergedFileInfo, out string strDocfilename, string strDBBaseFolder = "")
        {
            bool bCreatedFromNewUX = false;
            string query = "";
            string createdfromnewux = string.Empty;
            strMergedFileInfo = string.Empty;
            strDocfilename = string.Empty;
            try
            {
                query = "select created_on_newux,merged_file_info,docfilename from dds_created_metadata where docreference=@docrefid";
                SqliteCommand mySqlCommand = null;
                SqliteDataReader reader = null;
                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        mySqlCommand.Parameters.AddWithValue("@docrefid", strDocReferenceNo);
                        using (reader = mySqlCommand.ExecuteReader())
                        {
                            // docreference is unique, so the loop reads at most one row.
                            while (reader.Read())
                            {
                                createdfromnewux = reader["created_on_newux"].ToString();
                                strMergedFileInfo = reader["merged_file_info"].ToString();
                                strDocfilename = reader["docfilename"].ToString();
                            }
                        }
                    }

                }
                // Only the exact text "1" counts; "0", an empty value or any other text gives
                // false.
                if (!string.IsNullOrEmpty(createdfromnewux) && createdfromnewux == "1")
                {
                    bCreatedFromNewUX = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSHandler of KHelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return bCreatedFromNewUX;
        }

        /// <summary>
        /// Loads one document with its signatories the same way fnGetMultipleDocDetails does, and
        /// when the document names a template also resolves custom fields against that template's
        /// decrypted metadata. Signatory custom fields end up keyed by slot name, CustomField1 to
        /// CustomField5, holding the signatory's value, and the document's customfields map each
        /// slot name to its label. Returns an object with default values when no row matches, and
        /// null with strError set when an exception escapes.
        /// </summary>
        public SecureSignDocument fnGetDocumentWithReferenceNo(string strDocReferenceNo, out string strError, string strDBBaseFolder = "")
        {
            // Created up front so a reference with no row returns an object with default values
            // rather than null.
            SecureSignDocument objSecureSignDocument = new SecureSignDocument();
            string query = "";
            strError = string.Empty;
            string activationMessage = string.Empty;
            try
            {
                string returnMessage = string.Empty;

                SqliteCommand mySqlCommand = null;
                SqliteDataReader reader = null;


                // Same aggregate query as in fnGetMultipleDocDetails; the custom field columns
                // matter here because the code below resolves them against the template.
                query = @"select dcm.*,(select group_concat(signatoryemail) from(select signatoryemail from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatories, (select group_concat(signatorydisplayname, '$@#@$') from(select signatorydisplayname from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatorydisplayname, (select group_concat(signatoryorder) from(select signatoryorder from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatoryorder, (select group_concat(hassigned) from(select hassigned from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as hassigned, (select group_concat(addedasreviewer) from(select addedasreviewer from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as addedasreviewer, (select group_concat(hasdeclined) from(select hasdeclined from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as hasdeclined, (select group_concat(declinedreason, '$@#@$') from(select case when declinedreason is NULL or declinedreason is '' then 'NA' else declinedreason end as declinedreason from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as declinedreason, (select group_concat(signdatetime) from(select case when signdatetime is NULL or signdatetime is '' then 'NA' else signdatetime end as signdatetime from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signdatetime, (select group_concat(notificationremindercount) from(select notificationremindercount from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as notificationremindercount, (select group_concat(consentstatus) from(select case when consentstatus is NULL or consentstatus is '' then 'NA' else consentstatus end as consentstatus from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as consentstatus, (select group_concat(signused) from(select case when signused is NULL or signused is '' then 'NA' else signused end as signused from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signused, (select group_concat(stampused) from(select case when stampused is NULL or stampused is '' then 'NA' else stampused end as stampused from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as stampused,(select group_concat(signatorydesignation) from(select case when signatorydesignation is NULL or signatorydesignation is '' then 'NA' else signatorydesignation end as signatorydesignation from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as signatorydesignation,(select group_concat(usethisname) from(select case when usethisname is NULL or usethisname is '' then 'NA' else usethisname end as usethisname from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id = dcm.dds_created_metadata_id where dcm.docreference = @DOC_REF_ID) as y) as usethisname, (select group_concat(signatoryemail || '##' || field_label) from(select ds.signatoryemail, dcf.field_label from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_label, (select group_concat(signatoryemail || '##' || type) from(select ds.signatoryemail, dcf.type from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_type, (select group_concat(signatoryemail || '##' || value) from(select ds.signatoryemail, dcf.value from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_value, (select group_concat(signatoryemail || '##' || default_value) from(select ds.signatoryemail, dcf.default_value from dds_created_metadata dcm inner join dds_signatories ds on ds.dds_created_metadata_id = dcm.dds_created_metadata_id inner join dds_custom_fields dcf on ds.dds_signatories_id = dcf.dds_signatories_id where dcm.docreference = @DOC_REF_ID)) as customfield_default_value FROM dds_created_metadata dcm where dcm.docreference = @DOC_REF_ID;";
                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        mySqlCommand.Parameters.AddWithValue("@DOC_REF_ID", strDocReferenceNo);

                        using (reader = mySqlCommand.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // reading creation date
                                try
                                {
                                    DateTime dtCreationDateTime = Convert.ToDateTime(reader["creationdate"].ToString(), CultureInfo.InvariantCulture);
                                    objSecureSignDocument.CreationDate = dtCreationDateTime;
                                }
                                catch (Exception) { }
                                // reading the document owner
                                string strDocOwner = reader["lid"].ToString();
                                // reading the reference number
                                string strDocReferenceNumber = reader["docreference"].ToString();
                                // reading the signing method
                                string strSignMethod = reader["signtype"].ToString();
                                // reading the document subject
                                string strDocSubject = reader["docsubject"].ToString();
                                // reading the document status
                                string strDocStatus = reader["docstatus"].ToString();
                                // reading the document message
                                string strDocMessage = reader["docmessage"].ToString();
                                // reading the document file name
                                string strFileName = reader["docfilename"].ToString();
                                // reading the allowed expiry
                                string strAllowExpiry = reader["allowexpiry"].ToString();
                                // reading the show consent for each every doc
                                string strShowConsentForEveryDoc = reader["showconsentforeverydoc"].ToString();
                                // reading the continue signing on reject
                                string strContinueSequenceOnReject = reader["continuesequenceonreject"].ToString();
                                // reading the consent text
                                string strConsentText = reader["consent_text"].ToString();
                                // reading the template id
                                string strTemplateId = reader["template_id"].ToString();
                                // reading the signatoryemail
                                string strSignatories = reader["signatories"].ToString();
                                // reading the displayableName
                                string strSignatorydisplaynames = reader["signatorydisplayname"].ToString();
                                // reading the signatoryorder
                                string strSignatoryorders = reader["signatoryorder"].ToString();
                                // reading the hassigned
                                string strHassignedvalues = reader["hassigned"].ToString();
                                // reading the addedasreviewer
                                string straddedasreviewer = reader["addedasreviewer"].ToString();
                                // reading the hasdeclined
                                string strHasDeclinedvalues = reader["hasdeclined"].ToString();
                                // reading the declinedreason
                                string strDeclinedreason = reader["declinedreason"].ToString();
                                // reading the signdatetime
                                string strSigndatetime = reader["signdatetime"].ToString();
                                // reading the notificationremindercount
                                string strNotificationremindercount = reader["notificationremindercount"].ToString();
                                // reading the allowsupportingdocdownload
                                string strAllowSupportingDocDown = reader["allowsupportingdocdownload"].ToString();
                                // reading the consentstatus
                                string strConsentstatus = reader["consentstatus"].ToString();
                                // reading the signused
                                string strSignused = reader["signused"].ToString();
                                // reading the stampused
                                string strStampused = reader["stampused"].ToString();
                                //reading the signatorydesignation
                                string strsignatorydesignation = reader["signatorydesignation"].ToString();
                                //reading the usethisname
                                string strusethisname = reader["usethisname"].ToString();
                                //reading the customfield lables
                                string strCustomfield_label = reader["customfield_label"].ToString();
                                //reading the customfield types
                                string strCustomfield_type = reader["customfield_type"].ToString();
                                //reading the customfield value
                                string strCustomfield_value = reader["customfield_value"].ToString();
                                //reading the customfield default value
                                string strCustomfield_default_value = reader["customfield_default_value"].ToString();

                                if (reader["created_on_newux"] != null)
                                {
                                    if (reader["created_on_newux"].ToString() == "1")
                                    {
                                        objSecureSignDocument.created_on_newux = true;
                                    }
                                    else
                                    {
                                        objSecureSignDocument.created_on_newux = false;
                                    }
                                }
                                object objMetadataInfoValue = reader["metadata_info"];
                                if (objMetadataInfoValue != null)
                                {
                                    objSecureSignDocument.strMetadataInfo = objMetadataInfoValue.ToString();
                                }
                                object objSupportDocumentName = reader["supporting_document"];
                                if (objSupportDocumentName != null)
                                {
                                    objSecureSignDocument.strSupportingDocument = objSupportDocumentName.ToString();
                                }

                                objSecureSignDocument.document_message = strDocMessage;
                                objSecureSignDocument.document_owner = strDocOwner;
                                objSecureSignDocument.document_Reference = strDocReferenceNumber;
                                objSecureSignDocument.document_subject = strDocSubject;
                                objSecureSignDocument.document_status = strDocStatus;
                                objSecureSignDocument.sign_method = strSignMethod;
                                objSecureSignDocument.document_file_name = strFileName;
                                objSecureSignDocument.allow_Expiry = strAllowExpiry;
                                objSecureSignDocument.consentText = strConsentText;
                                objSecureSignDocument.templateUsed = strTemplateId;

                                // Template metadata is loaded once, before the signatory loop, and
                                // reused for every signatory and for the document-level map
                                // further down. It stays empty when the document has no template,
                                // and every later use of it sits behind a templateUsed check.
                                string strTemplateMetadata = "";
                                if (!string.IsNullOrEmpty(strTemplateId))
                                {
                                    // The call's out value replaces strError, so a decryption
                                    // failure message can be returned together with a complete
                                    // document.
                                    strTemplateMetadata = GetTemplateDataFromReferenceNo(strTemplateId, out strError, strDBBaseFolder);
                                }



                                try
                                {
                                    Int16 iAllowSupportingDocDownload = Convert.ToInt16(strAllowSupportingDocDown);
                                    objSecureSignDocument.allowSupportingDocDownload = false;
                                    if (iAllowSupportingDocDownload != 0)
                                    {
                                        objSecureSignDocument.allowSupportingDocDownload = true;
                                    }
                                }
                                catch (Exception) { }


                                try
                                {
                                    Int16 iShowConsentForEveryDoc = Convert.ToInt16(strShowConsentForEveryDoc);
                                    objSecureSignDocument.showConsentForEveryDoc = false;
                                    if (iShowConsentForEveryDoc != 0)
                                    {
                                        objSecureSignDocument.showConsentForEveryDoc = true;
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    Int16 iContinueSequenceOnReject = Convert.ToInt16(strContinueSequenceOnReject);
                                    objSecureSignDocument.continueSequenceOnReject = false;
                                    if (iContinueSequenceOnReject != 0)
                                    {
                                        objSecureSignDocument.continueSequenceOnReject = true;
                                    }
                                }
                                catch (Exception) { }

                                //process the signatory info parameters
                                List<string> lstSignatories = new List<string>();
                                if (!string.IsNullOrEmpty(strSignatories))
                                {
                                    lstSignatories = strSignatories.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                                List<string> lstsignatorydisplaynames = new List<string>();
                                if (!string.IsNullOrEmpty(strSignatorydisplaynames))
                                {
                                    lstsignatorydisplaynames = strSignatorydisplaynames.Split(new string[] { "$@#@$" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                                List<string> lstorders = new List<string>();
                                if (!string.IsNullOrEmpty(strSignatoryorders))
                                {
                                    lstorders = strSignatoryorders.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }

                                List<string> lstSigned = new List<string>();
                                if (!string.IsNullOrEmpty(strHassignedvalues))
                                {
                                    lstSigned = strHassignedvalues.Split(new char[] { ',' }).ToList();
                                }

                                List<string> lstaddedasreviewer = new List<string>();
                                if (!string.IsNullOrEmpty(straddedasreviewer))
                                {
                                    lstaddedasreviewer = straddedasreviewer.Split(new char[] { ',' }).ToList();
                                }

                                List<string> lstusethisname = new List<string>();
                                if (!string.IsNullOrEmpty(strusethisname))
                                {
                                    lstusethisname = strusethisname.Split(new char[] { ',' }).ToList();
                                }

                                List<string> lstsignatorydesignation = new List<string>();
                                if (!string.IsNullOrEmpty(strsignatorydesignation))
                                {
                                    lstsignatorydesignation = strsignatorydesignation.Split(new char[] { ',' }).ToList();
                                }

                                List<string> lstHasDeclined = new List<string>();
                                if (!string.IsNullOrEmpty(strHasDeclinedvalues))
                                {
                                    lstHasDeclined = strHasDeclinedvalues.Split(new char[] { ',' }).ToList();
                                }
                                List<string> lstDeclinedReason = new List<string>();
                                if (!string.IsNullOrEmpty(strDeclinedreason))
                                {
                                    lstDeclinedReason = strDeclinedreason.Split(new string[] { "$@#@$" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                                List<string> lstNotificationReminderCount = new List<string>();
                                if (!string.IsNullOrEmpty(strNotificationremindercount))
                                {
                                    lstNotificationReminderCount = strNotificationremindercount.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                }
                                List<string> lstConsentStatus = new List<string>();
                                if (!string.IsNullOrEmpty(strConsentstatus))
                                {
                                    lstConsentStatus = strConsentstatus.Split(new char[] { ',' }).ToList();
                                }
                                List<string> lstsignused = new List<string>();
                                if (!string.IsNullOrEmpty(strSignused))
                                {
                                    lstsignused = strSignused.Split(new char[] { ',' }).ToList();
                                }
                                List<string> lststampused = new List<string>();
                                if (!string.IsNullOrEmpty(strStampused))
                                {
                                    lststampused = strStampused.Split(new char[] { ',' }).ToList();
                                }
                                List<string> lstSigndatetime = new List<string>();
                                if (!string.IsNullOrEmpty(strSigndatetime))
                                {
                                    lstSigndatetime = strSigndatetime.Split(new char[] { ',' }).ToList();
                                }
                                List<string> lstCustomFieldLabels = new List<string>();
                                if (!string.IsNullOrEmpty(strCustomfield_label))
                                {
                                    lstCustomFieldLabels = strCustomfield_label.Split(new char[] { ',' }).ToList();
                                }
                                List<string> lstCustomFieldValues = new List<string>();
                                if (!string.IsNullOrEmpty(strCustomfield_value))
                                {
                                    lstCustomFieldValues = strCustomfield_value.Split(new char[] { ',' }).ToList();
                                }

                                objSecureSignDocument.lstSignatoryInfo = new List<SignatoryInfo>();
                                if (lstSignatories != null && lstSignatories.Count > 0)
                                {
                                    List<SignatoryInfo> lstinfo = new List<SignatoryInfo>();
                                    // The per-signatory mapping here matches
                                    // fnGetMultipleDocDetails step for step, including the 'NA'
                                    // values and the exact-count rules for order and display name;
                                    // only the custom field block further down is added.
                                    for (int loop = 0; loop < lstSignatories.Count; loop++)
                                    {
                                        SignatoryInfo objNewSignatoryInfo = new SignatoryInfo();
                                        objNewSignatoryInfo.SignatoryEmail = lstSignatories[loop];

                                        objNewSignatoryInfo.consentstatus = string.Empty;
                                        if (lstConsentStatus != null && lstConsentStatus.Count > loop)
                                        {
                                            objNewSignatoryInfo.consentstatus = lstConsentStatus[loop];
                                        }

                                        //sno
                                        if (lstorders != null && lstorders.Count == lstSignatories.Count)
                                        {
                                            objNewSignatoryInfo.SignatoryOrderforNotification = Convert.ToInt32(lstorders[loop]);
                                        }
                                        //signatory_name
                                        if (lstsignatorydisplaynames != null && lstsignatorydisplaynames.Count == lstSignatories.Count)
                                        {
                                            objNewSignatoryInfo.SignatoryName = lstsignatorydisplaynames[loop];
                                        }

                                        // signed or not
                                        objNewSignatoryInfo.SignStatus = "";
                                        if (lstSigned != null && lstSigned.Count > loop)
                                        {
                                            try
                                            {
                                                string strStatus = lstSigned[loop];
                                                if (!string.IsNullOrEmpty(strStatus))
                                                {
                                                    if (Convert.ToInt16(strStatus) != 0)
                                                    {
                                                        objNewSignatoryInfo.SignStatus = "Yes";
                                                    }
                                                    else
                                                    {
                                                        objNewSignatoryInfo.SignStatus = "No";
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                        //addedasreviewer
                                        if (lstaddedasreviewer != null && lstaddedasreviewer.Count > loop)
                                        {
                                            try
                                            {
                                                string strStatus = lstaddedasreviewer[loop];
                                                if (!string.IsNullOrEmpty(strStatus))
                                                {
                                                    if (Convert.ToInt16(strStatus) != 0)
                                                    {
                                                        objNewSignatoryInfo.addedasreviewer = true;
                                                    }
                                                    else
                                                    {
                                                        objNewSignatoryInfo.addedasreviewer = false;
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                        //bUseThisName
                                        if (lstusethisname != null && lstusethisname.Count > loop)
                                        {
                                            try
                                            {
                                                string strStatus = lstusethisname[loop];
                                                if (!string.IsNullOrEmpty(strStatus))
                                                {
                                                    if (Convert.ToInt16(strStatus) != 0)
                                                    {
                                                        objNewSignatoryInfo.bUseThisName = true;
                                                    }
                                                    else
                                                    {
                                                        objNewSignatoryInfo.bUseThisName = false;
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                        //strsignatorydesignations
                                        objNewSignatoryInfo.strDesignation = string.Empty;
                                        if (lstsignatorydesignation != null && lstsignatorydesignation.Count > loop)
                                        {
                                            objNewSignatoryInfo.strDesignation = lstsignatorydesignation[loop];
                                        }
                                        // HasDeclined
                                        objNewSignatoryInfo.HasDeclined = false;
                                        if (lstHasDeclined != null && lstHasDeclined.Count > loop)
                                        {
                                            try
                                            {
                                                string strDeclined = lstHasDeclined[loop];
                                                if (!string.IsNullOrEmpty(strDeclined))
                                                {
                                                    if (Convert.ToInt16(strDeclined) != 0)
                                                    {
                                                        objNewSignatoryInfo.HasDeclined = true;
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                        //DeclineReason
                                        objNewSignatoryInfo.DeclineReason = string.Empty;
                                        if (lstDeclinedReason != null && lstDeclinedReason.Count > loop)
                                        {
                                            objNewSignatoryInfo.DeclineReason = lstDeclinedReason[loop];
                                        }
                                        //stampused
                                        objNewSignatoryInfo.stampused = string.Empty;
                                        if (lststampused != null && lststampused.Count > loop)
                                        {
                                            objNewSignatoryInfo.stampused = lststampused[loop];
                                        }
                                        //signused
                                        objNewSignatoryInfo.signused = string.Empty;
                                        if (lstsignused != null && lstsignused.Count > loop)
                                        {
                                            objNewSignatoryInfo.signused = lstsignused[loop];
                                        }
                                        // Sign DateTime
                                        objNewSignatoryInfo.SignDateTime = string.Empty;
                                        if (lstSigndatetime != null && lstSigndatetime.Count > loop)
                                        {
                                            try
                                            {
                                                string strSignDate = lstSigndatetime[loop];
                                                if (!string.IsNullOrEmpty(strSignDate))
                                                {
                                                    objNewSignatoryInfo.SignDateTime = strSignDate;
                                                }
                                            }
                                            catch (Exception) { }
                                        }

                                        // Custom fields are resolved only for template documents,
                                        // because the slot names come from the template's
                                        // metadata.
                                        if (!string.IsNullOrEmpty(objSecureSignDocument.templateUsed))
                                        {
                                            // Custom fields
                                            List<string> lstCurrentCustomFieldLabels = lstCustomFieldLabels.Where(m => m.Contains(objNewSignatoryInfo.SignatoryEmail)).ToList();
                                            // Entries have the form email##label and email##value;
                                            // both lists are filtered by the signatory's email the
                                            // same way, and the loop below pairs them by index, so
                                            // the label and value subqueries must return the same
                                            // rows in the same order. A signatory whose email
                                            // appears in no entry gets an empty dictionary.
                                            List<string> lstCurrentCustomFieldValues = lstCustomFieldValues.Where(m => m.Contains(objNewSignatoryInfo.SignatoryEmail)).ToList();
                                            objNewSignatoryInfo.customFields = new Dictionary<string, string>();
                                            Dictionary<string, string> dicsignatorycustomfields = new Dictionary<string, string>();
                                            int customcount = 1;
                                            for (int jloop = 0; jloop < lstCurrentCustomFieldLabels.Count; jloop++)
                                            {
                                                // Stripping the email## prefix leaves the bare text,
                                                // so an entry ending in ##Department gives the label
                                                // 'Department' and the matching value entry gives,
                                                // say, 'Sales'.
                                                var currentCustomFieldlabel = lstCurrentCustomFieldLabels[jloop].Replace(objNewSignatoryInfo.SignatoryEmail + "##", "");
                                                var currentCustomFieldValue = lstCurrentCustomFieldValues[jloop].Replace(objNewSignatoryInfo.SignatoryEmail + "##", "");

                                                XmlDocument objsignatoryXmlDoc = new XmlDocument();
                                                // The template XML is parsed again for every field.
                                                // strTemplateMetadata is the ddsdoctemplates
                                                // document built by GetTemplateDataFromReferenceNo;
                                                // an empty string, which that method returns after a
                                                // failure, makes LoadXml throw into the outer catch.
                                                objsignatoryXmlDoc.LoadXml(strTemplateMetadata);
                                                var nodeMetadata = objsignatoryXmlDoc.SelectNodes("/ddsdoctemplates/metadata");
                                                string customfieldlabel = string.Empty;
                                                if (nodeMetadata != null && nodeMetadata.Count > 0)
                                                {
                                                    XmlNode nodeMeta = null;
                                                    for (int mloop = 0; mloop < nodeMetadata.Count; mloop++)
                                                    {
                                                        nodeMeta = nodeMetadata.Item(mloop);

                                                        // The label is compared, ignoring case, with the
                                                        // text of customfield1 through customfield5 in each
                                                        // metadata node, and the last match wins. With
                                                        // <customfield2>Department</customfield2> in the
                                                        // template and a stored label 'department', the
                                                        // value is keyed 'CustomField2'. When nothing
                                                        // matches, the key stays an empty string.
                                                        if (nodeMeta["customfield1"] != null && nodeMeta["customfield1"].InnerText.Equals(currentCustomFieldlabel, StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            customfieldlabel = "CustomField1";
                                                        }
                                                        string customfieldvalue = string.Empty;
                                                        if (nodeMeta["customfield2"] != null && nodeMeta["customfield2"].InnerText.Equals(currentCustomFieldlabel, StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            customfieldlabel = "CustomField2";
                                                        }
                                                        string customfielddefaultval = string.Empty;
                                                        if (nodeMeta["customfield3"] != null && nodeMeta["customfield3"].InnerText.Equals(currentCustomFieldlabel, StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            customfieldlabel = "CustomField3";
                                                        }
                                                        string customfieldtype = string.Empty;
                                                        if (nodeMeta["customfield4"] != null && nodeMeta["customfield4"].InnerText.Equals(currentCustomFieldlabel, StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            customfieldlabel = "CustomField4";
                                                        }
                                                        string customfieldrequired = string.Empty;
                                                        if (nodeMeta["customfield5"] != null && nodeMeta["customfield5"].InnerText.Equals(currentCustomFieldlabel, StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            customfieldlabel = "CustomField5";
                                                        }

                                                    }
                                                }

                                                // Dictionary.Add rejects a repeated key, so two
                                                // labels resolving to the same slot, or two
                                                // unmatched labels both keyed "", throw into the
                                                // outer catch and the method returns null.
                                                dicsignatorycustomfields.Add(customfieldlabel, currentCustomFieldValue);
                                                customcount = customcount + 1;
                                            }

                                            objNewSignatoryInfo.customFields = dicsignatorycustomfields;
                                        }

                                        lstinfo.Add(objNewSignatoryInfo);
                                    }

                                    // Same stable sort by notification order as in
                                    // fnGetMultipleDocDetails, done after the custom fields are
                                    // attached.
                                    lstinfo = lstinfo.OrderBy(m => m.SignatoryOrderforNotification).ToList();

                                    objSecureSignDocument.lstSignatoryInfo = lstinfo;

                                }

                                #region get template metadata
                                // Builds the document-level map from slot name to label, but only
                                // when at least one signatory has a stored custom field; otherwise
                                // customfields keeps its default.
                                if (!string.IsNullOrEmpty(objSecureSignDocument.templateUsed))
                                {
                                    List<string> LstAllCustomfields = new List<string>();
                                    foreach (var sitem in lstCustomFieldLabels)
                                    {
                                        // Each entry splits on '##' into email and label, e.g. an
                                        // entry ending in ##Department gives 'Department' at index
                                        // 1; distinct labels are gathered only to decide whether
                                        // the template map is needed.
                                        var sarray = sitem.Split(new string[] { "##" }, StringSplitOptions.RemoveEmptyEntries);
                                        if (sarray.Length > 1)
                                        {
                                            if (!LstAllCustomfields.Contains(sarray[1]))
                                            {
                                                LstAllCustomfields.Add(sarray[1]);
                                            }
                                        }
                                    }


                                    Dictionary<string, string> globalcustomfields = new Dictionary<string, string>();


                                    if (LstAllCustomfields.Count > 0)
                                    {
                                        XmlDocument objXmlDoc = new XmlDocument();
                                        objXmlDoc.LoadXml(strTemplateMetadata);

                                        var templateNodes = objXmlDoc.SelectNodes("/ddsdoctemplates/metadata");
                                        string label = string.Empty;
                                        if (templateNodes != null && templateNodes.Count > 0)
                                        {
                                            // Each metadata node contributes its customfield1 to
                                            // customfield5 texts, keyed CustomField1 to
                                            // CustomField5. Because Add rejects repeated keys, a
                                            // second metadata node that also has customfield1
                                            // would throw into the outer catch, so this map
                                            // expects one template row per file name.
                                            for (int cloop = 0; cloop < templateNodes.Count; cloop++)
                                            {
                                                XmlNode node = templateNodes.Item(cloop);

                                                if (node["customfield1"] != null)
                                                {
                                                    var customfieldlabel = node["customfield1"].InnerText;
                                                    globalcustomfields.Add("CustomField1", customfieldlabel);
                                                }
                                                string customfieldvalue = string.Empty;
                                                if (node["customfield2"] != null)
                                                {
                                                    customfieldvalue = node["customfield2"].InnerText;
                                                    globalcustomfields.Add("CustomField2", customfieldvalue);
                                                }
                                                string customfielddefaultval = string.Empty;
                                                if (node["customfield3"] != null)
                                                {
                                                    customfielddefaultval = node["customfield3"].InnerText;
                                                    globalcustomfields.Add("CustomField3", customfielddefaultval);
                                                }
                                                string customfieldtype = string.Empty;
                                                if (node["customfield4"] != null)
                                                {
                                                    customfieldtype = node["customfield4"].InnerText;
                                                    globalcustomfields.Add("CustomField4", customfieldtype);

                                                }
                                                string customfieldrequired = string.Empty;
                                                if (node["customfield5"] != null)
                                                {
                                                    customfieldrequired = node["customfield5"].InnerText;
                                                    globalcustomfields.Add("CustomField5", customfieldrequired);
                                                }
                                            }
                                        }
                                        // Assigned only after every slot was read, so a throw
                                        // above never leaves a half-built map on the document, and
                                        // the catch replaces the whole object with null anyway.
                                        objSecureSignDocument.customfields = globalcustomfields;
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure anywhere, including in the XML steps, discards the partly filled
                // object and returns null with the exception text in strError.
                objSecureSignDocument = null;
                strError = ex.Message;
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return objSecureSignDocument;
        }


        /// <summary>
        /// this method will give the list of documents created by the user
        /// </summary>
        /// <param name="strLoginID"></param>
        /// <param name="userMasterID"></param>
        /// <param name="strError"></param>
        /// <param name="strDBBaseFolder"></param>
        /// <param name="isCorporateAdmin"></param>
        /// <returns></returns>
        public List<DDSMetaListOnly> fnListAllDocumentsCreated(string strLoginID, long userMasterID, out string strError, string strDBBaseFolder = "", bool isCorporateAdmin = false)
        {
            // Lists the summary columns of every document owned by strLoginID, or of every
            // document in the file when isCorporateAdmin is true. Rows come back in the order
            // SQLite returns them, with no sort applied. On an exception the rows read so far are
            // returned and strError is left empty; only the log records the failure.
            List<DDSMetaListOnly> lstDocuments = new List<DDSMetaListOnly>();
            string query = "";
            strError = string.Empty;
            string activationMessage = string.Empty;
            try
            {
                string returnMessage = string.Empty;

                SqliteCommand mySqlCommand = null;
                SqliteDataReader reader = null;

                if (isCorporateAdmin)
                {
                    query = @"SELECT lid,docreference,docsubject,signtype,creationdate,docstatus,docfilename,metadata_info FROM dds_created_metadata ";
                }
                else
                {
                    // lid is COLLATE NOCASE, so the owner match ignores letter case.
                    query = @"SELECT lid,docreference,docsubject,signtype,creationdate,docstatus,docfilename,metadata_info FROM dds_created_metadata WHERE lid=@lid ";
                }

                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        // The @lid value is bound in both cases; the admin query simply never
                        // refers to it.
                        mySqlCommand.Parameters.AddWithValue("@lid", strLoginID);

                        using (reader = mySqlCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                DDSMetaListOnly objSecureSignDocument = new DDSMetaListOnly();
                                try
                                {
                                    // An unparseable creationdate leaves the entry's creationdate
                                    // at its default instead of dropping the row.
                                    DateTime dtCreationDateTime = Convert.ToDateTime(reader["creationdate"].ToString(), CultureInfo.InvariantCulture);
                                    objSecureSignDocument.creationdate = dtCreationDateTime;
                                }
                                catch (Exception) { }

                                string strDocOwner = reader["lid"].ToString();
                                string strReferenceNo = reader["docreference"].ToString();
                                string strSignMethod = reader["signtype"].ToString();
                                string strDocSubject = reader["docsubject"].ToString();
                                string strDocStatus = reader["docstatus"].ToString();
                                string strDocFileName = reader["docfilename"].ToString();
                                // A NULL metadata_info arrives as DBNull.Value and is stored as an
                                // empty string.
                                object objMetadataInfoValue = reader["metadata_info"];
                                if (objMetadataInfoValue != null)
                                {
                                    objSecureSignDocument.metadatainfo = objMetadataInfoValue.ToString();
                                }

                                objSecureSignDocument.docsubject = strDocSubject;
                                objSecureSignDocument.docstatus = strDocStatus;
                                objSecureSignDocument.signtype = strSignMethod;
                                objSecureSignDocument.lid = strDocOwner;
                                objSecureSignDocument.docreference = strReferenceNo;
                                objSecureSignDocument.docfilename = strDocFileName;
                                lstDocuments.Add(objSecureSignDocument);
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return lstDocuments;
        }
        #endregion

        #region DDS template functions

        #region public functions
        /// <summary>
        /// get DDS template given the filename of table template_file_name,data is bytes of the binary file, metadata is bytes of the encrypted xml file
        /// </summary>
        /// <returns></returns>
        public string GetDDSTemplateData(long userMasterID, string strTemplateRefNo, out string strError, string strDBBaseFolder = "")
        {
            // Returns the data column of the template row with the given file name, as text.
            // InsertDDSTemplate writes its strTemplateFilePath argument into this column, so the
            // value is whatever string was stored there. Returns an empty string when no row
            // matches and also after any logged exception. The name match ignores case and does
            // not exclude templates marked deleted.
            string query = "";
            strError = string.Empty;
            string strTemplateData = string.Empty;
            try
            {
                string returnMessage = string.Empty;

                SqliteCommand mySqlCommand = null;
                SqliteDataReader reader = null;

                query = @"SELECT data FROM dds_templates WHERE template_file_name=@filename ";
                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        // With an empty name no value is bound for @filename, which the SQLite
                        // provider rejects when the query runs, so the catch returns an empty
                        // string.
                        if (!string.IsNullOrEmpty(strTemplateRefNo))
                        {
                            mySqlCommand.Parameters.AddWithValue("@filename", strTemplateRefNo);
                        }
                        reader = mySqlCommand.ExecuteReader();
                        if (reader.Read())
                        {
                            // Only the first matching row is read, since file names are not unique
                            // in dds_templates.
                            strTemplateData = reader["data"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSDocTemplateFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strTemplateData = string.Empty;
            }
            return strTemplateData;
        }

        /// <summary>
        /// Decrypts the metadata blob of every template row with the given file name and wraps each
        /// result in a metadata element under one ddsdoctemplates root, the shape
        /// fnGetDocumentWithReferenceNo queries with /ddsdoctemplates/metadata. One row holding
        /// '&lt;customfield1&gt;Dept&lt;/customfield1&gt;' gives
        /// '&lt;ddsdoctemplates&gt;&lt;metadata&gt;&lt;customfield1&gt;Dept&lt;/customfield1&gt;&lt;/metadata&gt;&lt;/ddsdoctemplates&gt;';
        /// no match gives an empty root. Rows marked deleted are included. A row that fails to
        /// decrypt is skipped with a message in strError, and an exception returns an empty string.
        /// </summary>
        private string GetTemplateDataFromReferenceNo(string strTemplateRefNo, out string strError, string strDBBaseFolder = "")
        {
            string query = "";
            strError = string.Empty;
            string strTemplateData = "<ddsdoctemplates>";
            try
            {
                string returnMessage = string.Empty;
                SqliteCommand mySqlCommand = null;
                SqliteDataReader reader = null;
                if (!string.IsNullOrEmpty(strTemplateRefNo))
                {
                    query = @"SELECT metadata FROM dds_templates WHERE template_file_name=@filename";
                }

                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        if (!string.IsNullOrEmpty(strTemplateRefNo))
                        {
                            mySqlCommand.Parameters.AddWithValue("@filename", strTemplateRefNo);
                        }
                        using (reader = mySqlCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string strTemplateNodes = string.Empty;
                                // The blob is decoded as UTF-8 to recover the encrypted text,
                                // which SymmIOS.Decrypt turns into the XML fragment; on a false
                                // return the fragment is not appended.
                                if (!KSecure.SymmIOS.Decrypt(Encoding.UTF8.GetString((byte[])reader["metadata"]).ToString(), KSecure.Constants.IOSEXCHANGE, out strTemplateNodes))
                                {
                                    strError = "Unable to decrypt the file ddsdoctemplate.xml ";
                                }
                                else
                                {
                                    strTemplateData = strTemplateData + "<metadata>" + strTemplateNodes + "</metadata>";
                                }
                            }
                            // The root is closed after the last row, so the result is well formed
                            // whether zero or many rows matched.
                            strTemplateData = strTemplateData + "</ddsdoctemplates>";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSDocTemplateFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                // An exception replaces even the partly built root with an empty string, which
                // callers that load it as XML can't parse.
                strTemplateData = string.Empty;
            }
            return strTemplateData;
        }

        /// <summary>
        /// Returns decrypted template metadata as a ddsdoctemplates document. With a file name it
        /// returns that name's rows in full, deleted or not. Without one it returns every template
        /// not marked deleted and strips stampinfojsn, modificationdate, templatepath and
        /// templatemessage from each, so the listing carries only the remaining fields.
        /// userMasterID appears only in the decryption error text. A template that fails to decrypt
        /// is skipped and noted in strError; any exception returns an empty string.
        /// </summary>
        public string GetListOfddsdoctemplatesConfigured(long userMasterID, string strTemplateRefNo, out string strError, string strDBBaseFolder = "")
        {
            string query = "";
            strError = string.Empty;
            string strTemplateData = "<ddsdoctemplates>";
            try
            {
                string returnMessage = string.Empty;

                SqliteCommand mySqlCommand = null;
                SqliteDataReader reader = null;
                if (!string.IsNullOrEmpty(strTemplateRefNo))
                {
                    query = @"SELECT metadata FROM dds_templates WHERE template_file_name=@filename";
                }
                else
                {
                    // is_deleted defaults to 0 in the schema and DeleteDocumentTemplate sets it to
                    // 1, so this list omits soft-deleted templates.
                    query = @"SELECT metadata FROM dds_templates where is_deleted=0";
                }

                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        if (!string.IsNullOrEmpty(strTemplateRefNo))
                        {
                            mySqlCommand.Parameters.AddWithValue("@filename", strTemplateRefNo);
                        }
                        using (reader = mySqlCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string strTemplateNodes = string.Empty;
                                if (!KSecure.SymmIOS.Decrypt(Encoding.UTF8.GetString((byte[])reader["metadata"]).ToString(), KSecure.Constants.IOSEXCHANGE, out strTemplateNodes))
                                {
                                    strError = "Unable to decrypt the file ddsdoctemplate.xml for user master id : " + userMasterID.ToString();
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(strTemplateRefNo))
                                    {
                                        // The fragment is wrapped in a metadata element so it
                                        // parses as a document with a single root before elements
                                        // are removed.
                                        var templatenode = "<metadata>" + strTemplateNodes + "</metadata>";
                                        XmlDocument newDoc = new XmlDocument();
                                        newDoc.LoadXml(templatenode);
                                        var mainNode = newDoc.SelectSingleNode("metadata");
                                        XmlNode stampinfoNode = mainNode.SelectSingleNode("stampinfojsn");
                                        // All four elements must exist: SelectSingleNode returns
                                        // null for a missing one and RemoveChild can't remove
                                        // null, so the exception ends the whole listing with an
                                        // empty string.
                                        mainNode.RemoveChild(stampinfoNode);
                                        XmlNode modificationDate = mainNode.SelectSingleNode("modificationdate");
                                        mainNode.RemoveChild(modificationDate);
                                        XmlNode templatepath = mainNode.SelectSingleNode("templatepath");
                                        mainNode.RemoveChild(templatepath);
                                        XmlNode templatemessage = mainNode.SelectSingleNode("templatemessage");
                                        mainNode.RemoveChild(templatemessage);
                                        // InnerXml drops the wrapper again, and the next step adds
                                        // a fresh one, so both branches append the same shape.
                                        strTemplateNodes = mainNode.InnerXml;
                                    }
                                    strTemplateData = strTemplateData + "<metadata>" + strTemplateNodes + "</metadata>";
                                }
                            }
                            strTemplateData = strTemplateData + "</ddsdoctemplates>";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSDocTemplateFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strTemplateData = string.Empty;
            }
            return strTemplateData;
        }

        /// <summary>
        /// Stores a new template row: strFileName as template_file_name, strTemplateFilePath in the
        /// data column, metadataBytes as the metadata blob, email as created_by, and the current
        /// UTC time as created and modified. The bytes are stored as given; readers decode them as
        /// UTF-8 and decrypt the text, so callers must pass the encrypted text as UTF-8 bytes.
        /// Returns the number of rows inserted, 1 on success and 0 after a logged failure, not the
        /// new row id. A repeated file name adds another row.
        /// </summary>
        public int InsertDDSTemplate(long userMasterId, string strTemplateFilePath, string strFileName, byte[] metadataBytes, string email, string strDBBaseFolder = "")
        {
            int nId = 0;
            try
            {
                string query = string.Empty;
                SqliteCommand mySqlCommand = null;

                query = @"INSERT INTO dds_templates (template_file_name,data,created,modified,metadata,created_by) VALUES (@file_name, @data,@created,@modified,@metadata,@created_by);";

                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        mySqlCommand.Parameters.AddWithValue("@file_name", strFileName);
                        // Both timestamps are written as text in the 'yyyy/MM/dd HH:mm:ss' form,
                        // in UTC and with slashes between the date parts.
                        mySqlCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                        mySqlCommand.Parameters.AddWithValue("@created", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                        mySqlCommand.Parameters.AddWithValue("@data", strTemplateFilePath);
                        mySqlCommand.Parameters.AddWithValue("@metadata", metadataBytes);
                        mySqlCommand.Parameters.AddWithValue("@created_by", email);
                        nId = mySqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSDocTemplateFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return nId;
        }
        #endregion

        #region utils
        /// <summary>
        /// Finds the corporate id for an address. An address carrying the fixed no-email suffix
        /// encodes the id before its first underscore, so a prefix of '42_' gives 42 without any
        /// query. Other addresses are looked up in keysdata on the caller's open MySQL connection,
        /// which stays open and owned by the caller. Returns -1 for an empty address or no matching
        /// row, and lookup failures are logged and also give -1.
        /// </summary>
        internal static long fnGetCorporateUserIDFromEmail(string strEmail, MySqlConnection connection)
        {
            long iCorporateUserID = -1;
            if (!string.IsNullOrEmpty(strEmail))
            {
                if (strEmail.Contains("_admin_no_email@corp.example"))
                {
                    //extract the Id
                    int iIndex = strEmail.IndexOf("_");
                    // Substring(0, iIndex) takes the text before the first underscore; if that
                    // text isn't a number, Convert.ToInt64 throws and no catch in this method
                    // stops it.
                    iCorporateUserID = Convert.ToInt64(strEmail.Substring(0, iIndex));
                }
                else
                {
                    MySqlDataReader reader = null;
                    MySqlCommand mySqlCommand = null;
                    try
                    {
                        using (mySqlCommand = new MySqlCommand(@"SELECT corporate_id FROM keysdata WHERE email=@email", connection))
                        {
                            mySqlCommand.Parameters.AddWithValue("@email", strEmail);
                            using (reader = mySqlCommand.ExecuteReader())
                            {
                                // Only the first matching row is used.
                                if (reader.Read())
                                {
                                    iCorporateUserID = Convert.ToInt64(reader["corporate_id"].ToString());
                                }
                            }
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                    }
                    finally
                    {
                        // The reader is closed both after the read and here, so it is released
                        // whether or not the read throws; setting it to null after closing stops a
                        // second close.
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                    }
                }
            }
            return iCorporateUserID;
        }

        /// <summary>
        /// Turns the decrypted XML of a metadata file into SecureSignDocument objects, one per
        /// /securedocument/metadata node that has a lid element. type picks which nodes become
        /// documents: 1 keeps nodes with a non-empty lid, 2 keeps those the lid user has not
        /// signed, 3 those the lid user has signed, and any other value keeps none. Absent optional
        /// elements leave fields at their defaults. Any exception, such as from a malformed date or
        /// order, is logged and rethrown, so one bad node loses the whole batch.
        /// </summary>
        private static List<SecureSignDocument> fnGetListofDocumentToMigrate(string securesigndocumentData, int type)
        {
            List<SecureSignDocument> lstSecureSignDocumentList = new List<SecureSignDocument>();
            string email = string.Empty;
            string strLoginId = string.Empty;
            try
            {
                XmlDocument objXmlDoc = new XmlDocument();
                objXmlDoc.LoadXml(securesigndocumentData);

                var nodeMetadata = objXmlDoc.SelectNodes("/securedocument/metadata");
                if (nodeMetadata != null && nodeMetadata.Count > 0)
                {
                    for (int loop = 0; loop < nodeMetadata.Count; loop++)
                    {
                        var metanode = nodeMetadata.Item(loop);
                        // Nodes without a lid element are skipped without error.
                        if (metanode.SelectSingleNode("lid") != null)
                        {
                            bool bBuildDocument = false;

                            strLoginId = metanode.SelectSingleNode("lid").InnerText;
                            // type 1 needs a non-empty lid; types 2 and 3 build the document
                            // either way and decide later from the signing state.
                            if (type == 1 && ! string.IsNullOrEmpty(strLoginId))
                            {
                                bBuildDocument = true;
                            }
                            if (type ==2 || type == 3)
                            {
                                bBuildDocument = true;
                            }

                            if (bBuildDocument)
                            {
                                SecureSignDocument objSecureSignDocument = new SecureSignDocument();

                                string strDocmessage = string.Empty;
                                // Each optional element is read only when present; an absent one
                                // leaves the text empty, and the assignments further down skip
                                // empty texts, keeping the object's defaults.
                                if (metanode["docname"] != null)
                                {
                                    strDocmessage = metanode["docname"].InnerText;
                                }
                                string strDocext = string.Empty;
                                if (metanode["docext"] != null)
                                {
                                    strDocext = metanode["docext"].InnerText;
                                }
                                string strDocId = string.Empty;
                                if (metanode["docreference"] != null)
                                {
                                    strDocId = metanode["docreference"].InnerText;
                                }
                                string strDocsubject = string.Empty;
                                if (metanode["docsubject"] != null)
                                {
                                    strDocsubject = metanode["docsubject"].InnerText;
                                }
                                string strDocfilename = string.Empty;
                                if (metanode["docfilename"] != null)
                                {
                                    strDocfilename = metanode["docfilename"].InnerText;
                                }
                                string strDocpath = string.Empty;
                                if (metanode["docpath"] != null)
                                {
                                    strDocpath = metanode["docpath"].InnerText;
                                }
                                string strSigntype = string.Empty;
                                if (metanode["signtype"] != null)
                                {
                                    strSigntype = metanode["signtype"].InnerText;
                                }
                                string strDocstatus = string.Empty;
                                if (metanode["docstatus"] != null)
                                {
                                    strDocstatus = metanode["docstatus"].InnerText;
                                }
                                string strDocowner = string.Empty;
                                if (metanode["docowner"] != null)
                                {
                                    strDocowner = metanode["docowner"].InnerText;
                                }
                                string strDocexpiry = string.Empty;
                                if (metanode["docexpiry"] != null)
                                {
                                    strDocexpiry = metanode["docexpiry"].InnerText;
                                }
                                string strFromDocexpiry = string.Empty;
                                if (metanode["docexpiryfromdate"] != null)
                                {
                                    strFromDocexpiry = metanode["docexpiryfromdate"].InnerText;
                                }
                                string strAllowexpiry = string.Empty;
                                if (metanode["allowexpiry"] != null)
                                {
                                    strAllowexpiry = metanode["allowexpiry"].InnerText;
                                }
                                string strCreationdate = string.Empty;
                                if (metanode["creationdate"] != null)
                                {
                                    strCreationdate = metanode["creationdate"].InnerText;
                                }
                                string strOwnermanagerurl = string.Empty;
                                if (metanode["ownermanagerurl"] != null)
                                {
                                    strOwnermanagerurl = metanode["ownermanagerurl"].InnerText;
                                }
                                string strShowConsentEveryDoc = string.Empty;
                                bool bShowConsentEveryDoc = false;
                                string strConsentText = string.Empty;
                                if (metanode["showconsentforeverydoc"] != null)
                                {
                                    strShowConsentEveryDoc = metanode["showconsentforeverydoc"].InnerText;
                                    try
                                    {
                                        // Convert.ToBoolean accepts only 'true' or 'false' in any
                                        // letter case; other text throws, is swallowed, and the
                                        // flag stays false. The consent text is read only when the
                                        // flag is true, so a node with text but a false flag
                                        // stores an empty consentText.
                                        bShowConsentEveryDoc = Convert.ToBoolean(strShowConsentEveryDoc);
                                        if (bShowConsentEveryDoc)
                                        {
                                            if (metanode["consenttext"] != null)
                                            {
                                                strConsentText = metanode["consenttext"].InnerText;
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                    objSecureSignDocument.showConsentForEveryDoc = bShowConsentEveryDoc;
                                    objSecureSignDocument.consentText = strConsentText;
                                }
                                string strContinueSequenceOnReject = string.Empty;
                                bool bContinueSequenceOnReject = false;
                                if (metanode["continuesequenceonreject"] != null)
                                {
                                    strContinueSequenceOnReject = metanode["continuesequenceonreject"].InnerText;
                                    try
                                    {
                                        // Same parsing rule: anything but 'true' or 'false' in any
                                        // case leaves the flag false, and the flag is set only
                                        // when the element is present.
                                        bContinueSequenceOnReject = Convert.ToBoolean(strContinueSequenceOnReject);

                                    }
                                    catch (Exception) { }
                                    objSecureSignDocument.continueSequenceOnReject = bContinueSequenceOnReject;
                                }
                                string strtemplateused = string.Empty;
                                if (metanode["templateused"] != null)
                                {
                                    strtemplateused = metanode["templateused"].InnerText;
                                }

                                //reading the custom fields available for the given document.
                                XmlNode nodeCustomField = null;
                                Dictionary<string, string> dicsignatorycustomfields = new Dictionary<string, string>();
                                if (metanode.SelectSingleNode("customfield") != null)
                                {
                                    nodeCustomField = metanode.SelectSingleNode("customfield");
                                }

                                if (nodeCustomField != null)
                                {
                                    // Each child element becomes one entry keyed by its element
                                    // name, so <CustomField1>Department</CustomField1> gives
                                    // CustomField1 mapped to Department. A repeated element name
                                    // makes Add throw, which aborts the whole parse.
                                    foreach (XmlNode childNode in nodeCustomField.ChildNodes)//loop on customfield node and read its inner nodes
                                    {
                                        dicsignatorycustomfields.Add(childNode.Name, childNode.InnerText);
                                    }
                                }
                                //Getting signatory info
                                XmlNode nodeSignatories = null;
                                if (metanode.SelectSingleNode("signatories") != null)
                                {
                                    nodeSignatories = metanode.SelectSingleNode("signatories");
                                }
                                XmlNodeList nodeListSignatories = null;
                                // A metadata node without a signatories element leaves
                                // nodeSignatories null, and calling SelectNodes on it then throws,
                                // ending the parse through the rethrowing catch.
                                if (nodeSignatories.SelectNodes("signatoryinfo") != null)
                                {
                                    nodeListSignatories = nodeSignatories.SelectNodes("signatoryinfo");
                                }

                                // reading stamp info
                                XmlNode nodesignStampInfo = null;
                                if (metanode.SelectSingleNode("DocumentStampInfo") != null)
                                {
                                    nodesignStampInfo = metanode.SelectSingleNode("DocumentStampInfo");
                                }

                                XmlNode nodeSigningInfo = null;
                                if (nodesignStampInfo != null)
                                {
                                    if (nodesignStampInfo.SelectSingleNode("SigningInfo") != null)
                                    {
                                        nodeSigningInfo = nodesignStampInfo.SelectSingleNode("SigningInfo");
                                    }

                                    if (nodeSigningInfo != null)
                                    {
                                        if (nodeSigningInfo.SelectNodes("StampInfo") != null)
                                        {
                                            var StampInfo = nodeSigningInfo.SelectNodes("StampInfo");
                                        }

                                    }
                                }


                                // This is the map InsertIntoDDSMetadata uses to look up the label
                                // for each signatory custom field key.
                                if (dicsignatorycustomfields != null && dicsignatorycustomfields.Count > 0)
                                {
                                    objSecureSignDocument.customfields = new Dictionary<string, string>();
                                    objSecureSignDocument.customfields = dicsignatorycustomfields;
                                }
                                if (!string.IsNullOrEmpty(strtemplateused))
                                {
                                    objSecureSignDocument.templateUsed = strtemplateused;
                                }
                                if (!string.IsNullOrEmpty(strOwnermanagerurl))
                                {
                                    objSecureSignDocument.ownermanagerurl = strOwnermanagerurl;
                                }
                                if (!string.IsNullOrEmpty(strDocmessage))
                                {
                                    objSecureSignDocument.document_message = strDocmessage;
                                }
                                if (!string.IsNullOrEmpty(strDocId))
                                {
                                    objSecureSignDocument.document_Reference = strDocId;
                                }
                                if (!string.IsNullOrEmpty(strDocsubject))
                                {
                                    objSecureSignDocument.document_subject = strDocsubject;
                                }
                                if (!string.IsNullOrEmpty(strDocfilename))
                                {
                                    objSecureSignDocument.document_file_name = strDocfilename;
                                }
                                if (!string.IsNullOrEmpty(strDocext))
                                {
                                    objSecureSignDocument.document_file_extension = strDocext;
                                }
                                if (!string.IsNullOrEmpty(strDocpath))
                                {
                                    objSecureSignDocument.document_path = strDocpath;
                                }
                                if (!string.IsNullOrEmpty(strSigntype))
                                {
                                    objSecureSignDocument.sign_method = strSigntype;
                                }
                                if (!string.IsNullOrEmpty(strDocstatus))
                                {
                                    objSecureSignDocument.document_status = strDocstatus;
                                }
                                if (!string.IsNullOrEmpty(strDocowner))
                                {
                                    objSecureSignDocument.document_owner = strDocowner;
                                }
                                // Expiry, start and creation dates are parsed with the invariant
                                // culture; text that doesn't parse throws and, through the
                                // rethrow, fails the whole batch.
                                if (!string.IsNullOrEmpty(strDocexpiry))
                                {
                                    objSecureSignDocument.expiry_date = Convert.ToDateTime(strDocexpiry, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                if (!string.IsNullOrEmpty(strFromDocexpiry))
                                {
                                    objSecureSignDocument.from_expiry_date = Convert.ToDateTime(strFromDocexpiry, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                if (!string.IsNullOrEmpty(strCreationdate))
                                {
                                    objSecureSignDocument.CreationDate = Convert.ToDateTime(strCreationdate, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                if (!string.IsNullOrEmpty(strAllowexpiry))
                                {
                                    objSecureSignDocument.allow_Expiry = strAllowexpiry;
                                }
                                // Set when any signatory whose signatoryname equals the node's
                                // lid, ignoring case, has hassigned 'Yes'; types 2 and 3 filter on
                                // it.
                                bool bHasSignedOnly = false;


                                // A signatories element with no signatoryinfo children keeps
                                // lstSignatoryInfo at its default instead of an empty list.
                                if (nodeListSignatories.Count > 0)
                                {
                                    objSecureSignDocument.lstSignatoryInfo = new List<SignatoryInfo>();
                                    for (int xloop = 0; xloop < nodeListSignatories.Count; xloop++)
                                    {
                                        var signatorynode = nodeListSignatories.Item(xloop);
                                        string strSignatoryEmail = string.Empty;
                                        string strSignatoryName = string.Empty;
                                        string strSignStatus = string.Empty;
                                        string strHasDeclined = "false";
                                        string strDeclinedreason = string.Empty;
                                        string strSignDateTime = string.Empty;
                                        string strNotificationReminderCount = "0";
                                        string strSignatoryOrderforNotification = string.Empty;
                                        string strhasconsented = string.Empty;

                                        Dictionary<string, string> dicSignatoryCustomfield = new Dictionary<string, string>();

                                        SignatoryInfo objSignatoryInfo = new SignatoryInfo();
                                        if (signatorynode != null)
                                        {

                                            if (signatorynode["signatoryname"] != null)
                                            {
                                                // The signatoryname element holds the address that
                                                // becomes SignatoryEmail, and it is also what the
                                                // lid comparison for bHasSignedOnly uses.
                                                strSignatoryEmail = signatorynode["signatoryname"].InnerText;

                                            }
                                            if (signatorynode["signatorydisplayname"] != null)
                                            {
                                                strSignatoryName = signatorynode["signatorydisplayname"].InnerText;
                                            }
                                            if (signatorynode["hassigned"] != null)
                                            {
                                                strSignStatus = signatorynode["hassigned"].InnerText;
                                            }
                                            if (strSignStatus.Equals("Yes", StringComparison.OrdinalIgnoreCase) && strSignatoryEmail.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                            {
                                                bHasSignedOnly = true;
                                            }
                                            if (signatorynode["hasdeclined"] != null)
                                            {
                                                strHasDeclined = signatorynode["hasdeclined"].InnerText;
                                            }

                                            if (signatorynode["declinedreason"] != null)
                                            {
                                                strDeclinedreason = signatorynode["declinedreason"].InnerText;
                                            }
                                            if (signatorynode["signdatetime"] != null)
                                            {
                                                string strDatetime = signatorynode["signdatetime"].InnerText;
                                                if (!string.IsNullOrWhiteSpace(strDatetime))
                                                {
                                                    // The sign time is parsed with the invariant culture
                                                    // and then written back with DateTime.ToString(),
                                                    // which uses the current culture;
                                                    // InsertIntoDDSMetadata reads it with DateTime.Parse
                                                    // in the current culture, so the round trip holds as
                                                    // long as both run under the same culture.
                                                    strSignDateTime = Convert.ToDateTime(strDatetime, System.Globalization.CultureInfo.InvariantCulture).ToString();
                                                }
                                            }
                                            if (signatorynode["notificationremindercount"] != null)
                                            {
                                                strNotificationReminderCount = signatorynode["notificationremindercount"].InnerText;
                                            }
                                            if (signatorynode["signatoryorder"] != null)
                                            {
                                                strSignatoryOrderforNotification = signatorynode["signatoryorder"].InnerText;
                                            }

                                            if (signatorynode["consentstatus"] != null)
                                            {
                                                strhasconsented = signatorynode["consentstatus"].InnerText;
                                            }
                                            // customFields is always initialised for a present
                                            // node, so a signatory without a customfield element
                                            // carries an empty dictionary.
                                            objSignatoryInfo.customFields = new Dictionary<string, string>();

                                            XmlNode customFieldNode = null;
                                            if (signatorynode.SelectSingleNode("customfield") != null)
                                            {
                                                customFieldNode = signatorynode.SelectSingleNode("customfield");
                                            }

                                            if (customFieldNode != null)
                                            {
                                                foreach (XmlNode childNode in customFieldNode.ChildNodes)//loop on customfield node and read its inner nodes
                                                {
                                                    objSignatoryInfo.customFields.Add(childNode.Name, childNode.InnerText);
                                                }
                                            }
                                        }


                                        objSignatoryInfo.SignatoryEmail = strSignatoryEmail;
                                        objSignatoryInfo.SignatoryName = strSignatoryName;
                                        objSignatoryInfo.SignStatus = strSignStatus;
                                        // An absent signatoryorder element leaves an empty string,
                                        // which Convert.ToInt16 rejects, and that aborts the
                                        // batch; the reminder count starts at "0", so its absence
                                        // is fine.
                                        objSignatoryInfo.SignatoryOrderforNotification = Convert.ToInt16(strSignatoryOrderforNotification);
                                        // Only the text 'false', in any case, gives false. An
                                        // absent element keeps the default 'false', but an element
                                        // present with empty text, or with 'no', gives true.
                                        objSignatoryInfo.HasDeclined = strHasDeclined.Equals("false", StringComparison.InvariantCultureIgnoreCase) ? false : true; ;
                                        objSignatoryInfo.DeclineReason = strDeclinedreason;
                                        objSignatoryInfo.SignDateTime = strSignDateTime;
                                        objSignatoryInfo.NotificationReminderCount = Convert.ToInt16(strNotificationReminderCount);
                                        objSignatoryInfo.consentstatus = strhasconsented;


                                        objSecureSignDocument.lstSignatoryInfo.Add(objSignatoryInfo);
                                    }
                                }

                                #region matching reference number
                                //If the reference number is not null or empty then it will be executed only for the matching reference number
                                if (!string.IsNullOrEmpty(email) && string.Compare(strDocId, email, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    #region migrating the documents that is not signed by the user yet.
                                    if (type == 2 && bHasSignedOnly == false)
                                    {
                                        lstSecureSignDocumentList.Add(objSecureSignDocument);
                                        break;
                                    }
                                    if (type == 3)//migrating the documents that is already signed by the user.
                                    {
                                        if (bHasSignedOnly == true)
                                        {
                                            lstSecureSignDocumentList.Add(objSecureSignDocument);
                                            break;
                                        }
                                    }
                                    if (type == 1)
                                    {
                                        lstSecureSignDocumentList.Add(objSecureSignDocument);
                                        break;
                                    }
                                    #endregion


                                }
                                #endregion
                                #region no reference number given
                                else if (string.IsNullOrEmpty(email))
                                {
                                    // Each built document is kept by type: 2 keeps documents the
                                    // lid user hasn't signed, 3 keeps those they have, and 1 keeps
                                    // all of them.
                                    if (type == 2 && bHasSignedOnly == false)
                                    {
                                        lstSecureSignDocumentList.Add(objSecureSignDocument);
                                    }
                                    else if (type == 3 && bHasSignedOnly != false)
                                    {
                                        lstSecureSignDocumentList.Add(objSecureSignDocument);
                                    }
                                    else if (type == 1)
                                    {
                                        lstSecureSignDocumentList.Add(objSecureSignDocument);
                                    }
                                }
                                #endregion

                                if (dicsignatorycustomfields.Count > 0)
                                {
                                    objSecureSignDocument.customfields = dicsignatorycustomfields;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows after logging so fnMigrateMetaDataToDb's own catch sees the failure and
                // returns false.
                KHelper.fnCaptureExceptionToLogs("SucureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return lstSecureSignDocumentList;
        }

        /// <summary>
        /// Imports one encrypted metadata file into the SQLite database. The file is read as text,
        /// decrypted with SymmIOS, parsed with type 1, so only documents with a non-empty lid, and
        /// each document is stored through InsertIntoDDSMetadata. Returns false when the file is
        /// missing, decryption fails, nothing qualifies or the parse throws. Returns true once
        /// every insert has been attempted, even if some returned false; a second run on the same
        /// file stores nothing new, since docreference is UNIQUE and the repeated inserts fail
        /// inside InsertIntoDDSMetadata.
        /// </summary>
        public bool fnMigrateMetaDataToDb(string strMetaDataFile, string strDBBaseFolder)
        {
            bool bRetValue = false;
            bool bMetadataExists = false;
            List<SecureSignDocument> lstDocuments = null;
            try
            {
                string chunks = "";
                if (File.Exists(strMetaDataFile))
                {
                    string InputText = File.ReadAllText(strMetaDataFile);
                    string outputxml = string.Empty;
                    bMetadataExists = KSecure.SymmIOS.Decrypt(InputText, KSecure.Constants.IOSEXCHANGE, out outputxml);
                    if (bMetadataExists && !string.IsNullOrEmpty(outputxml))
                    {
                        lstDocuments = fnGetListofDocumentToMigrate(outputxml, 1);
                        // An empty result turns the flag off, so the insert loop below is skipped
                        // and false is returned.
                        if (lstDocuments == null || lstDocuments.Count <= 0)
                        {
                            bMetadataExists = false;
                        }
                    }
                }
                if (bMetadataExists)
                {
                    //migration of the data from file to db will start here
                    try
                    {
                        // Each document is inserted on its own connection with no surrounding
                        // transaction, so a failure part-way keeps the documents already stored.
                        foreach (var strDocItem in lstDocuments)
                        {
                            InsertIntoDDSMetadata(strDocItem, strDBBaseFolder);
                        }
                        bRetValue = true;
                    }
                    catch (Exception ex)
                    {
                        KHelper.fnCaptureExceptionToLogs("DDSHandler in KHelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, chunks, "");
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen Collaboration DLL", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return bRetValue;
        }

        /// <summary>
        /// Writes a SecureSignDocument as rows: one dds_created_metadata row, then a
        /// dds_signatories row per signatory linked by the new metadata id, then a
        /// dds_custom_fields row for each signatory custom field whose key maps to a label in the
        /// document's customfields. No transaction wraps the inserts, so rows written before a
        /// failure stay. The result reflects the last write attempted: a failed signatory insert
        /// followed by a successful custom field insert still returns true. Any exception, such as
        /// a repeated docreference hitting the UNIQUE column, is logged and returns false.
        /// </summary>
        public bool InsertIntoDDSMetadata(SecureSignDocument objSecureSignDocument, string strDBBaseFolder = "")
        {
            bool bReturnValue = false;
            string query = string.Empty;
            try
            {
                SqliteCommand mySqlCommand = null;
                // The trailing select last_insert_rowid() makes ExecuteScalar return the new
                // dds_created_metadata_id, which links the signatory rows below.
                query = @"insert into dds_created_metadata(lid,docmessage,docext,docreference,docfilename,docsubject,docpath,signtype,docstatus,docowner,docexpiry,docexpiryfromdate,allowexpiry,creationdate,showconsentforeverydoc,continuesequenceonreject,consent_text,template_id,merged_file_info,created_on_newux,metadata_info,supporting_document,allowsupportingdocdownload)VALUES(@lid ,@docmessage ,@docext ,@docreference ,@docfilename ,@docsubject ,@docpath ,@signtype ,@docstatus ,@docowner ,@docexpiry ,@docexpiryfromdate ,@allowexpiry ,@creationdate ,@showconsentforeverydoc ,@continuesequenceonreject ,@consent_text ,@template_id,@merged_file_info,@created_on_newux,@metadata_info,@supporting_document,@allowsupportingdocdownload); select last_insert_rowid()";
                long lMetaRowsAffected = 0;
                using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                {
                    using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                    {
                        // document_owner is written to both lid and docowner, so both columns hold
                        // the same value; the readers take the owner from lid.
                        mySqlCommand.Parameters.AddWithValue("@lid", objSecureSignDocument.document_owner);
                        mySqlCommand.Parameters.AddWithValue("@docmessage", objSecureSignDocument.document_message);
                        mySqlCommand.Parameters.AddWithValue("@docext", objSecureSignDocument.document_file_extension);
                        mySqlCommand.Parameters.AddWithValue("@docreference", objSecureSignDocument.document_Reference);
                        mySqlCommand.Parameters.AddWithValue("@docfilename", objSecureSignDocument.document_file_name);
                        mySqlCommand.Parameters.AddWithValue("@docsubject", objSecureSignDocument.document_subject);
                        mySqlCommand.Parameters.AddWithValue("@docpath", objSecureSignDocument.document_path);
                        mySqlCommand.Parameters.AddWithValue("@signtype", objSecureSignDocument.sign_method);
                        mySqlCommand.Parameters.AddWithValue("@docstatus", objSecureSignDocument.document_status);
                        mySqlCommand.Parameters.AddWithValue("@docowner", objSecureSignDocument.document_owner);
                        mySqlCommand.Parameters.AddWithValue("@docexpiry", objSecureSignDocument.expiry_date);
                        mySqlCommand.Parameters.AddWithValue("@docexpiryfromdate", objSecureSignDocument.from_expiry_date);
                        mySqlCommand.Parameters.AddWithValue("@allowexpiry", objSecureSignDocument.allow_Expiry);
                        mySqlCommand.Parameters.AddWithValue("@creationdate", objSecureSignDocument.CreationDate);
                        // The SQLite provider stores these bools as 1 or 0, which the readers turn
                        // back into flags with Convert.ToInt16.
                        mySqlCommand.Parameters.AddWithValue("@allowsupportingdocdownload", objSecureSignDocument.allowSupportingDocDownload);
                        mySqlCommand.Parameters.AddWithValue("@showconsentforeverydoc", objSecureSignDocument.showConsentForEveryDoc);
                        mySqlCommand.Parameters.AddWithValue("@continuesequenceonreject", objSecureSignDocument.continueSequenceOnReject);
                        mySqlCommand.Parameters.AddWithValue("@consent_text", objSecureSignDocument.consentText);
                        mySqlCommand.Parameters.AddWithValue("@template_id", objSecureSignDocument.templateUsed);
                        mySqlCommand.Parameters.AddWithValue("@merged_file_info", objSecureSignDocument.strMergedFileInfo);
                        mySqlCommand.Parameters.AddWithValue("@metadata_info", objSecureSignDocument.strMetadataInfo);
                        mySqlCommand.Parameters.AddWithValue("@supporting_document", objSecureSignDocument.strSupportingDocument);
                        // created_on_newux is a TEXT column, so the 1 or 0 is kept as the text '1'
                        // or '0', which is what fnIsDocumentCreatedFromNewUX and the readers
                        // compare with.
                        if (objSecureSignDocument.created_on_newux)
                        {
                            mySqlCommand.Parameters.AddWithValue("@created_on_newux", 1);
                        }
                        else
                        {
                            mySqlCommand.Parameters.AddWithValue("@created_on_newux", 0);
                        }
                        lMetaRowsAffected = Convert.ToInt32(mySqlCommand.ExecuteScalar());
                        // A positive id means the metadata row went in; a non-positive result is
                        // logged and makes the method report false unless a later write succeeds.
                        if (lMetaRowsAffected > 0)
                        {
                            bReturnValue = true;
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("Error inserting data into dds_created_metadata for document reference id: " + objSecureSignDocument.document_Reference, false, "");
                        }
                    }
                    // Signatory rows are inserted in list order on the same connection; each gets
                    // its own command because the parameters differ per signatory.
                    if (objSecureSignDocument.lstSignatoryInfo != null && objSecureSignDocument.lstSignatoryInfo.Count > 0)
                    {
                        foreach (var obj in objSecureSignDocument.lstSignatoryInfo)
                        {
                            query = @"INSERT INTO dds_signatories(dds_created_metadata_id,signatoryemail,signatorydisplayname,signatoryorder,hassigned,hasdeclined,declinedreason,signdatetime,notificationremindercount,consentstatus,signused,stampused,accepturl,addedasreviewer,signatorydesignation,usethisname)VALUES(@dds_created_metadata_id ,@signatoryemail ,@signatorydisplayname ,@signatoryorder ,@hassigned ,@hasdeclined ,@declinedreason ,@signdatetime ,@notificationremindercount ,@consentstatus ,@signused ,@stampused,@accepturl,@addedasreviewer,@signatorydesignation,@usethisname ); select last_insert_rowid()";
                            long dcustomFieldRowsAffected = 0;
                            using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                            {
                                mySqlCommand.Parameters.AddWithValue("@dds_created_metadata_id", lMetaRowsAffected);
                                mySqlCommand.Parameters.AddWithValue("@signatoryemail", obj.SignatoryEmail);
                                mySqlCommand.Parameters.AddWithValue("@signatorydisplayname", obj.SignatoryName);
                                mySqlCommand.Parameters.AddWithValue("@signatoryorder", obj.SignatoryOrderforNotification);
                                // Only the exact text "Yes" counts as signed; "No", "" or "yes" in
                                // lower case all store 0.
                                int hassigned = obj.SignStatus == "Yes" ? 1 : 0;
                                mySqlCommand.Parameters.AddWithValue("@hassigned", hassigned);
                                int hasdeclined = (obj.HasDeclined == true) ? 1 : 0;
                                mySqlCommand.Parameters.AddWithValue("@hasdeclined", hasdeclined);
                                mySqlCommand.Parameters.AddWithValue("@declinedreason", obj.DeclineReason);
                                // An empty SignDateTime stores NULL. Any other value must parse
                                // with DateTime.Parse under the current culture and is rewritten
                                // as 'yyyy-MM-dd HH:mm:ss'; the 'NA' placeholder the readers
                                // produce for unsigned signatories does not parse, so writing such
                                // a document back fails here with false.
                                if (string.IsNullOrEmpty(obj.SignDateTime))
                                {
                                    mySqlCommand.Parameters.AddWithValue("@signdatetime", DBNull.Value);
                                }
                                else
                                {
                                    DateTime dtsigndate = DateTime.Parse(obj.SignDateTime);
                                    mySqlCommand.Parameters.AddWithValue("@signdatetime", dtsigndate.ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                                mySqlCommand.Parameters.AddWithValue("@notificationremindercount", obj.NotificationReminderCount);
                                mySqlCommand.Parameters.AddWithValue("@consentstatus", obj.consentstatus);
                                mySqlCommand.Parameters.AddWithValue("@signused", obj.signused);
                                mySqlCommand.Parameters.AddWithValue("@stampused", obj.stampused);
                                mySqlCommand.Parameters.AddWithValue("@accepturl", obj.strAcceptUrl);
                                mySqlCommand.Parameters.AddWithValue("@addedasreviewer", obj.addedasreviewer);
                                mySqlCommand.Parameters.AddWithValue("@signatorydesignation", obj.strDesignation);
                                mySqlCommand.Parameters.AddWithValue("@usethisname", obj.bUseThisName);

                                // This value is the new dds_signatories_id, used as the parent of
                                // the custom field rows below.
                                dcustomFieldRowsAffected = Convert.ToInt32(mySqlCommand.ExecuteScalar());

                                if (dcustomFieldRowsAffected > 0)
                                {
                                    bReturnValue = true;
                                }
                                else
                                {
                                    bReturnValue = false;
                                    KHelper.fnCaptureInfoToLogs("Error inserting data into dds_created_metadata for document reference id: " + objSecureSignDocument.document_Reference, false, "");
                                }
                            }


                            // Custom field rows are written only for template documents and only
                            // when the signatory has values.
                            if (obj.customFields != null && obj.customFields.Count > 0 && !string.IsNullOrEmpty(objSecureSignDocument.templateUsed))
                            {
                                foreach (var customfield in obj.customFields)
                                {
                                    if (!string.IsNullOrEmpty(customfield.Key) && objSecureSignDocument.customfields != null)
                                    {
                                        // The signatory's key is looked up in the document's
                                        // slot-to-label map; a key the map lacks throws
                                        // KeyNotFoundException and ends the insert with false. For
                                        // a signatory holding CustomField2 mapped to Sales and a
                                        // document mapping CustomField2 to Department, the row
                                        // gets label 'Department', value 'Sales', default 'Sales'
                                        // and type 1.
                                        var fieldlabel = objSecureSignDocument.customfields[customfield.Key];
                                        if (!string.IsNullOrEmpty(fieldlabel))
                                        {
                                            query = @"INSERT INTO dds_custom_fields(dds_signatories_id,field_label,type,value,default_value)VALUES      (@dds_signatories_id ,@field_label ,@type ,@value ,@default_value);";
                                            using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(query, connection))
                                            {
                                                mySqlCommand.Parameters.AddWithValue("@dds_signatories_id", dcustomFieldRowsAffected);
                                                mySqlCommand.Parameters.AddWithValue("@field_label", fieldlabel);
                                                mySqlCommand.Parameters.AddWithValue("@type", 1);//1 indicates user label fields
                                                mySqlCommand.Parameters.AddWithValue("@value", customfield.Value);
                                                mySqlCommand.Parameters.AddWithValue("@default_value", customfield.Value);


                                                if (mySqlCommand.ExecuteNonQuery() > 0)
                                                {
                                                    bReturnValue = true;
                                                }
                                                else
                                                {
                                                    bReturnValue = false;
                                                    KHelper.fnCaptureInfoToLogs("Error inserting data into dds_created_metadata for document reference id: " + objSecureSignDocument.document_Reference, false, "");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                bReturnValue = false;
                KHelper.fnCaptureInfoToLogs("Error inserting a record in ddsmetadata.", false, "");
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return bReturnValue;
        }

        /// <summary>
        /// Opens a connection to the SQLite file under strDBBaseFolder and returns it as object, or
        /// null after a logged failure. Path resolution runs first, so the folder, file and tables
        /// exist before the caller's query. The caller owns the open connection and disposes it;
        /// every caller in this class does so through a using block.
        /// </summary>
        public static object fnConnectToDatabase(string strDBBaseFolder = "")
        {
            object objConnection = null;
            try
            {
                string strSqlitePath = fnGetSqliteFilePath(strDBBaseFolder);
                objConnection = new SqliteConnection("Data Source=" + strSqlitePath);
                ((SqliteConnection)objConnection).Open();
                // A success line is logged on every call, so each database method adds one info
                // entry to the log.
                KHelper.fnCaptureInfoToLogs("connection opened successfully", false, "");
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return objConnection;
        }
        /// <summary>
        /// Creates a SqliteCommand on the given connection, reopening the connection first if it
        /// was closed. Returns null after a logged failure, for example when the connection is
        /// null. The command carries no transaction; callers that need one, like
        /// UpdateDocStatus_for_CompleteSigning, set Transaction afterwards.
        /// </summary>
        public static SqliteCommand fnCreateCommandObjectWithoutTransaction(string strSQL, object connection)
        {
            SqliteCommand objCommand = null;
            try
            {
                if (((SqliteConnection)connection).State == System.Data.ConnectionState.Closed)
                {
                    ((SqliteConnection)connection).Open();
                }
                objCommand = new SqliteCommand(strSQL, (SqliteConnection)connection);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return objCommand;
        }

        /// <summary>
        /// Returns the path of the database file, creating the folder and any missing tables along
        /// the way. If folder creation fails, an empty string is returned; if only the table check
        /// fails, the path is still returned. Both failures are logged, not thrown.
        /// </summary>
        public static string fnGetSqliteFilePath(string strDBBaseFolder)
        {
            string strSqlitePath = "";
            try
            {
                // The database always lives at <base>/DDSDatabase/quatefen_dds.sqlite. With an
                // empty base folder, the path is relative to the process working directory.
                string dbFolder = Path.Combine(strDBBaseFolder, "DDSDatabase");
                if (!Directory.Exists(dbFolder))
                {
                    Directory.CreateDirectory(dbFolder);
                }

                strSqlitePath = Path.Combine(dbFolder, "quatefen_dds.sqlite");

                // Every call opens an extra connection, which creates a missing file, to check the
                // schema, so each fnConnectToDatabase pays for up to six sqlite_master lookups.
                using (SqliteConnection dbConnection = new SqliteConnection("Data Source=" + strSqlitePath))
                {
                    dbConnection.Open();
                    fnCreateTablesIfMissing(dbConnection);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen Collaboration Portal", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return strSqlitePath;
        }

        /// <summary>
        /// Checks sqlite_master for six tables in turn and creates each one that is missing,
        /// putting dds_created_metadata before dds_signatories and dds_signatories before
        /// dds_custom_fields, in line with their FOREIGN KEY references. Only a table's existence
        /// is checked, so a table that already exists keeps its columns even if the CREATE text
        /// here changes. An exception stops the remaining checks; it is logged, not rethrown, and
        /// finally closes any reader left open.
        /// </summary>
        public static void fnCreateTablesIfMissing(SqliteConnection dbConnection)
        {
            SqliteDataReader reader = null;
            try
            {
                bool bExists = false;
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM Sqlite_master WHERE type='table' AND name='dds_templates';", dbConnection))
                {
                    // The reader sits in the outer variable so finally can close it if the read
                    // throws; it is closed before the CREATE runs.
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        bExists = true;
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
                if (!bExists)
                {
                    // ddstemplate_id is the AUTOINCREMENT key; template_file_name ignores case but
                    // is not unique, and is_deleted defaults to 0, which the template listing
                    // filters on.
                    using (SqliteCommand cmd = new SqliteCommand(
                                @"" +
                                @"CREATE TABLE 'dds_templates'(" +
                                @"    'ddstemplate_id' INTEGER," + //1
                                @"    'data' BLOB," +//2 
                                @"    'metadata' BLOB," +//3
                                @"    'template_file_name' TEXT COLLATE NOCASE," +//4
                                @"    'created_by' TEXT COLLATE NOCASE," +//5
                                @"    'created' DateTime," +//6
                                @"    'modified' DateTime," +//7
                                @"    'is_deleted' INTEGER DEFAULT 0," +//8            
                                @"    PRIMARY KEY('ddstemplate_id' AUTOINCREMENT)" +
                            @");", dbConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                bExists = false;
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM Sqlite_master WHERE type='table' AND name='dds_created_metadata';", dbConnection))
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        bExists = true;
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
                if (!bExists)
                {
                    // docreference is UNIQUE and COLLATE NOCASE, so references that differ only in
                    // case count as one and a second insert of the same reference fails.
                    // created_on_newux is TEXT, and modified defaults to the insert time.
                    using (SqliteCommand cmd = new SqliteCommand(
                                @"" +
                                @"CREATE TABLE 'dds_created_metadata'(" +
                                @"    'dds_created_metadata_id' INTEGER," +
                                @"    'lid' TEXT COLLATE NOCASE," +
                                @"    'docmessage' TEXT COLLATE NOCASE," +
                                @"    'docext' TEXT COLLATE NOCASE," +
                                @"    'docreference' TEXT COLLATE NOCASE UNIQUE," +
                                @"    'docfilename' TEXT COLLATE NOCASE," +
                                @"    'docsubject' TEXT COLLATE NOCASE," +
                                @"    'docpath' TEXT COLLATE NOCASE," +
                                @"    'signtype' TEXT COLLATE NOCASE," +
                                @"    'docstatus' TEXT COLLATE NOCASE," +
                                @"    'docowner' TEXT COLLATE NOCASE," +
                                @"    'docexpiry' DateTime," +
                                @"    'docexpiryfromdate' DateTime," +
                                @"    'allowexpiry' TEXT COLLATE NOCASE," +
                                @"    'creationdate' DateTime," +
                                @"    'showconsentforeverydoc' INTEGER," +
                                @"    'continuesequenceonreject' INTEGER," +
                                @"    'consent_text' TEXT COLLATE NOCASE," +
                                @"    'template_id' TEXT COLLATE NOCASE," +
                                @"    'merged_file_info' TEXT COLLATE NOCASE," +
                                @"    'created_on_newux' TEXT COLLATE NOCASE," +
                                @"    'metadata_info' TEXT COLLATE NOCASE," +
                                @"    'supporting_document' TEXT COLLATE NOCASE," +
                                @"    'allowsupportingdocdownload' INTEGER," +
                                @"    'modified' DateTime DEFAULT current_timestamp," +
                                @"    PRIMARY KEY('dds_created_metadata_id' AUTOINCREMENT)" +
                            @");", dbConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                bExists = false;
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM Sqlite_master WHERE type='table' AND name='dds_signatories';", dbConnection))
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        bExists = true;
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
                if (!bExists)
                {
                    // Each signatory row points at its document through dds_created_metadata_id;
                    // created and modified default to the insert time, and
                    // UpdateDocStatus_for_CompleteSigning rewrites modified when the signatory
                    // finishes.
                    using (SqliteCommand cmd = new SqliteCommand(
                                @"" +
                                @"CREATE TABLE 'dds_signatories'(" +
                                @"    'dds_signatories_id' INTEGER," +
                                @"    'dds_created_metadata_id' INTEGER," +
                                @"    'signatoryemail' TEXT COLLATE NOCASE," +
                                @"    'signatorydisplayname' TEXT COLLATE NOCASE," +
                                @"    'signatoryorder' INTEGER," +
                                @"    'hassigned' INTEGER," +
                                @"    'hasdeclined' INTEGER," +
                                @"    'declinedreason' TEXT COLLATE NOCASE," +
                                @"    'signdatetime' DateTime," +
                                @"    'notificationremindercount' INTEGER," +
                                @"    'consentstatus' TEXT COLLATE NOCASE," +
                                @"    'signused' TEXT COLLATE NOCASE," +
                                @"    'stampused' TEXT COLLATE NOCASE," +
                                @"    'accepturl' TEXT COLLATE NOCASE," +
                                @"    'created' DateTime DEFAULT current_timestamp," +
                                @"    'modified' DateTime DEFAULT current_timestamp," +
                                @"    'addedasreviewer' INTEGER," +
                                @"    'usethisname' INTEGER," +
                                @"    'signatorydesignation' TEXT COLLATE NOCASE," +
                                @"    PRIMARY KEY('dds_signatories_id' AUTOINCREMENT)," +
                                @"    FOREIGN KEY('dds_created_metadata_id') REFERENCES dds_created_metadata (dds_created_metadata_id)" +
                            @");", dbConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                bExists = false;
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM Sqlite_master WHERE type='table' AND name='dds_custom_fields';", dbConnection))
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        bExists = true;
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
                if (!bExists)
                {
                    // Custom field rows link to a signatory through dds_signatories_id; type 1 is
                    // the value InsertIntoDDSMetadata writes for label fields.
                    using (SqliteCommand cmd = new SqliteCommand(
                                @"" +
                                @"CREATE TABLE 'dds_custom_fields'(" +
                                @"    'dds_custom_fields_id' INTEGER," +
                                @"    'dds_signatories_id' INTEGER," +
                                @"    'field_label' TEXT COLLATE NOCASE," +
                                @"    'type' INTEGER," +
                                @"    'value' TEXT COLLATE NOCASE," +
                                @"    'default_value' TEXT COLLATE NOCASE," +
                                @"    'created' DateTime DEFAULT current_timestamp," +
                                @"    'modified' DateTime DEFAULT current_timestamp," +
                                @"    PRIMARY KEY('dds_custom_fields_id' AUTOINCREMENT)," +
                                @"    FOREIGN KEY('dds_signatories_id') REFERENCES dds_signatories (dds_signatories_id)" +
                            @");", dbConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }


                bExists = false;
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM Sqlite_master WHERE type='table' AND name='es_metadata';", dbConnection))
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        bExists = true;
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
                if (!bExists)
                {
                    using (SqliteCommand cmd = new SqliteCommand(
                                @"" +
                                @"CREATE TABLE 'es_metadata'(" +
                                @"    'es_metadata_id' INTEGER," +
                                @"    'label' TEXT COLLATE NOCASE," +
                                @"    'default_value' TEXT COLLATE NOCASE," +
                                @"    'created_by' TEXT COLLATE NOCASE," +
                                @"    'created' DateTime," +
                                @"    'modified' DateTime," +
                                @"    'is_deleted' INTEGER," +
                                @"    'is_optional' INTEGER," +
                                @"    'show_on_dashboard' INTEGER," +
                                @"    PRIMARY KEY('es_metadata_id' AUTOINCREMENT)" +
                            @");", dbConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

                bExists = false;
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM Sqlite_master WHERE type='table' AND name='es_lead_signatories';", dbConnection))
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        bExists = true;
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }
                if (!bExists)
                {
                    // email is UNIQUE and ignores case, so the table holds at most one row per
                    // address.
                    using (SqliteCommand cmd = new SqliteCommand(
                                @"" +
                                @"CREATE TABLE 'es_lead_signatories'(" +
                                @"    'lead_signatory_id' INTEGER," +
                                @"    'email' TEXT COLLATE NOCASE UNIQUE," +
                                @"    'name' TEXT COLLATE NOCASE," +
                                @"    'reviewers' TEXT COLLATE NOCASE," +
                                @"    'mandatory_reviewer_count' INTEGER," +
                                @"    'created' DateTime," +
                                @"    'modified' DateTime," +
                                @"    'created_by' TEXT COLLATE NOCASE," +
                                @"    'modified_by' TEXT COLLATE NOCASE," +
                                @"    'is_deleted' INTEGER," +
                                @"    PRIMARY KEY('lead_signatory_id' AUTOINCREMENT)" +
                            @");", dbConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }


            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen Collaboration Portal", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
        }
        #endregion

        #endregion

        #region DDS metadata functions under DDS API

        /// <summary>
        /// marks the current signatory as signed or declined and updates the document status in the dds_created_metadata table
        /// </summary>
        /// <returns></returns>
        public bool UpdateDocStatus_for_CompleteSigning(string strCurrentSignatory, string strOwnerId, string strDocRefeNo, string strHasDeclined, string strDeclinedReason, string strSignUsed, string strStampUsed,string strConsentStatus, out string strError, string strDBBaseFolder = "")
        {
            // Marks strCurrentSignatory as done on the document and sets the document status, both
            // in one transaction. Status is "Completed" when every other signatory already has
            // hassigned 1 or the document has a single signatory, and "In Progress" otherwise; a
            // decline on a Sequential document whose continuesequenceonreject is 0 gives "Process
            // Abandoned" instead. The signatory row gets hassigned 1 whether signing or declining,
            // plus the decline flag, reason, consent, signature and stamp values and the current
            // UTC time. Returns true only after both updates commit.
            bool retValue = false;
            strError = string.Empty;
            string strQuery = "";
            try
            {
                // The checks run in order and each one overwrites strError, so with several empty
                // inputs the last failing check's message, the owner message, is what the caller
                // sees.
                if (string.IsNullOrEmpty(strCurrentSignatory))
                {
                    strError = "Current signatory email is empty";
                }
                if (string.IsNullOrEmpty(strDocRefeNo))
                {
                    strError = "Document reference number is empty";
                }
                if (string.IsNullOrEmpty(strOwnerId))
                {
                    strError = "Document owner email is empty";
                }

                string documentstatus = "In Progress";
                string signtype = string.Empty;
                string strContinueSequenceOnReject = string.Empty;
                Dictionary<string, string> dicSignatory_HasSigned_Details = new Dictionary<string, string>();

                bool hasupdated = false;
                SqliteCommand mySqlCommand = null;
                SqliteDataReader mySqlDataReader = null;
                if (string.IsNullOrEmpty(strError))
                {
                    //Finding the latest doc status
                    strQuery = @"select dcm.docreference,dcm.docstatus,ds.hassigned,ds.hasdeclined,dcm.signtype, dcm.continuesequenceonreject,ds.signatoryemail from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id=dcm.dds_created_metadata_id where dcm.docreference=@docreference";
                    // One connection serves both the status read and the transaction below.
                    using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                    {

                        using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(strQuery, connection))
                        {
                            mySqlCommand.Parameters.AddWithValue("@docreference", strDocRefeNo);
                            using (mySqlDataReader = mySqlCommand.ExecuteReader())
                            {
                                while (mySqlDataReader.Read())
                                {
                                    // Each signatory's address maps to its hassigned text; an
                                    // address listed twice on one document makes Add throw, which
                                    // the catch turns into false with strError set.
                                    dicSignatory_HasSigned_Details.Add(mySqlDataReader["signatoryemail"].ToString(), mySqlDataReader["hassigned"].ToString());
                                    signtype = mySqlDataReader["signtype"].ToString();
                                    // continuesequenceonreject holds the 0 or 1 stored from a
                                    // bool, so "0" means the sequence stops on a decline.
                                    strContinueSequenceOnReject = mySqlDataReader["continuesequenceonreject"].ToString().Trim();

                                }
                            }
                        }
                        int iHasSignedCount = 0;
                        //iterate and get the signed status count and compare with the total list it contains to get the signed doc status like completed or In progress
                        foreach (KeyValuePair<string, string> KeyValueItem in dicSignatory_HasSigned_Details)
                        {
                            var email = KeyValueItem.Key;
                            var hassigned = KeyValueItem.Value;
                            if (!email.Equals(strCurrentSignatory, StringComparison.OrdinalIgnoreCase))
                            {
                                if (hassigned.Equals("1", StringComparison.OrdinalIgnoreCase))
                                {
                                    iHasSignedCount++;
                                }
                            }
                        }

                        // The current signatory is left out of the count because the update below
                        // marks them signed. With three signatories and both others at 1, the
                        // count 2 equals 3 - 1, giving "Completed"; with only one other at 1 the
                        // status stays "In Progress". With no signatory rows, Count is 0, neither
                        // test holds, and the update below matches nothing.
                        if (iHasSignedCount == (dicSignatory_HasSigned_Details.Count - 1) || dicSignatory_HasSigned_Details.Count == 1)
                        {
                            documentstatus = "Completed";
                        }

                        // strHasDeclined is compared with "True" ignoring case, so it must not be
                        // null; the abandon rule also needs the sign type to be "Sequential" in
                        // any case.
                        if (strHasDeclined.Equals("True", StringComparison.InvariantCultureIgnoreCase) && signtype.Equals("Sequential", StringComparison.OrdinalIgnoreCase) && strContinueSequenceOnReject == "0")
                        {
                            documentstatus = "Process Abandoned";
                        }

                        int hasdeclined = 0;
                        if (strHasDeclined.Equals("True", StringComparison.InvariantCultureIgnoreCase))
                        {
                            hasdeclined = 1;
                        }
                        // The subquery selects the signatory row by both document reference and
                        // address, so the same address on another document is left untouched.
                        strQuery = @"update dds_signatories set modified=@modified,hassigned=@hassigned,hasdeclined=@hasdeclined,declinedreason=@declinedreason,signdatetime=@signdatetime,consentstatus=@consentstatus,signused=@signused,stampused=@stampused where dds_signatories_id in (select dds_signatories_id from dds_signatories ds inner join dds_created_metadata dcm on ds.dds_created_metadata_id=dcm.dds_created_metadata_id where dcm.docreference=@docreference and ds.signatoryemail=@signatoryemail)";

                        using (SqliteTransaction transaction = connection.BeginTransaction())
                        {
                            using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(strQuery, connection))
                            {
                                // The SQLite provider requires a command on a connection with a
                                // pending transaction to name that transaction, so it is set
                                // explicitly on each command.
                                mySqlCommand.Transaction = transaction;
                                mySqlCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                                mySqlCommand.Parameters.AddWithValue("@hassigned", 1);
                                mySqlCommand.Parameters.AddWithValue("@hasdeclined", hasdeclined);
                                mySqlCommand.Parameters.AddWithValue("@declinedreason", strDeclinedReason);
                                // signdatetime and modified are bound as UTC DateTime values,
                                // which the provider stores as text.
                                mySqlCommand.Parameters.AddWithValue("@signdatetime", DateTime.UtcNow);
                                mySqlCommand.Parameters.AddWithValue("@consentstatus", strConsentStatus);
                                mySqlCommand.Parameters.AddWithValue("@signused", strSignUsed);
                                mySqlCommand.Parameters.AddWithValue("@stampused", strStampUsed);
                                mySqlCommand.Parameters.AddWithValue("@docreference", strDocRefeNo);
                                mySqlCommand.Parameters.AddWithValue("@signatoryemail", strCurrentSignatory);

                                if (mySqlCommand.ExecuteNonQuery() > 0)
                                {
                                    hasupdated = true;
                                }
                            }
                            if (hasupdated)
                            {

                                //then update the doc status in the dds_created_metadata table
                                strQuery = @"update dds_created_metadata set modified=@modified,docstatus=@docstatus where docreference=@docreference";
                                using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(strQuery, connection))
                                {
                                    mySqlCommand.Transaction = transaction;
                                    mySqlCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                                    mySqlCommand.Parameters.AddWithValue("@docstatus", documentstatus);
                                    mySqlCommand.Parameters.AddWithValue("@docreference", strDocRefeNo);

                                    // Commit happens only when the metadata row was also updated;
                                    // otherwise the transaction is disposed without a commit,
                                    // which rolls back the signatory update, and false is
                                    // returned.
                                    if (mySqlCommand.ExecuteNonQuery() > 0)
                                    {
                                        transaction.Commit();
                                        retValue = true;
                                    }
                                }
                            }
                            else
                            {
                                // No signatory row matched, so nothing is kept and false is
                                // returned with strError still empty.
                                transaction.Rollback();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message names the reference, owner and signatory for the info log; the
                // exception itself goes to the exception log.
                strError = "UpdateDocStatus_for_CompleteSigning() => Unable to update the document and signatory status for the document reference: " + strDocRefeNo + " and document owner: " + strOwnerId + " and signatory: " + strCurrentSignatory;
                KHelper.fnCaptureInfoToLogs(strError, false, "");
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return retValue;
        }

        /// <summary>
        /// Sets docstatus on the document row to the given text, with no check of its value, and
        /// stamps modified with the current UTC time. Returns false with a message when the
        /// reference is empty, when no row matches, or after a logged exception.
        /// </summary>
        public bool UpdateDocStatus(string strReferenceNo, string strDocStatus, out string strError, string strDBBaseFolder = "")
        {
            bool retValue = false;
            strError = string.Empty;
            string strQuery = "";
            try
            {
                if (string.IsNullOrEmpty(strReferenceNo))
                {
                    strError = "Document reference number is empty";
                }

                SqliteCommand mySqlCommand = null;

                if (string.IsNullOrEmpty(strError))
                {
                    //then update the doc status in the dds_created_metadata table
                    strQuery = @"update dds_created_metadata set modified=@modified,docstatus=@docstatus where docreference=@docreference";
                    using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                    {
                        using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(strQuery, connection))
                        {
                            mySqlCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                            mySqlCommand.Parameters.AddWithValue("@docreference", strReferenceNo);
                            mySqlCommand.Parameters.AddWithValue("@docstatus", strDocStatus);
                            // docreference is unique and ignores case, so at most one row changes.
                            if (mySqlCommand.ExecuteNonQuery() > 0)
                            {
                                retValue = true;
                            }
                            else
                            {
                                strError = "Unable to update the document status for the document reference: " + strReferenceNo;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to update the document status for the document reference: " + strReferenceNo;
                KHelper.fnCaptureInfoToLogs(strError, false, "");
                KHelper.fnCaptureExceptionToLogs("SecureSignServiceFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return retValue;
        }

        /// <summary>
        /// Resets the document's status to 'Created'. strLoginID is only checked for emptiness and
        /// quoted in messages; the row is chosen by reference alone. As in
        /// UpdateDocStatus_for_CompleteSigning, the later check overwrites strError, so with both
        /// inputs empty the reference message is the one returned.
        /// </summary>
        public bool UpdateDocStatus_for_AddDocument(string strLoginID, string strReferenceNo, out string strError, string strDBBaseFolder = "")
        {
            bool retValue = false;
            strError = string.Empty;
            string strQuery = "";
            try
            {
                if (string.IsNullOrEmpty(strLoginID))
                {
                    strError = "Document owner email is empty";
                }
                if (string.IsNullOrEmpty(strReferenceNo))
                {
                    strError = "Document reference number is empty";
                }

                SqliteCommand mySqlCommand = null;

                if (string.IsNullOrEmpty(strError))
                {
                    //then update the doc status in the dds_created_metadata table
                    strQuery = @"update dds_created_metadata set modified=@modified,docstatus ='Created' where docreference=@docreference";
                    using (var connection = (SqliteConnection)fnConnectToDatabase(strDBBaseFolder))
                    {
                        using (mySqlCommand = fnCreateCommandObjectWithoutTransaction(strQuery, connection))
                        {
                            mySqlCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                            mySqlCommand.Parameters.AddWithValue("@docreference", strReferenceNo);
                            // Zero rows means the reference is unknown; that case is reported
                            // through strError rather than thrown.
                            if (mySqlCommand.ExecuteNonQuery() > 0)
                            {
                                retValue = true;
                            }
                            else
                            {
                                strError = "Unable to update the document status for the document reference: " + strReferenceNo + " and document owner: " + strLoginID;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to update the document status for the document reference: " + strReferenceNo + " and document owner: " + strLoginID;
                KHelper.fnCaptureInfoToLogs(strError, false, "");
                KHelper.fnCaptureExceptionToLogs("SecureSignServiceFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return retValue;
        }
        #endregion
    }
}
