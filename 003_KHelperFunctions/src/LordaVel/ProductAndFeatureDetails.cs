/*
 * Groups a product's id, description, active flag and Features list; the constructor sets -1, "",
 * true and an empty list, so lstFeatures is not null on a new object.
 */
using System.Collections.Generic;

namespace LordaVel
{
	public class ProductAndFeatureDetails
	{
		public long product_id { get; set; }
		public string description { get; set; }
		public bool active { get; set; }
		public List<Features> lstFeatures { get; set; }
		public ProductAndFeatureDetails()
		{
			product_id = -1;
			description = "";
			active = true;
			lstFeatures = new List<Features>();
		}
	}
}
