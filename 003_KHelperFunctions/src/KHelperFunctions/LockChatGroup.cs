using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Xml;
using System.Reflection;
using System.Security;

namespace KHelperFunctions
{

    /// <summary>
    /// A chat group as seen by the manager service, with an XML form for the manager and a separate
    /// XML form for the chat server's REST API.
    /// </summary>
    public sealed class LockChatGroup
    {
        /// <summary>
        /// ID of the group. This ID is without the chat server.
        /// </summary>
        public string GroupID { get; set; }
        /// <summary>
        /// ID of the group with the chat server. This will also be the ID on which the group/owner determination will be done.
        /// </summary>
        public string GroupIDWithChatServer { get; set; }
        /// <summary>
        /// Name of the group.
        /// </summary>
        public string GroupName { get; set; }
        /// <summary>
        /// Description of the group
        /// </summary>
        public string GroupDescription { get; set; }

        private string m_strCreatorJID;
        /// <summary>
        /// JID of the person who is created the group. This should not change.
        /// </summary>
        public string CreatorJID
        {
            get { return m_strCreatorJID; }
            set { m_strCreatorJID = value; }
        }
        /// <summary>
        /// JID of the current owner of the group.
        /// </summary>
        public string Owner { get; set; }
        /// <summary>
        /// List of the JIDs of the admins of the group.
        /// </summary>
        public List<string> Administrators { get; set; }
        /// <summary>
        /// List of the JIDs of the members of the current group.
        /// </summary>
        public List<string> Members { get; set; }
        /// <summary>
        /// Encrypted version of the Group Key.
        /// </summary>
        public string GroupKeyGXK { get; set; }
        /// <summary>
        /// Time when the group was created.
        /// </summary>
        public DateTime CreatedOn
        {
            get { return m_dtCreatedOn; }
        }
        private DateTime m_dtCreatedOn;

        /// <summary>
        /// Only SetXMLFromAPI assigns this. A group built with the constructor or through SetXML
        /// keeps DateTime.MinValue.
        /// </summary>
        public DateTime ModifiedOn
        {
            get { return m_dtModifiedOn; }
        }
        private DateTime m_dtModifiedOn;
        
        private string m_strModifiedByJID;

        /// <summary>
        /// Modified by
        /// </summary>
        public string ModifiedBy
        {
            get { return m_strModifiedByJID; }
            set { m_strModifiedByJID = value; }
        }

        private List<LockChatGroupTransaction> m_lstGroupTransactions;

        public List<LockChatGroupTransaction> GroupTransactions
        {
            get { return m_lstGroupTransactions; }
            set { m_lstGroupTransactions = value; }
        }

        private string m_strGroupPublicKey;
        /// <summary>
        /// Left out of JSON but still written to and read from the manager XML as pub_key.
        /// </summary>
        [JsonIgnore]
        public string GroupPublicKey
        {
            get { return m_strGroupPublicKey; }
            set { m_strGroupPublicKey = value; }
        }

        private string m_strGroupAvatar;
        [JsonIgnore]
        public string GroupAvatar
        {
            get { return m_strGroupAvatar; }
            set { m_strGroupAvatar = value; }
        }

