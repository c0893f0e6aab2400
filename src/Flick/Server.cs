using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using Flick.Objects;
using Networking.Bonjour;

namespace Flick
{
	// Finds nearby devices over Bonjour, connects to them, accepts their connections, and joins the
	// connections of each device into one FlickPeer.
	public static class Server
	{
		// The Bonjour service type that every Flick device publishes and browses
		private const string ServiceType = "_flick._tcp";
		
		private static string identifier;
		private static TcpListener listener;
		private static Service service;
		private static ServiceBrowser browser;
		private static List<FlickSocket> sockets = new List<FlickSocket>();
		private static Dictionary<string, FlickPeer> peers = new Dictionary<string, FlickPeer>();
		
		// Events
		public delegate void PeerConnected(FlickPeer peer);
		public delegate void PeerDisconnected(FlickPeer peer);
		public delegate void IncomingFile(FlickObject obj, FlickPeer peer);
		public static event PeerConnected OnPeerConnected;
		public static event PeerDisconnected OnPeerDisconnected;
		public static event IncomingFile OnIncomingFile;
		
		// This device's id, made once and kept in the settings
		public static string Identifier
		{
			get
			{
				if (identifier == null)
				{
					identifier = Settings.Get("identifier");
					if (identifier.Length == 0)
					{
						identifier = Guid.NewGuid().ToString();
						Settings.Set("identifier", identifier);
					}
				}
				return identifier;
			}
		}
		
		// This device's name as other devices see it
		public static string Name
		{
			get
			{
				return Environment.UserName;
			}
		}
		
		// Listens for connections, and with Bonjour publishes this device and looks for others
		public static void Start()
		{
			// Listen on a free port, over IPv4 and IPv6
			listener = TcpListener.Create(0);
			listener.Start();
			listener.BeginAcceptSocket(_onAccept, null);
			
			// Without Bonjour, other devices can't be found
			if (!Native.IsAvailable())
			{
				return;
			}
			
			// Publish this device under its identifier
			service = new Service();
			service.ServiceName = Identifier;
			service.ServiceType = ServiceType;
			service.Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
			service.Publish();
			
			// Look for other devices
			browser = new ServiceBrowser();
			browser.OnServiceAdded += _onServiceAdded;
			browser.Browse(ServiceType);
		}
		
		// Unpublishes this device, stops listening and closes every connection
		public static void Stop()
		{
			if (service != null)
			{
				service.Unpublish();
			}
			listener.Stop();
			foreach (FlickSocket sock in new List<FlickSocket>(sockets))
			{
				sock.Close();
			}
		}
		
		// A remote device has connected (called on a background thread)
		private static void _onAccept(IAsyncResult res)
		{
			Socket s;
			try
			{
				s = listener.EndAcceptSocket(res);
			}
			catch (Exception)
			{
				// The listener has been stopped
				return;
			}
			listener.BeginAcceptSocket(_onAccept, null);
			_addSocket(s);
		}
		
		// A device was found over Bonjour (called on a background thread)
		private static void _onServiceAdded(ServiceBrowser browser, Service svc)
		{
			// Skip our own service
			if (svc.ServiceName.Equals(Identifier))
			{
				return;
			}
			svc.OnResolved += _onServiceResolved;
			svc.Resolve();
		}
		
		// Connects to a resolved device at the first of its addresses that answers (called on a background thread)
		private static void _onServiceResolved(Service svc)
		{
			foreach (IPAddress address in svc.Addresses)
			{
				Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					s.Connect(address, svc.Port);
				}
				catch (SocketException)
				{
					s.Close();
					continue;
				}
				_addSocket(s);
				return;
			}
		}
		
		// Makes a FlickSocket of a connected socket on the UI thread
		private delegate void AddSocket(Socket s);
		private static void _addSocket(Socket s)
		{
			Application.Current.Dispatcher.BeginInvoke(new AddSocket(addSocket), s);
		}
		
		private static void addSocket(Socket s)
		{
			FlickSocket sock;
			try
			{
				sock = new FlickSocket(s);
			}
			catch (SocketException)
			{
				// The connection was lost before it could identify this device
				s.Close();
				return;
			}
			sock.OnStateChanged += onSocketStateChanged;
			sockets.Add(sock);
		}
		
		// Forgets a closed socket (a socket closes on the UI thread)
		private static void onSocketStateChanged(FlickSocket sock)
		{
			if (sock.State == FlickSocketState.Closed)
			{
				sockets.Remove(sock);
			}
		}
		
		// A socket has identified the remote device (called on the UI thread)
		public static void onSocketIdentified(FlickSocket sock)
		{
			// A connection to ourselves is closed
			if (sock.Identifier == null || sock.Identifier.Equals(Identifier))
			{
				sock.Close();
				return;
			}
			
			// Join the socket to the peer of its device
			FlickPeer peer;
			bool isNew = !peers.TryGetValue(sock.Identifier, out peer);
			if (isNew)
			{
				peer = new FlickPeer(sock.Identifier);
				peers.Add(sock.Identifier, peer);
			}
			peer.addConnection(sock);
			sock.Peer = peer;
			if (isNew && OnPeerConnected != null)
			{
				OnPeerConnected(peer);
			}
		}
		
		// The last connection of a peer has closed (called on the UI thread)
		public static void removePeer(FlickPeer peer)
		{
			peers.Remove(peer.Identifier);
			if (OnPeerDisconnected != null)
			{
				OnPeerDisconnected(peer);
			}
		}
		
		// An item is arriving (called on the receiving thread). Returns once the Flicktop has added it.
		public static void _incomingFile(FlickObject obj, FlickPeer peer)
		{
			Application.Current.Dispatcher.Invoke(new IncomingFile(incomingFile), obj, peer);
		}
		
		private static void incomingFile(FlickObject obj, FlickPeer peer)
		{
			if (OnIncomingFile != null)
			{
				OnIncomingFile(obj, peer);
			}
		}
	}
}
