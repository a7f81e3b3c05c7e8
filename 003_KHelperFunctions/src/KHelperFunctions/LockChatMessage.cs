/*
 * Builds an outgoing chat message. The caller sets To, From, ExecuteObject, ExecuteCommand and the
 * plain Body, then calls Prepare once. Prepare wraps the object, command and body in JSON and
 * replaces Body with the encrypted text. Because Body is replaced, a second call would encrypt the
 * ciphertext again inside new JSON. GetSendMessagePayload or ToString then render the message as
 * XML.
 */
using Newtonsoft.Json.Linq;
using System;

namespace KHelperFunctions
{
    public sealed class LockChatMessage
    {
        private readonly string m_strId;
        public string Id { get { return m_strId; } }

        private string m_strType;
        public string Type { get { return m_strType; } set { m_strType = value; } }

        private string m_strFrom;
        public string From { get { return m_strFrom; } set { m_strFrom = value; } }

        private string m_strTo;
        public string To { get { return m_strTo; } set { m_strTo = value; } }

        private LockChatExecuteObject m_executeObject;
        public LockChatExecuteObject ExecuteObject { get { return m_executeObject; } set { m_executeObject = value; } }

        private LockChatTaskType m_executeCommand;
        public LockChatTaskType ExecuteCommand { get { return m_executeCommand; } set { m_executeCommand = value; } }

        private string m_strBody;
        public string Body { get { return m_strBody; } set { m_strBody = value; } }

        public LockChatMessage()
        {
            // A 16-byte GUID in base64 is 24 characters ending in "=="; keeping the first 22
            // removes only that padding.
            m_strId = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 22);
            m_strType = "chat";
        }

        public void Prepare()
        {
            JObject jsonObject = new JObject();
            jsonObject.Add("object", m_executeObject.ToString());
            jsonObject.Add("command", m_executeCommand.ToString());
            jsonObject.Add("data", m_strBody);

            m_strBody = KSecure.SymmIOS.Encrypt(jsonObject.ToString(), KSecure.Constants.IOSEXCHANGE);
        }

        public string GetSendMessagePayload()
        {
            // Only the id, body and recipient go into this payload. Type and From appear only in
            // ToString.
            return "<message>"
                        + "<id>" + m_strId + "</id>"
                        + "<body>" + m_strBody + "</body>"
                        + "<recipients>"
                            + "<to>" + m_strTo + "</to>"
                        + "</recipients>"
                    + "</message>";
        }

        public override string ToString()
        {
            return "<message type=\"" + m_strType + "\" to=\"" + m_strTo + "\" from=\"" + m_strFrom + "\" id=\"" + m_strId + "\"><body>" + m_strBody + "</body></message>";
        }
    }
}
