/*
 * Holds a 64-bit flag mask. The enum gives each option its own bit. The constructors seed the mask
 * from one flag or from a stored number, and the fn methods set, clear or test bits in place.
 * AttributeValue exposes the raw number for storage.
 */
using System;

namespace KHelperFunctions
{
	[Serializable]
	public class Attributes
	{
		/// <summary>
		/// Each member is a distinct power of two, so any set of them can be combined with OR in
		/// the long mask without overlap.
		/// </summary>
		public enum ATTRIBUTES : long
		{
			PREVENT_PROFILE_CHANGE = 0x0001,
			HIDE_ADD_ROLES_BUTTON = 0x0002,
			RIGHTS_ALLOW_PORTAL_ACCESS = 0x0004,
			RIGHTS_ALLOW_RESET_ADMIN_PASSWORD = (0x0008),
			RIGHTS_ALLOW_MANAGE_IDENTITY = (0x0010),
			RIGHTS_ALLOW_MANAGE_DOMAINS = (0x0020),
			RIGHTS_ALLOW_MANAGE_CONFIGURATION = (0x0040),
			USER_LOGGED_IN_AS_ROLE_CORPORATE_ADMIN = (0x0080),
			INDIVIDUAL_GEO_FENCE_AVAILABLE = (0x0100),
			CORPORATE_USER_ADDONS_ALLOW_DIGITAL_SIGNATURE = (0x0200),
			CORPORATE_USER_ADDONS_ALLOW_CHANGE_OF_INVITE_MODEL = (0x0400),
			CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_ONLY_MARK_FOR_ENCRYPTION = (0x0800),
			CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_REVIEW_ATTACHMENTS_WITH_SECONDARY_PASSWORD = (0x1000),
			CORPORATE_USER_ADDONS_ALLOW_OUTLOOK_VALID_FROM_FUNCTIONALITY = (0x2000),
			CORPORATE_USER_ADDONS_ALLOW_REVOKE_CAPABILITY = (0x4000),
			CORPORATE_USER_ADDONS_ALLOW_SECURE_SIGN_CAPABILITY = (0x8000),
			CORPORATE_USER_ADDONS_ALLOW_ADDITIONAL_AUTHENTICATION_OPTION = (0x10000),
			CORPORATE_ADMIN_RESTRICTIVE = (0x20000),
			IS_RETAIL_USER = (0x40000)
		}

		private long m_attribute;
		public long AttributeValue
		{
			get
			{
				return m_attribute;
			}
			set
			{
				m_attribute = value;
			}
		}
		public Attributes(ATTRIBUTES attribute)
		{
			m_attribute = Convert.ToInt64(attribute);
		}
		public Attributes(long attribute)
		{
			m_attribute = attribute;
		}

		public void fnSetAttribute(ATTRIBUTES attribute)
		{
			long nAttribute = Convert.ToInt64(attribute);
			m_attribute = m_attribute | nAttribute;
		}

		public void fnResetAttribute(ATTRIBUTES attribute)
		{
			long nAttribute = Convert.ToInt64(attribute);
			// Inverting the flag gives a mask with every other bit set, so the AND clears only
			// that flag; clearing a flag that is not set leaves the value unchanged.
			nAttribute = ~nAttribute;
			m_attribute = m_attribute & nAttribute;
		}

		public bool fnGetAttribute(ATTRIBUTES attribute)
		{
			bool bRet = false;

			long nAttribute = Convert.ToInt64(attribute);
			// This is true only when every bit of the argument is set, so a combined argument is
			// tested as a whole, and a zero argument always reports true.
			if ((m_attribute & nAttribute) == nAttribute)
			{
				bRet = true;
			}
			else
			{
				bRet = false;
			}
			return bRet;
		}
	}
}
