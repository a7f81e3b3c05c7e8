using System;
using System.Collections.Generic;

namespace KHelperFunctions
{
    /// <summary>
    /// A document sent for signing, with its signatories and the custom fields of its template
    /// (key to label). Strings start empty so a new document can be saved as it is.
    /// </summary>
    public class SecureSignDocument
    {
        public string document_message { get; set; } = "";
        public string document_owner { get; set; } = "";
        public string document_Reference { get; set; } = "";
        public string document_subject { get; set; } = "";
        public string document_status { get; set; } = "";
        public string sign_method { get; set; } = "";
        public string document_file_name { get; set; } = "";
        public string document_file_extension { get; set; } = "";
        public string document_path { get; set; } = "";
        public string allow_Expiry { get; set; } = "";
        public string consentText { get; set; } = "";
        public string templateUsed { get; set; } = "";
        public string ownermanagerurl { get; set; } = "";
        public string strMetadataInfo { get; set; } = "";
        public string strSupportingDocument { get; set; } = "";
        public string strMergedFileInfo { get; set; } = "";
        public DateTime CreationDate { get; set; }
        public DateTime expiry_date { get; set; }
        public DateTime from_expiry_date { get; set; }
        public bool created_on_newux { get; set; }
        public bool allowSupportingDocDownload { get; set; }
        public bool showConsentForEveryDoc { get; set; }
        public bool continueSequenceOnReject { get; set; }
        public List<SignatoryInfo> lstSignatoryInfo { get; set; } = new List<SignatoryInfo>();
        public Dictionary<string, string> customfields { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// One signatory of a document; SignStatus is "Yes" once signed, and customFields maps a
    /// template's field key to the signatory's value.
    /// </summary>
    public class SignatoryInfo
    {
        public string SignatoryEmail { get; set; } = "";
        public string SignatoryName { get; set; } = "";
        public string SignStatus { get; set; } = "";
        public string DeclineReason { get; set; } = "";
        public string SignDateTime { get; set; } = "";
        public string consentstatus { get; set; } = "";
        public string signused { get; set; } = "";
        public string stampused { get; set; } = "";
        public string strDesignation { get; set; } = "";
        public string strAcceptUrl { get; set; } = "";
        public bool HasDeclined { get; set; }
        public bool addedasreviewer { get; set; }
        public bool bUseThisName { get; set; }
        public int SignatoryOrderforNotification { get; set; }
        public int NotificationReminderCount { get; set; }
        public Dictionary<string, string> customFields { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// The list columns of one created document.
    /// </summary>
    public class DDSMetaListOnly
    {
        public DateTime creationdate { get; set; }
        public string metadatainfo { get; set; } = "";
        public string docsubject { get; set; } = "";
        public string docstatus { get; set; } = "";
        public string signtype { get; set; } = "";
        public string lid { get; set; } = "";
        public string docreference { get; set; } = "";
        public string docfilename { get; set; } = "";
    }
}
