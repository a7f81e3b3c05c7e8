/*
 * Converts mailbox entries to and from single XML elements. getXML builds a detached element in a
 * new document, adds one child per field through EntryXml.fnAdd and returns its outer XML. setXML
 * parses such text and reads each child back, so a child missing from older text gives "" or
 * DateTime.MinValue. Dates are written in round-trip form so that their kind survives.
 */
using System;
using System.Xml;

namespace MailboxManager
{
    /// <summary>
    /// One message in a mailbox list; kept as one &lt;gwaentry&gt; element in the list files and
    /// through BinaryFormatter in statistics.dat.
    /// </summary>
    [Serializable]
    public class GWAEntry
    {
        public string From = "";
        public string gxkid = "";
        public string Recipients = "";
        public string Subject = "";
        public DateTime DateCreated;
        public string strPath = "";
        public string strType = "";
        public bool bRead;
        public bool bRevoked;
        public bool bYotiVerificationNeeded;
        public string strReceiptID = "";

        /// <summary>
        /// bRead is not among the elements written, so setXML leaves it at its current value.
        /// </summary>
        public string getXML()
        {
            XmlDocument objDoc = new XmlDocument();
            XmlElement objEntry = objDoc.CreateElement("gwaentry");
            EntryXml.fnAdd(objEntry, "from", From);
            EntryXml.fnAdd(objEntry, "gxkid", gxkid);
            EntryXml.fnAdd(objEntry, "recipients", Recipients);
            EntryXml.fnAdd(objEntry, "subject", Subject);
            EntryXml.fnAdd(objEntry, "datecreated", XmlConvert.ToString(DateCreated, XmlDateTimeSerializationMode.RoundtripKind));
            EntryXml.fnAdd(objEntry, "path", strPath);
            EntryXml.fnAdd(objEntry, "type", strType);
            // bool.ToString writes "True" or "False", which setXML compares exactly with
            // bool.TrueString, so "true" in lower case reads back as false.
            EntryXml.fnAdd(objEntry, "revoked", bRevoked.ToString());
            EntryXml.fnAdd(objEntry, "yotiverificationneeded", bYotiVerificationNeeded.ToString());
            EntryXml.fnAdd(objEntry, "receiptid", strReceiptID);
            return objEntry.OuterXml;
        }

        public void setXML(string strXML)
        {
            // Malformed text makes LoadXml throw before any field is changed, and the exception
            // reaches the caller.
            XmlElement objEntry = EntryXml.fnLoad(strXML);
            From = EntryXml.fnGet(objEntry, "from");
            gxkid = EntryXml.fnGet(objEntry, "gxkid");
            Recipients = EntryXml.fnGet(objEntry, "recipients");
            Subject = EntryXml.fnGet(objEntry, "subject");
            DateCreated = EntryXml.fnGetDate(objEntry);
            strPath = EntryXml.fnGet(objEntry, "path");
            strType = EntryXml.fnGet(objEntry, "type");
            bRevoked = EntryXml.fnGet(objEntry, "revoked") == bool.TrueString;
            bYotiVerificationNeeded = EntryXml.fnGet(objEntry, "yotiverificationneeded") == bool.TrueString;
            strReceiptID = EntryXml.fnGet(objEntry, "receiptid");
        }
    }

    /// <summary>
    /// One "Authorised Data Distribution" item, kept as an &lt;addentry&gt; element in add.dat.
    /// </summary>
    public class ADDEntry
    {
        public string gxkid = "";
        public DateTime DateCreated;

        public string getXML()
        {
            XmlDocument objDoc = new XmlDocument();
            XmlElement objEntry = objDoc.CreateElement("addentry");
            EntryXml.fnAdd(objEntry, "gxkid", gxkid);
            EntryXml.fnAdd(objEntry, "datecreated", XmlConvert.ToString(DateCreated, XmlDateTimeSerializationMode.RoundtripKind));
            return objEntry.OuterXml;
        }

        public void setXML(string strXML)
        {
            XmlElement objEntry = EntryXml.fnLoad(strXML);
            gxkid = EntryXml.fnGet(objEntry, "gxkid");
            DateCreated = EntryXml.fnGetDate(objEntry);
        }
    }

    /// <summary>
    /// Shared helpers, so GWAEntry and ADDEntry write and read their child elements the same way.
    /// </summary>
    internal static class EntryXml
    {
        public static void fnAdd(XmlElement objParent, string strName, string strValue)
        {
            XmlElement objChild = objParent.OwnerDocument.CreateElement(strName);
            // A null value becomes an empty element, so getXML does not fail on unset strings, and
            // setXML reads such values back as "".
            objChild.InnerText = strValue ?? "";
            objParent.AppendChild(objChild);
        }

        public static XmlElement fnLoad(string strXML)
        {
            XmlDocument objDoc = new XmlDocument();
            objDoc.LoadXml(strXML);
            return objDoc.DocumentElement;
        }

        /// <summary>The child's text, or "" when the element is missing.</summary>
        public static string fnGet(XmlElement objParent, string strName)
        {
            // The indexer returns the first direct child element with that name, so any later
            // duplicates are ignored.
            XmlElement objChild = objParent[strName];
            return objChild == null ? "" : objChild.InnerText;
        }

        public static DateTime fnGetDate(XmlElement objParent)
        {
            string strDate = fnGet(objParent, "datecreated");
            // Text that is not a valid XML date throws FormatException, which reaches the setXML
            // caller.
            return strDate == "" ? DateTime.MinValue : XmlConvert.ToDateTime(strDate, XmlDateTimeSerializationMode.RoundtripKind);
        }
    }
}
