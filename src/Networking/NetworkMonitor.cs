using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Networking
{
	// Reports the network interfaces, and each one whose state changes
	public static class NetworkMonitor
	{
		// The interfaces reported so far, and their states, by id
		private static Dictionary<string, NetworkInterface> interfaces = new Dictionary<string, NetworkInterface>();
		private static Dictionary<string, OperationalStatus> states = new Dictionary<string, OperationalStatus>();
		
		// Events
		public delegate void InterfaceChanged(NetworkInterface intf);
		public static event InterfaceChanged OnInterfaceChanged;
		
		// Reports each interface once, then each change
		public static void Start()
		{
			NetworkChange.NetworkAddressChanged += onNetworkChange;
			NetworkChange.NetworkAvailabilityChanged += onNetworkChange;
			checkInterfaces();
		}
		
		// True while an interface other than loopback or a tunnel is up
		public static bool HasNetworkAccess()
		{
			foreach (NetworkInterface intf in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (intf.OperationalStatus == OperationalStatus.Up && intf.NetworkInterfaceType != NetworkInterfaceType.Loopback && intf.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
				{
					return true;
				}
			}
			return false;
		}
		
		// The system reports a change (called on a background thread)
		private static void onNetworkChange(object sender, EventArgs args)
		{
			checkInterfaces();
		}
		
		// Reports the interfaces that are new, whose state changed, or that are gone
		private static void checkInterfaces()
		{
			List<NetworkInterface> changed = new List<NetworkInterface>();
			lock (interfaces)
			{
				HashSet<string> gone = new HashSet<string>(interfaces.Keys);
				foreach (NetworkInterface intf in NetworkInterface.GetAllNetworkInterfaces())
				{
					gone.Remove(intf.Id);
					OperationalStatus state;
					if (!states.TryGetValue(intf.Id, out state) || state != intf.OperationalStatus)
					{
						changed.Add(intf);
					}
					interfaces[intf.Id] = intf;
					states[intf.Id] = intf.OperationalStatus;
				}
				foreach (string id in gone)
				{
					changed.Add(interfaces[id]);
					interfaces.Remove(id);
					states.Remove(id);
				}
			}
			foreach (NetworkInterface intf in changed)
			{
				if (OnInterfaceChanged != null)
				{
					OnInterfaceChanged(intf);
				}
			}
		}
	}
}
