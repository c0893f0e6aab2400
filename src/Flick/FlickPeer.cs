using System;
using System.Collections.Generic;
using Flick.Objects;

namespace Flick
{
	// A nearby device, reached through one or more connections
	public class FlickPeer
	{
		private List<FlickSocket> connections = new List<FlickSocket>();
		
		// Identification of the device, from its connections
		public string Identifier { get; protected set; }
		public string Name { get; protected set; }
		public string OS { get; protected set; }
		public string Device { get; protected set; }
		
		// Raised when one of the connections changes state (off the UI thread too)
		public delegate void StateChanged(FlickPeer peer, FlickSocket sock);
		public event StateChanged OnStateChanged;
		
		public FlickPeer(string identifier)
		{
			this.Identifier = identifier;
		}
		
		// Adds an identified connection to the device
		public void addConnection(FlickSocket sock)
		{
			this.Name = sock.Name;
			this.OS = sock.OS;
			this.Device = sock.Device;
			this.connections.Add(sock);
			sock.OnStateChanged += this.onSocketStateChanged;
		}
		
		// Drops a closed connection; without connections the device is gone
		public void removeConnection(FlickSocket sock)
		{
			sock.OnStateChanged -= this.onSocketStateChanged;
			this.connections.Remove(sock);
			if (this.connections.Count == 0)
			{
				Server.removePeer(this);
			}
		}
		
		// Sends an item through the idle connection with the lowest ping
		public void sendObject(FlickObject obj, FlickSocket.SendComplete onSendComplete, FlickSocket.SendFailed onSendFailed)
		{
			FlickSocket best = null;
			foreach (FlickSocket sock in this.connections)
			{
				if (sock.State == FlickSocketState.Idle && (best == null || sock.ping < best.ping))
				{
					best = sock;
				}
			}
			if (best == null)
			{
				if (onSendFailed != null)
				{
					onSendFailed(obj, null);
				}
				return;
			}
			best.sendObject(obj, onSendComplete, onSendFailed);
		}
		
		private void onSocketStateChanged(FlickSocket sock)
		{
			StateChanged handler = this.OnStateChanged;
			if (handler != null)
			{
				handler(this, sock);
			}
		}
	}
}
