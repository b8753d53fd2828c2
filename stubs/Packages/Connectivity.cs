// Stand-in for the Xam.Plugin.Connectivity package: network state from this machine's interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Connectivity.Abstractions
{
	public enum ConnectionType
	{
		WiFi,
		Cellular,
		Other
	}

	public interface IConnectivity
	{
		/// <summary>True when an interface other than loopback or a tunnel is up.</summary>
		bool IsConnected { get; }

		/// <summary>One entry per interface that is up (loopback and tunnels left out).</summary>
		IEnumerable<ConnectionType> ConnectionTypes { get; }

		/// <summary>True when a TCP connection to host:port opens within msTimeout.</summary>
		Task<bool> IsRemoteReachable(string host, int port, int msTimeout);

		/// <summary>Raised when IsConnected or ConnectionTypes change.</summary>
		event EventHandler ConnectivityChanged;
	}
}

namespace Plugin.Connectivity
{
	using Plugin.Connectivity.Abstractions;

	public static class CrossConnectivity
	{
		public static IConnectivity Current { get; } = new NetworkConnectivity();

		/// <summary>The connection types of the device's radios (Wi-Fi, cellular) as a host reports them; null = this machine's interfaces.</summary>
		public static Func<IEnumerable<ConnectionType>> DeviceConnectionTypes { get; set; }
	}

	class NetworkConnectivity : IConnectivity
	{
		readonly object gate = new object();
		EventHandler changed;
		string lastState;

		static IEnumerable<NetworkInterface> UpInterfaces() =>
			NetworkInterface.GetAllNetworkInterfaces().Where(n =>
				n.OperationalStatus == OperationalStatus.Up &&
				n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
				n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

		public bool IsConnected => CrossConnectivity.DeviceConnectionTypes != null ? ConnectionTypes.Any() : NetworkInterface.GetIsNetworkAvailable();

		public IEnumerable<ConnectionType> ConnectionTypes => CrossConnectivity.DeviceConnectionTypes?.Invoke().ToList() ??
			UpInterfaces().Select(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionType.WiFi : ConnectionType.Other).ToList();

		public async Task<bool> IsRemoteReachable(string host, int port, int msTimeout)
		{
			using (var timeout = new CancellationTokenSource(msTimeout))
			using (var client = new TcpClient())
			{
				try
				{
					await client.ConnectAsync(host, port, timeout.Token);
					return client.Connected;
				}
				catch (OperationCanceledException)
				{
					return false;
				}
				catch (SocketException)
				{
					return false;
				}
			}
		}

		string State() => IsConnected + ":" + string.Join(",", ConnectionTypes);

		void OnNetworkChange(object sender, EventArgs e)
		{
			EventHandler handlers;
			lock (gate)
			{
				var state = State();
				if (state == lastState)
					return;
				lastState = state;
				handlers = changed;
			}
			handlers?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler ConnectivityChanged
		{
			add
			{
				lock (gate)
				{
					if (changed == null)
					{
						lastState = State();
						NetworkChange.NetworkAddressChanged += OnNetworkChange;
						NetworkChange.NetworkAvailabilityChanged += OnNetworkChange;
					}
					changed += value;
				}
			}
			remove
			{
				lock (gate)
				{
					changed -= value;
					if (changed == null)
					{
						NetworkChange.NetworkAddressChanged -= OnNetworkChange;
						NetworkChange.NetworkAvailabilityChanged -= OnNetworkChange;
					}
				}
			}
		}
	}
}
