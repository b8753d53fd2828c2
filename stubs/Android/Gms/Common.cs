// Stand-in for Google Play services base (Android.Gms.Common, .Common.Apis): availability and the API client, on a device whose Play services are present.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		public const int Success = 0;
		public const int ServiceMissing = 1;
		public const int ServiceInvalid = 9;

		public ConnectionResult(int errorCode)
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; }
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		public const int GooglePlayServicesVersionCode = 12451000;

		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
	}
}

namespace Android.Gms.Common.Apis
{
	/// <summary>A Play services API a client can be built with.</summary>
	public class Api : Java.Lang.Object
	{
		internal Api(string name)
		{
			Name = name;
		}

		internal string Name { get; }
	}

	public interface IResultCallback
	{
		void OnResult(Java.Lang.Object result);
	}

	/// <summary>The answer of a Play services call, delivered on the main loop to its callback.</summary>
	public class PendingResult : Java.Lang.Object
	{
		readonly Java.Lang.Object result;

		internal PendingResult(Java.Lang.Object result)
		{
			this.result = result;
		}

		public void SetResultCallback(IResultCallback callback)
		{
			new Handler(Looper.MainLooper).Post(() => callback?.OnResult(result));
		}
	}

	/// <summary>The status a Play services call ends with.</summary>
	class Status : Java.Lang.Object
	{
		public Status(int statusCode, string message)
		{
			StatusCode = statusCode;
			StatusMessage = message;
		}

		public int StatusCode { get; }

		public string StatusMessage { get; }

		public override string ToString() => $"Status{{statusCode={StatusMessage}, resolution=null}}";
	}

	/// <summary>
	/// A client of Play services: Connect answers on the main loop with OnConnected, as the
	/// device's Play services are present.
	/// </summary>
	public class GoogleApiClient : Java.Lang.Object
	{
		readonly List<IConnectionCallbacks> callbacks = new List<IConnectionCallbacks>();
		readonly List<IOnConnectionFailedListener> failedListeners = new List<IOnConnectionFailedListener>();
		readonly List<Api> apis = new List<Api>();
		bool connecting;

		GoogleApiClient(Context context)
		{
			Context = context;
		}

		public Context Context { get; }

		public bool IsConnected { get; private set; }

		public void Connect()
		{
			if (IsConnected || connecting)
				return;
			connecting = true;
			new Handler(Looper.MainLooper).Post(() =>
			{
				if (!connecting)
					return;
				connecting = false;
				IsConnected = true;
				foreach (IConnectionCallbacks callback in callbacks.ToArray())
					callback.OnConnected(null);
			});
		}

		public void Disconnect()
		{
			connecting = false;
			IsConnected = false;
		}

		public interface IConnectionCallbacks
		{
			void OnConnected(Bundle connectionHint);

			void OnConnectionSuspended(int cause);
		}

		public interface IOnConnectionFailedListener
		{
			void OnConnectionFailed(ConnectionResult result);
		}

		public class Builder : Java.Lang.Object
		{
			readonly GoogleApiClient client;

			public Builder(Context context)
			{
				client = new GoogleApiClient(context);
			}

			public Builder AddApi(Api api)
			{
				client.apis.Add(api);
				return this;
			}

			public Builder AddConnectionCallbacks(IConnectionCallbacks listener)
			{
				client.callbacks.Add(listener);
				return this;
			}

			public Builder AddOnConnectionFailedListener(IOnConnectionFailedListener listener)
			{
				client.failedListeners.Add(listener);
				return this;
			}

			public GoogleApiClient Build() => client;
		}
	}
}
