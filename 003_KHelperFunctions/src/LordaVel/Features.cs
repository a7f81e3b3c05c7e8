/*
 * Holds one licensable feature with its default state and its state for a group and for a
 * corporate account; ProductLicensingConfiguration.fnGetJSON writes every field except feature_id.
 */
namespace LordaVel
{
	public class Features
	{
		public long feature_id { get; set; }
		public string name { get; set; }
		public string code { get; set; }
		public string category { get; set; }
		public bool default_enabled_value { get; set; }
        public bool bEnabledForTheGroup { get; set; }
        public bool bEnabledForCorporate { get; set; }

        /// <summary>
        /// A new feature starts enabled at every level, with id -1 and empty strings.
        /// </summary>
        public Features()
		{
			feature_id = -1;
			name = "";
			code = "";
			category = "";
			default_enabled_value = true;
            bEnabledForTheGroup = true;
            bEnabledForCorporate = true;
        }
	}
}
