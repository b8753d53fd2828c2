// Stands in for Android.Accounts, Android.Telephony and Android.Manifest/Android.Resource: the device's accounts (none), its phone identity and the platform's permission and resource names.
using System;

namespace Android.Accounts
{
	public sealed class Account : Java.Lang.Object
	{
		public Account(string name, string type) { Name = name; Type = type; }
		public string Name { get; }
		public string Type { get; }
	}

	// No accounts are signed in on the stand-in device.
	public sealed class AccountManager : Java.Lang.Object
	{
		public static AccountManager Get(Android.Content.Context context) => (AccountManager)context.GetSystemService(Android.Content.Context.AccountService);
		public Account[] GetAccounts() => Array.Empty<Account>();
	}
}

namespace Android.Telephony
{
	// A device without a phone: no device id, as on a Wi-Fi-only tablet.
	public sealed class TelephonyManager : Java.Lang.Object
	{
		public string DeviceId => null;
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string AccessLocationExtraCommands = "android.permission.ACCESS_LOCATION_EXTRA_COMMANDS";
			public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
			public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
			public const string Camera = "android.permission.CAMERA";
			public const string Internet = "android.permission.INTERNET";
			public const string ReadCalendar = "android.permission.READ_CALENDAR";
			public const string WriteCalendar = "android.permission.WRITE_CALENDAR";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
			public const string RecordAudio = "android.permission.RECORD_AUDIO";
		}
	}

	public static class Resource
	{
		public static class Drawable
		{
			public const int IcMenuAdd = 17301555;
			public const int IcMenuCloseClearCancel = 17301560;
		}
	}
}