        private string m_strGroupAvatarGXK;
        public string GroupAvatarGXK
        {
            get { return m_strGroupAvatarGXK; }
            set { m_strGroupAvatarGXK = value; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public LockChatGroup()
        {
            Administrators = new List<string>();
            Members = new List<string>();
            // Set to UTC now at construction. SetXML and SetXMLFromAPI overwrite it with the
            // parsed value.
            m_dtCreatedOn = DateTime.UtcNow;
            m_lstGroupTransactions = new List<LockChatGroupTransaction>();
        }

        /// <summary>
        /// Creates the XML required for the manager to understand.
        /// </summary>
        public string GetXML()
        {
            string strXML = "";
            strXML += "<group>";
            strXML += "<id>" + SecurityElement.Escape(GroupID) + "</id>";
            strXML += "<idcs>" + SecurityElement.Escape(GroupIDWithChatServer) + "</idcs>";
            strXML += "<name>" + SecurityElement.Escape(GroupName) + "</name>";
            strXML += "<desc>" + SecurityElement.Escape(GroupDescription) + "</desc>";
            strXML += "<owner>" + SecurityElement.Escape(Owner) + "</owner>";
            // The lists are written comma-joined, so a JID that contains a comma would be split
            // apart when read back by SetXML.
            strXML += "<admins>" + SecurityElement.Escape(string.Join(",", Administrators)) + "</admins>";
            strXML += "<members>" + SecurityElement.Escape(string.Join(",", Members)) + "</members>";
            // Written in the current culture's default format. SetXML parses it with the current
            // culture too, so both sides must use the same culture.
            strXML += "<created_on>" + SecurityElement.Escape(m_dtCreatedOn.ToString()) + "</created_on>";
            strXML += "<key>" + SecurityElement.Escape(GroupKeyGXK) + "</key>";
            strXML += "<pub_key>" + SecurityElement.Escape(KHelper.fnConvertToBase64(GroupPublicKey ?? "")) + "</pub_key>";
            strXML += "<a>" + SecurityElement.Escape(GroupAvatar) + "</a>";
            strXML += "<ag>" + SecurityElement.Escape(GroupAvatarGXK) + "</ag>";
            strXML += "</group>";
            return strXML;
        }

        /// <summary>
        /// Sets the value of the group to the group object.
        /// </summary>
        public bool SetXML(string strXML)
        {
            bool blReturn = false;
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(strXML);
                GroupID = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/id");
                GroupIDWithChatServer = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/idcs");
                GroupName = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/name");
                GroupDescription = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/desc");
                Owner = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/owner");
                string strTemp = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/members");
                if (!string.IsNullOrEmpty(strTemp))
                {
                    // An empty element leaves the existing list untouched and does not clear it.
                    // Members checks for null or empty, while admins below also skips whitespace.
                    Members = strTemp.Split(',').ToList();
                }
                strTemp = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/admins");
                if (!string.IsNullOrWhiteSpace(strTemp))
                {
                    Administrators = strTemp.Split(',').ToList();
                }
                // If parsing fails, TryParse writes DateTime.MinValue over the creation time set
                // by the constructor.
                DateTime.TryParse(LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/created_on"), out m_dtCreatedOn);
                GroupKeyGXK = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/key");

                GroupPublicKey = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/pub_key");
                if (!string.IsNullOrWhiteSpace(GroupPublicKey))
                {
                    // Only pub_key is in base64, as GetXML writes it.
                    GroupPublicKey = KHelper.fnConvertFromBase64(GroupPublicKey);
                }
                GroupAvatar = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/a");
                GroupAvatarGXK = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "group/ag");
                blReturn = true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            return blReturn;
        }

        /// <summary>
        /// Returns the group object in the form of XML body expected for API calls.
        /// </summary>
        /// <returns>XML format of the object.</returns>
        public string GetXMLForAPI()
        {
            KParameterXmlGenerator parameterXmlGenerator = new KParameterXmlGenerator();
            parameterXmlGenerator.fnAddParameter("roomName", GroupID, true);
            parameterXmlGenerator.fnAddParameter("naturalName", GroupName, true);
            parameterXmlGenerator.fnAddParameter("description", GroupDescription, true);
            // Zero is passed as the room's maximum user count.
            parameterXmlGenerator.fnAddParameter("maxUsers", "0", true);
            parameterXmlGenerator.fnAddParameter("persistent", true.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("publicRoom", true.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("registrationEnabled", false.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("canAnyoneDiscoverJID", false.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("canOccupantsChangeSubject", false.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("canOccupantsInvite", false.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("canChangeNickname", false.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("logEnabled", true.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("loginRestrictedToNickname", false.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("membersOnly", true.ToString().ToLower(), true);
            parameterXmlGenerator.fnAddParameter("moderated", false.ToString().ToLower(), true);
            // The last argument is false for these values because they are already XML fragments.
            // Their content is escaped when the fragment is built.
            parameterXmlGenerator.fnAddParameter("broadcastPresenceRoles", GetBroadcastPresenceRolesXML(), false);
            parameterXmlGenerator.fnAddParameter("owners", "<owner>" + SecurityElement.Escape(Owner) + "</owner>", false);
            parameterXmlGenerator.fnAddParameter("admins", GetAdministratorsXML(), false);
            parameterXmlGenerator.fnAddParameter("members", GetMembersXML(), false);
            return parameterXmlGenerator.fnGetXml("chatRoom", false);
        }

        /// <summary>
        /// Sets the XML coming in from the API via REST APIs into the group object.
        /// </summary>
        /// <param name="strXML">XML to be set.</param>
        /// <returns>If the method was successfully able to set the XML into the current group or not.</returns>
        public bool SetXMLFromAPI(string strXML)
        {
            bool blReturn = false;
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(strXML);
                GroupID = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "chatRoom/roomName");
                GroupName = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "chatRoom/naturalName");
                GroupDescription = LockChatFunctions.fnGetParameterSingleValue<string>(xml, "chatRoom/description");
                // Converted to UTC so it matches the UtcNow the constructor uses. Creator, owner,
                // keys and avatar are not read from this XML.
                m_dtCreatedOn = LockChatFunctions.fnGetParameterSingleValue<DateTime>(xml, "chatRoom/creationDate").ToUniversalTime();
                m_dtModifiedOn = LockChatFunctions.fnGetParameterSingleValue<DateTime>(xml, "chatRoom/modificationDate").ToUniversalTime();
                // Replaces both lists completely, unlike SetXML, which keeps the current list when
                // the element is empty.
                Administrators = LockChatFunctions.fnGetParameterListValue<string>(xml, "chatRoom/admins");
                Members = LockChatFunctions.fnGetParameterListValue<string>(xml, "chatRoom/members");
                blReturn = true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            return blReturn;
        }

        /// <summary>
        /// Method which returns the administartors in the form of a string XML.
        /// </summary>
        /// <returns>Admin list in the form of a string XML.</returns>
        private string GetAdministratorsXML()
        {

            System.Text.StringBuilder stbAdmins = new System.Text.StringBuilder();
            foreach(string strJID in Administrators)
            {
                stbAdmins.Append("<admin>" + SecurityElement.Escape(strJID) + "</admin>");
            }
            return stbAdmins.ToString();

        }

        /// <summary>
        /// Method which returns the members in the form of a string XML.
        /// </summary>
        /// <returns>Members list in the form of a string XML.</returns>
        private string GetMembersXML()
        {

            System.Text.StringBuilder stbMembers = new System.Text.StringBuilder();
            foreach (string strJID in Members)
            {
                stbMembers.Append("<member>" + SecurityElement.Escape(strJID) + "</member>");
            }
            return stbMembers.ToString();

        }

        /// <summary>
        /// Method which returns the broadcast presence roles as a string XML.
        /// </summary>
        /// <returns>Broadcast presence roles as a string XML.</returns>
        private string GetBroadcastPresenceRolesXML()
        {
            // Presence is broadcast for the moderator and participant roles only.
            return "<broadcastPresenceRole>moderator</broadcastPresenceRole>"
                + "<broadcastPresenceRole>participant</broadcastPresenceRole>";
        }

        /// <summary>
        /// Representation of the object as a tile.
        /// </summary>
        /// <returns>Name of the group is returned.</returns>
        public override string ToString()
        {
            return this.GroupName;
        }
    }
}
