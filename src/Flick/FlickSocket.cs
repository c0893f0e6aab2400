using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Text;
using SimpleJson;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Security.Cryptography;
using System.Diagnostics;
using Flick.Objects;

namespace Flick
{
	// Represents an open Flick connection with a remote device. Handles sending and receiving data.
	public class FlickSocket
	{
		// Socket
		protected Socket sock;
		public FlickPeer Peer;
		
		// Connection timer
		protected DispatcherTimer timer;
		private Stopwatch stopwatch;
		
		// Identifier of the remote device
		public string Identifier { get; protected set; }
		
		// Name of the remote device
		public string Name { get; protected set; }
		
		// OS of the remote device
		public string OS { get; protected set; }
		
		// Device type
		public string Device { get; protected set; }
		
		// Protocol version
		public int ProtocolVersion { get; protected set; }
		
		// The object that's currently being sent
		public FlickObject sendingObject { get; protected set; }
		protected SendComplete onSendComplete;
		protected SendFailed onSendFailed;
		
		// Ping time
		public long ping { get; protected set; }
		
		// State
		public FlickSocketState State { get; protected set; }
		
		// Bytes sent so far (if sending is in progress)
		public long SendBytesProgress { get; protected set; }
		
		// Total bytes to send (if sending is in progress)
		public long SendBytesTotal { get; protected set; }
		
		// Bytes received so far (if receiving is in progress)
		public long ReceiveBytesProgress { get; protected set; }
		
		// Total bytes to receive (if receiving is in progress)
		public long ReceiveBytesTotal { get; protected set; }
		
		// Receive data
		private MemoryStream incomingStream = new MemoryStream();
		private byte[] receiveBuffer = new byte[32768]; 
		
		// Events
		public event StateChanged OnStateChanged;
		public delegate void StateChanged(FlickSocket sock);
		
		private bool isFirstPacket = true;
		
		// Constructor
		public FlickSocket(Socket s)
		{
			// Store information
			this.sock = s;
			
			// Default ping time until the remote device has identified itself
			this.ping = 60000;
			this.sendingObject = null;
			this.State = FlickSocketState.Connecting;
			this.stopwatch = new Stopwatch();
			this.stopwatch.Start();
			
			// Start sending server identification packet
			this.startInteraction();
			
			// Set a timer
			this.timer = new DispatcherTimer(DispatcherPriority.DataBind, Application.Current.Dispatcher);
			timer.Tick += this.onTimerTick;
			timer.Interval = TimeSpan.FromSeconds(10);
			timer.Start();
		}
		
		// Start the interaction by sending server identification data
		private void startInteraction()
		{
			// Generate the identification packet
			JsonObject packet = new JsonObject();
			packet.Add("identifier", Server.Identifier);
			packet.Add("name", Environment.UserName);
			packet.Add("os", "Windows");
			packet.Add("device", "computer");
			packet.Add("protocol", 2);
			sendPacket(packet);
			
			// Start receiving data
			sock.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, _onReceiveData, null);
		}
		
		// Sends a Flick packet
		private void sendPacket(JsonObject packet)
		{
			// Convert to string
			string packetInJSON = packet.ToString();
			
			// Convert to UTF8 bytes
			byte[] packetData = Encoding.UTF8.GetBytes(packetInJSON);
			
			// Add a zero byte (NUL) to the end
			MemoryStream stream = new MemoryStream();
			stream.Write(packetData, 0, packetData.Length);
			stream.WriteByte(0);
			
			// Send
			byte[] toSend = stream.ToArray();
			sock.Send(toSend);
			stream.Close();
		}
		
		// Gets called periodically to check if the connection is still open.
		private void onTimerTick(object sender, EventArgs args)
		{
			// Don't do this while sending a file.
			if (this.sendingObject != null)
			{
				return;
			}
			
			// Send a single zero
			try
			{
				byte[] zero = new byte[1];
				zero[0] = 0;
				sock.Send(zero);
			}
			catch
			{}
		}
		
