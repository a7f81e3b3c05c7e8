/*
 * Plain holder that ties a user's Jid and email to a corporate id and a recording flag.
 */
namespace KHelperFunctions
{
    public sealed class LockChatCorporateUser
    {
        public LockChatJid Jid { get; set; }
        public string Email { get; set; }
        public long CorporateID { get; set; }
        public bool RecordingEnabled { get; set; }

        public LockChatCorporateUser()
        {
        }
    }
}
