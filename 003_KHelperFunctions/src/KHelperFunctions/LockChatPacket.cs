/*
 * Represents a stored message packet: its addressing, raw stanza, ids, size, timestamps and alert
 * state. Expand takes the encrypted text between the first <body> and the first </body> of Stanza,
 * decrypts it and parses it as JSON. It then sets Object and Command, and marks the packet for an
 * alert for chat or group messages and group creation. Object and Command stay "INVALID" when
 * nothing is decoded. Exceptions are logged, and Expand then returns false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace KHelperFunctions
{
    public sealed class LockChatPacket
    {
        public long PacketId { get; set; }
        public string JidTo { get; set; }
        public string JidFrom { get; set; }
        public DateTime CreationDate { get; set; }
        public int MessageSize { get; set; }
        public string Stanza { get; set; }
        public string SessionId { get; set; }
        public string MessageId { get; set; }
        public DateTime ModificationDate { get; set; }
        public long GhostID { get; set; }
        public bool AlertSent { get; set; }
        public DateTime MovementDate { get; set; }

        public string Object { get; set; }
        public string Command { get; set; }
        public bool CanSendAlert { get; set; }

        /// <summary>
        /// Any MovementDate other than MinValue counts as moved.
        /// </summary>
        public bool HasBeenMovedToOffline { get => MovementDate != DateTime.MinValue; }

        public LockChatPacket()
        {
            PacketId = -1;
            JidTo = "";
            JidFrom = "";
            CreationDate = DateTime.MinValue;
            MessageSize = -1;
            Stanza = "";
            SessionId = "";
            MessageId = "";
            ModificationDate = DateTime.MinValue;
            GhostID = -1;
            AlertSent = false;
            Object = "INVALID";
            Command = "INVALID";
            CanSendAlert = false;
            MovementDate = DateTime.MinValue;
        }

        public bool Expand()
        {
            bool bRetVal = false;

            try
            {
                if (!string.IsNullOrEmpty(Stanza))
                {
                    string strBodyStart = "<body>";
                    string strBodyEnd = "</body>";

                    int startIndex = Stanza.IndexOf(strBodyStart);
                    int endIndex = Stanza.IndexOf(strBodyEnd);

                    if (startIndex != -1 && endIndex != -1)
                    {
                        // For "<message><body>abc</body></message>", startIndex is 9 and endIndex
                        // is 18, so the text starts at 15 with length 18-9-6 = 3, giving "abc". If
                        // </body> comes before <body>, the length is negative; Substring throws
                        // and the catch logs it.
                        string strCipher = Stanza.Substring(startIndex + strBodyStart.Length, endIndex - startIndex - strBodyStart.Length);

                        if (!string.IsNullOrEmpty(strCipher))
                        {
                            KSecure.SymmIOS.Decrypt(strCipher, KSecure.Constants.IOSEXCHANGE, out string strDecryptedMsg);
                            // A null or empty decryption result leaves the return value false and
                            // the fields unchanged.
                            if (!string.IsNullOrEmpty(strDecryptedMsg))
                            {
                                JObject jsonObject = JObject.Parse(strDecryptedMsg);

                                // A missing key makes the indexer return null, and ToString then
                                // throws into the catch. If only "command" is missing, Object is
                                // already updated while the method returns false.
                                Object = jsonObject["object"].ToString();
                                Command = jsonObject["command"].ToString();
                                bRetVal = true;

                                // Case-insensitive. Any pairing of the two objects and two
                                // commands qualifies, chat with create_group included.
                                // CanSendAlert is only ever set to true here, never cleared.
                                if (Object.Equals("chat", StringComparison.OrdinalIgnoreCase)
                                    || Object.Equals("group", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (Command.Equals("message", StringComparison.OrdinalIgnoreCase)
                                        || Command.Equals("create_group", StringComparison.OrdinalIgnoreCase))
                                    {
                                        CanSendAlert = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, bRetVal stays false.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return bRetVal;
        }

        public override string ToString()
        {
            try
            {
                // If formatting fails, the catch returns the type name instead.
                return string.Format("Message from \"{0}\" to \"{1}\" with ID \"{2}\"", JidFrom, JidTo, MessageId);
            }
            catch (Exception)
            {
                return base.ToString();
            }
        }
    }
}
