/*
 * Contact method values as string constants, with helpers listing them as strings or as
 * UserPreferredContactMethodEnum members. Both helpers return a new five-entry array in the same
 * order, none first and text last, so entries pair up by index. A new method must be added to the
 * constants, both arrays and the enum together.
 */
namespace Survey.Enums {
	public static class UserPreferredContactMethod {
		public const string NONE = "none";
		public const string EMAIL = "email";
		public const string APP = "app";
		public const string PHONE = "phone";
		public const string TEXT = "text";

		public static string[] GetAllConstantValues() {
			return new string[] { NONE, EMAIL, APP, PHONE, TEXT };
		}

		public static UserPreferredContactMethodEnum[] GetAllEnumValues() {
			return new UserPreferredContactMethodEnum[] { UserPreferredContactMethodEnum.none, UserPreferredContactMethodEnum.email,
				UserPreferredContactMethodEnum.app, UserPreferredContactMethodEnum.phone, UserPreferredContactMethodEnum.text
			};
		}
	}
}
