/*
 * Work attribute values as string constants, with two helpers that list every attribute either as
 * its string or as its ProjectWorkAttributeEnum member. Both lists hold the same sixteen entries
 * in the same order, so index i of one matches index i of the other; for example, index 1 is
 * advanced_audit in both. A new attribute must be added to the constants, both arrays and the enum
 * together, or the lists drift apart.
 */
namespace Survey.Enums {
	public static class ProjectWorkAttribute {
		public const string AUDIT = "audit";
		public const string ADVANCED_AUDIT = "advanced_audit";
		public const string INSTALLATION = "installation";
		public const string RESTOCKING = "restocking";
		public const string SELLING = "selling";
		public const string DEMO = "demo";
		public const string REPRESENTATION = "representation";
		public const string DISTRIBUTION = "distribution";
		public const string SHIPMENT_REQUIRED = "shipment_required";
		public const string SHIPMENT_CLIENTDIRECT = "shipment_clientdirect";
		public const string TIER_1 = "tier_1";
		public const string FULL_TIME = "full_time";
		public const string PART_TIME = "part_time";
		public const string RESETS = "resets";
		public const string FIREBRAND = "firebrand";
		public const string PILOT = "pilot";

		/// <summary>
		/// Builds a new array on each call, so changing a returned array does not affect later
		/// results.
		/// </summary>
		public static string[] GetAllConstantValues() {
			return new string[] { AUDIT, ADVANCED_AUDIT, INSTALLATION, RESTOCKING, SELLING, DEMO, REPRESENTATION, DISTRIBUTION,
				SHIPMENT_REQUIRED, SHIPMENT_CLIENTDIRECT, TIER_1, FULL_TIME, PART_TIME, RESETS, FIREBRAND, PILOT };
		}

		public static ProjectWorkAttributeEnum[] GetAllEnumValues() {
			return new ProjectWorkAttributeEnum[] { ProjectWorkAttributeEnum.audit, ProjectWorkAttributeEnum.advanced_audit,
				ProjectWorkAttributeEnum.installation, ProjectWorkAttributeEnum.restocking, ProjectWorkAttributeEnum.selling,
				ProjectWorkAttributeEnum.demo, ProjectWorkAttributeEnum.representation, ProjectWorkAttributeEnum.distribution,
				ProjectWorkAttributeEnum.shipment_required, ProjectWorkAttributeEnum.shipment_clientdirect, 
				ProjectWorkAttributeEnum.tier_1, ProjectWorkAttributeEnum.full_time, ProjectWorkAttributeEnum.part_time, 
				ProjectWorkAttributeEnum.resets, ProjectWorkAttributeEnum.firebrand, ProjectWorkAttributeEnum.pilot
			};
		}
	}
}