		// Gets called when the socket has received data
		private void _onReceiveData(IAsyncResult res)
		{
			// Get bytes received from socket
			SocketError socketError;
			int bytesReceived;
			try
			{
				bytesReceived = sock.EndReceive(res, out socketError);
			}
			catch (Exception)
			{
				// The socket has been closed while receiving
				return;
			}
			
			// If there's an error, close the socket
			if (bytesReceived <= 0 || socketError != SocketError.Success)
			{
				_socketClosed();
				return;
			}
			
			// Process the bytes
			for (long i = 0; i < bytesReceived; i ++)
			{
				byte rcvByte = this.receiveBuffer[i];
				if (rcvByte == 0)
				{
					// Process the complete packet
					byte[] data = this.incomingStream.ToArray();
					string dataInString = Encoding.UTF8.GetString(data);
					this.incomingStream.SetLength(0);
					if (dataInString.Length > 0)
					{
						// Parse the packet
						try
						{
							JsonObject obj = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(dataInString);
							
							// Add the leftover bytes to the main stream
							i += this._onIncomingPacket(obj, i + 1, bytesReceived - (i + 1));
						}
						catch (Exception)
						{
							// Error parsing - Close the socket
							if (sock != null)
							{
								sock.Close();
							}
							_socketClosed();
							return;
						}
					}
				}
				else
				{
					// Add to stream
					this.incomingStream.WriteByte(rcvByte);
				}
			}
			
			// Receive more data
			try
			{
				if (sock != null && sock.Connected)
				{
					sock.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, _onReceiveData, null);
				}
			}
			catch (Exception)
			{
				// Error calling BeginReceive - Close the socket
				_socketClosed();
			}
		}
		
		// Parses an incoming packet and returns the number of extra bytes that's been used.
		private int _onIncomingPacket(JsonObject packet, long extraBytesOffset, long extraBytesLength)
		{
			if (this.isFirstPacket)
			{
				this.isFirstPacket = false;
				this.Identifier = (string)packet.GetValue("identifier");
				this.Name = (string)packet.GetValue("name");
				this.OS = (string)packet.GetValue("os");
				this.Device = (string)packet.GetValue("device");
				if (packet.GetValue("protocol") != null)
				{
					this.ProtocolVersion = packet.GetInt("protocol");
				}
				this.ping = this.stopwatch.ElapsedMilliseconds;
				this.stopwatch.Stop();
				this.stopwatch = null;
				this.State = FlickSocketState.Idle;
				if (this.OnStateChanged != null && this.OnStateChanged.GetInvocationList().Length > 0)
				{
					this.OnStateChanged.Invoke(this);
				}
				Application.Current.Dispatcher.Invoke(new NotifyIdentified(this.notifyIdentified));
				return 0;
			}
			
			// Process the packet
			string action = (string)packet.GetValue("action");
			if (action == null || action.Length == 0)
			{
				// Extract the data
				string filename = toLocalName((string)packet.GetValue("n"));
				string id = toLocalName((string)packet.GetValue("id"));
				long dataLength = (long)packet.GetValue("dl");
				ReceiveBytesProgress = 0;
				ReceiveBytesTotal = dataLength;
				State = FlickSocketState.Receiving;
				if (OnStateChanged != null && OnStateChanged.GetInvocationList().Length > 0)
				{
					OnStateChanged.Invoke(this);
				}
				
				// Create a Flick object
				FlickObject obj = FlickObject.CreateFromFilenameAndID(filename, id);
				foreach (KeyValuePair<string, object> pair in packet)
				{
					obj.SetMetadata(pair.Key, Convert.ToString(pair.Value));
				}
				
				// Create the object on the Flicktop
				Server._incomingFile(obj, this.Peer);
				
				// Create the object data folder
				Application.Current.Dispatcher.Invoke(new FlickObject.LoadStart(obj.onLoadStart));
				Directory.CreateDirectory(obj.GetDataFolder());
				
				// Create the file
				FileStream fs = File.Create(obj.GetDataFile());
				
				// Write data that was sent together with the packet
				int bytesToCopy = (int)Math.Min(extraBytesLength, dataLength);
				if (bytesToCopy > 0)
				{
					fs.Write(this.receiveBuffer, (int)extraBytesOffset, bytesToCopy);
					this.ReceiveBytesProgress += bytesToCopy;
				}
				
				// If we still need more data, read it
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				byte[] buffer = new byte[0x020000];
				FlickObject.LoadProgress progressMethod = new FlickObject.LoadProgress(obj.onLoadProgress);
				while (ReceiveBytesProgress < ReceiveBytesTotal)
				{
					// Read up to buffer size bytes
					int bufferSize = (int)Math.Min(ReceiveBytesTotal - ReceiveBytesProgress, buffer.Length);
					int rcvBytes;
					try
					{
						rcvBytes = sock.Receive(buffer, 0, bufferSize, SocketFlags.None);
					}
					catch (Exception)
					{
						// The connection was lost or closed
						rcvBytes = 0;
					}
					if (rcvBytes <= 0)
					{
						// Error: Not enough data
						fs.Close();
						Application.Current.Dispatcher.Invoke(new FlickObject.LoadComplete(obj.onLoadComplete));
						_socketClosed();
						return 0;
					}
					
					// Write to file
					fs.Write(buffer, 0, rcvBytes);
					
					// Add to progress bar
					this.ReceiveBytesProgress += rcvBytes;
					
					// Raise an event
					if (stopwatch.ElapsedMilliseconds > 200)
					{
						stopwatch.Reset();
						stopwatch.Start();
						Application.Current.Dispatcher.BeginInvoke(progressMethod, this.ReceiveBytesProgress, this.ReceiveBytesTotal);
						if (this.OnStateChanged != null && this.OnStateChanged.GetInvocationList().Length > 0)
						{
							this.OnStateChanged.Invoke(this);
						}
					}
				}
				
				// Finish the file
				fs.Close();
				Application.Current.Dispatcher.Invoke(new FlickObject.LoadComplete(obj.onLoadComplete));
				
				// Tell the UI that data processing is complete
				this.ReceiveBytesTotal = 0;
				this.ReceiveBytesProgress = 0;
				this.State = FlickSocketState.Idle;
				if (this.OnStateChanged != null && this.OnStateChanged.GetInvocationList().Length > 0)
				{
					this.OnStateChanged.Invoke(this);
				}
				
				// Done
				GoogleAnalytics.SendEvent("flick", "incoming", "Incoming Flick", 1);
				return bytesToCopy;
			}
			
			return 0;
		}
		
		// Reduces a name sent by the remote device to a single path component
		private static string toLocalName(string name)
		{
			if (name == null)
			{
				return null;
			}
			string local = Path.GetFileName(name);
			if (local.Length == 0 || local == "." || local == "..")
			{
				throw new InvalidDataException("Invalid name in packet");
			}
			return local;
		}
		
		// Start sending a file
		public void sendObject(FlickObject obj, SendComplete onSendComplete, SendFailed onSendFailed)
		{
			// Check if we're currently sending an object
			if (this.sendingObject != null)
			{
				if (onSendFailed != null)
				{
					onSendFailed(obj, this);
				}
				return;
			}
			
			// Open the file
			try
			{
				FileInfo fileInfo = new FileInfo(obj.GetDataFile());
				this.sendingObject = obj;
				this.SendBytesTotal = fileInfo.Length;
				this.SendBytesProgress = 0;
				this.onSendComplete = onSendComplete;
				this.onSendFailed = onSendFailed;
			}
			catch (Exception)
			{
				this.sendingObject = null;
				this.SendBytesTotal = 0;
				this.SendBytesProgress = 0;
				this.onSendComplete = null;
				this.onSendFailed = null;
				if (onSendFailed != null)
				{
					onSendFailed(obj, this);
				}
				return;
			}
			
			// State now changes to 'Sending'
			this.State = FlickSocketState.Sending;
			if (this.OnStateChanged != null && this.OnStateChanged.GetInvocationList().Length > 0)
			{
				this.OnStateChanged.Invoke(this);
			}
			
			// Send packet
			JsonObject packet = new JsonObject();
			packet.Add("f", Server.Name);
			packet.Add("id", obj.Id);
			packet.Add("sid", "");
			packet.Add("w", obj.View.Width);
			packet.Add("ra", obj.Ratio);
			packet.Add("rt", obj.Rotation);
			packet.Add("dl", this.SendBytesTotal);
			packet.Add("n", obj.Filename);
			packet.Add("cr", obj.GetMetadata("flick.creator"));
			
			// Add metadata
			foreach (KeyValuePair<string, string> pair in obj.GetMetadata())
			{
				if (!packet.ContainsKey(pair.Key))
				{
					packet.Add(pair.Key, pair.Value);
				}
			}
			
			this.sendPacket(packet);
			
			// Start sending data
			ThreadPool.QueueUserWorkItem(new WaitCallback(this._sendObject));
		}
		
		private void _sendObject(object state)
		{
			FileStream inStream = null;
			try
			{
				// Update the status
				State = FlickSocketState.Sending;
				if (OnStateChanged != null && OnStateChanged.GetInvocationList().Length > 0)
				{
					OnStateChanged.Invoke(this);
				}
				
				// Load the file
				inStream = File.OpenRead(this.sendingObject.GetDataFile());
				
				// Send the data
				byte[] buffer = new byte[0x020000];
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				while (this.SendBytesProgress < this.SendBytesTotal)
				{
					int bytesToSend = (int)Math.Min(this.SendBytesTotal - this.SendBytesProgress, buffer.Length);
					int bytesRead = inStream.Read(buffer, 0, bytesToSend);
					if (bytesRead <= 0)
					{
						break;
					}
					
					// Send over the socket
					sock.Send(buffer, 0, bytesRead, SocketFlags.None);
					
					// Add to progress bar
					this.SendBytesProgress += bytesRead;
					
					// Update UI
					if (stopwatch.ElapsedMilliseconds > 200)
					{
						stopwatch.Reset();
						stopwatch.Start();
						if (OnStateChanged != null && OnStateChanged.GetInvocationList().Length > 0)
						{
							OnStateChanged.Invoke(this);
						}
					}
				}
				
				// Finish the file
				inStream.Close();
				
				// Tell event handlers that the transfer is done
				if (this.onSendComplete != null)
				{
					Application.Current.Dispatcher.Invoke(this.onSendComplete, new object[] { this.sendingObject, this });
				}
				
				// Wrap up sending
				this.sendingObject = null;
				this.onSendComplete = null;
				this.onSendFailed = null;
				this.SendBytesProgress = 0;
				this.SendBytesTotal = 0;
				this.State = FlickSocketState.Idle;
				if (this.OnStateChanged != null && this.OnStateChanged.GetInvocationList().Length > 0)
				{
					this.OnStateChanged.Invoke(this);
				}
				
				// Done
				GoogleAnalytics.SendEvent("flick", "outgoing", "Outgoing Flick", 1);
			}
			catch (Exception)
			{
				if (inStream != null)
				{
					inStream.Close();
				}
				if (this.onSendFailed != null)
				{
					Application.Current.Dispatcher.Invoke(this.onSendFailed, new object[] { this.sendingObject, this });
				}
				this.sendingObject = null;
				this.onSendComplete = null;
				this.onSendFailed = null;
				this.SendBytesProgress = 0;
				this.SendBytesTotal = 0;
				this.State = FlickSocketState.Idle;
				if (this.OnStateChanged != null && this.OnStateChanged.GetInvocationList().Length > 0)
				{
					this.OnStateChanged.Invoke(this);
				}
			}
		}
		
		// Underlying socket is void
		private void _socketClosed()
		{
			Application.Current.Dispatcher.Invoke(new NotifyClosed(this.notifyClosed));
		}
		
		// Notifies the server that the remote device has identified itself (called on main thread)
		private delegate void NotifyIdentified();
		private void notifyIdentified()
		{
			Server.onSocketIdentified(this);
		}
		
		// External code wants to close the socket
		public void Close()
		{
			notifyClosed();
		}
		
		// Closes the socket and notifies the peer (called on main thread)
		private delegate void NotifyClosed();
		private void notifyClosed()
		{
			this.State = FlickSocketState.Closed;
			if (this.OnStateChanged != null && this.OnStateChanged.GetInvocationList().Length > 0)
			{
				this.OnStateChanged.Invoke(this);
			}
			
			// Remove the timer
			if (this.timer != null)
			{
				this.timer.Stop();
				this.timer = null;
			}
			
			// Close the socket
			try
			{
				if (sock != null)
				{
					sock.Close();
					sock = null;
				}
			}
			catch ( Exception ) {}
			
			// Notify Peer about the closure
			if (this.Peer != null)
			{
				this.Peer.removeConnection(this);
				this.Peer = null;
			}
		}
		
		// Event handler used for the *Complete and *Failed events
		public delegate void SendComplete(FlickObject obj, FlickSocket connection);
		public delegate void SendFailed(FlickObject obj, FlickSocket connection);
	}
}
