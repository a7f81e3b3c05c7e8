/*
 * Holds shared settings as public static fields: folder and file names, configuration key names,
 * status strings, service addresses, hash-related strings and timing numbers. None of the fields
 * is const or readonly, so any code can reassign a value at runtime, and every later reader then
 * sees the new value.
 */
namespace DaldeRen
{
    public class Constants
    {
        /// <summary>
        /// The constructor does nothing; every member is static, so callers read values through the
        /// class name without needing an instance.
        /// </summary>
        public Constants() { }
        public static string APP_NAME = "Quatefen";
        public static string TEMP = "tempDTA";
        public static string CONTACTS = "Contacts";
		public static string MY_KEYS_FOLDER = "MySecurityKeys";
		public static string KEYS_FILE = "quatefenshare.dat";
		/// <summary>
		/// Marker string kept with the key file name.
		/// </summary>
		public static string KEYS_FILE_SIGN = "#GKDF#";
        /// <summary>
        /// GUIDs are kept as plain strings in different letter case, so comparing them as text
        /// depends on case.
        /// </summary>
        public static string SHELLFOLDER_GUID = "a1bdfe60-128a-45fb-920e-16122e19e8c5";
        public static string VAULTFOLDER_GUID = "5B7E3561-0468-4F7B-9905-A62ED2FD68C0";

		public static string GENERAL = "general";
		public static string QUATEFEN_USERNAME = "quatefen_username";
		public static string QUATEFEN_PASSWORD = "quatefen_password";
		public static string LOG_PATH = "logpath";
		public static string LOG_SIZE = "logsize";
		public static string LOG_FILE_COUNT = "logfilecount";
		public static string ENABLED = "enabled";
		public static string CULTURE = "culture_name";
		public static string SHOW_SECURE_DIALOG = "show_send_secure_confirmation";
		public static string SAVE_CREDENTIALS = "save_credentials_for_session";
		public static string SEND_QUATEFEN_TEXT = "add_quatefen_text";
		public static string QUATEFEN_CONFIG = "quatefen_config";
		public static string INVITE_CHECKED = "invite_checked_by_default";
		public static string IMAP_KEY = "<IMAP_KEY_PLACEHOLDER>";
		/// <summary>
		/// The status strings differ in case ("unregistered" versus "Active"), so an exact
		/// comparison must match that casing.
		/// </summary>
		public static string UNREG_STATUS = "unregistered";
		public static string ACTIVE_STATUS = "Active";
		public static string WS_URL="https://gwp.vendor.example/GWPService.asmx";
		public static string ADDIN2003URL="https://manager.vendor.example/Downloads/OutlookAddIn2003";
		public static string ADDINURL="https://manager.vendor.example/Downloads/OutlookAddIn";

		public static string PASS = "<PASS_PLACEHOLDER>";
		public static string SALT = "SALT_PLACEHOLDER";
		/// <summary>
		/// The hash algorithm is named by a string rather than a type.
		/// </summary>
		public static string ALGO = "SHA1";
		public static string OTHER = "<IV_PLACEHOLDER>";
		/// <summary>
		/// These are plain integers with no unit attached; the code that reads them decides what
		/// they mean.
		/// </summary>
		public static int AUTHENTICATION_TIMEOUT = 30;
		public static int DEFAULT_RETRY_PERIOD = 10;
		public static int DEFAULT_STOP_RETRY_AFTER = 240;
		  public static int WAIT_TIME = 30;
	}
}
