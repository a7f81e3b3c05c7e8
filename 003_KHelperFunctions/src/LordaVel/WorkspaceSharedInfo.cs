/*
 * Carries an owner, corporate id and domain as settable properties with no defaults, so the
 * strings start null.
 */
namespace LordaVel
{
    public class WorkspaceSharedInfo
    {
        public string strOwner { get; set; }
        public long lCorporateId { get; set; }
        public string strDomain { get; set; }
    }
}
