/*
 * Holds the user and role-access identifiers taken from a token, plus extra data, with -1 meaning
 * unset for every number. IsValid depends only on UserMasterID and IsCorporateAdmin only on
 * UserType, so a fresh instance reports neither until those are assigned.
 */
namespace KHelperFunctions
{
    public sealed class LockChatTokenTransaction
    {
        private long m_nUserMasterID;                       // User master ID 
        private int m_nUserType;                            // User master type
        private long m_nRoleAccessUserMasterID;             // User master ID that has role access
        private int m_nRoleAccessUserType;                  // User master type that has role access
        private string m_strAdditionalData;                 // Additional data

        public long UserMasterID
        {
            get => m_nUserMasterID;
            set => m_nUserMasterID = value;
        }

        public int UserType
        {
            get => m_nUserType;
            set => m_nUserType = value;
        }

        public long RoleAccessUserMasterID
        {
            get => m_nRoleAccessUserMasterID;
            set => m_nRoleAccessUserMasterID = value;
        }

        public int RoleAccessUserType
        {
            get => m_nRoleAccessUserType;
            set => m_nRoleAccessUserType = value;
        }

        public string AdditionalData
        {
            get => m_strAdditionalData;
            set => m_strAdditionalData = value;
        }

        public bool IsValid            // Is this token valid?
        {
            // Only -1 is treated as invalid; 0 or any other negative value passes.
            get => -1 != m_nUserMasterID;
        }
   
        public bool IsCorporateAdmin   // Is this a corporate admin?
        {
            // Matches only user type 3; the role-access type is not consulted.
            get => 3 == m_nUserType;
        }

        // Constructor        
        public LockChatTokenTransaction()
        {
            m_nUserMasterID = -1;             
            m_nUserType = -1;
            m_nRoleAccessUserMasterID = -1;
            m_nRoleAccessUserType = -1;
            m_strAdditionalData = "";
        }
    }
}
