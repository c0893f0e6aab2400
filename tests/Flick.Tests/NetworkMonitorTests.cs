using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Networking;
using Xunit;

namespace Flick.Tests
{
	public class NetworkMonitorTests
	{
		[Fact]
		public void StartReportsEachInterfaceOnce()
		{
			List<string> reported = new List<string>();
			NetworkMonitor.OnInterfaceChanged += intf => reported.Add(intf.Id);
			NetworkMonitor.Start();

			NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
			Assert.Equal(all.Select(intf => intf.Id).OrderBy(id => id), reported.OrderBy(id => id));
			bool up = all.Any(intf => intf.OperationalStatus == OperationalStatus.Up && intf.NetworkInterfaceType != NetworkInterfaceType.Loopback && intf.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
			Assert.Equal(up, NetworkMonitor.HasNetworkAccess());
		}
	}
}
