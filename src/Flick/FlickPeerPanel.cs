using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Flick
{
	// The bar across the top of the Flicktop, with an entry for each nearby device. Clicking an
	// entry selects that device as the target of flicks; an entry shows the progress of its transfers.
	public class FlickPeerPanel : Canvas
	{
		private const double EntryWidth = 160;
		
		private List<FlickPeer> peers = new List<FlickPeer>();
		private List<Label> labels = new List<Label>();
		private List<ProgressBar> progressBars = new List<ProgressBar>();
		private Brush selectedBrush = new SolidColorBrush(Color.FromArgb(0xC0, 0x33, 0x99, 0xFF));
		
		// The device that flicked items are sent to
		public FlickPeer SelectedPeer { get; protected set; }
		
		public FlickPeerPanel()
		{
			// A click on the panel is not a click on the Flicktop, which would hide it
			this.MouseLeftButtonDown += this.onMouseLeftDown;
		}
		
		public void Add(FlickPeer peer)
		{
			if (this.peers.Contains(peer))
			{
				return;
			}
			
			Label label = new Label();
			label.Content = peer.Name;
			label.Tag = peer;
			label.Foreground = Brushes.White;
			label.Background = Brushes.Transparent;
			label.FontFamily = new FontFamily("Arial");
			label.FontSize = 15;
			label.HorizontalContentAlignment = HorizontalAlignment.Center;
			label.VerticalContentAlignment = VerticalAlignment.Center;
			label.MouseLeftButtonDown += this.onEntryClick;
			
			ProgressBar bar = new ProgressBar();
			bar.Height = 6;
			bar.Visibility = Visibility.Hidden;
			
			this.peers.Add(peer);
			this.labels.Add(label);
			this.progressBars.Add(bar);
			this.Children.Add(label);
			this.Children.Add(bar);
			peer.OnStateChanged += this._onPeerStateChanged;
			this.layout();
		}
		
		public void Remove(FlickPeer peer)
		{
			int index = this.peers.IndexOf(peer);
			if (index < 0)
			{
				return;
			}
			peer.OnStateChanged -= this._onPeerStateChanged;
			this.Children.Remove(this.labels[index]);
			this.Children.Remove(this.progressBars[index]);
			this.peers.RemoveAt(index);
			this.labels.RemoveAt(index);
			this.progressBars.RemoveAt(index);
			if (this.SelectedPeer == peer)
			{
				this.SelectedPeer = null;
			}
			this.layout();
		}
		
		// Selects a device, and makes its entry stand out
		public void setSelectedPeer(FlickPeer peer)
		{
			this.SelectedPeer = peer;
			for (int i = 0; i < this.peers.Count; i++)
			{
				this.labels[i].Background = (this.peers[i] == peer) ? this.selectedBrush : Brushes.Transparent;
			}
		}
		
		// Places the entries side by side in the middle of the panel
		public void layout()
		{
			double left = (this.Width - this.peers.Count * EntryWidth) / 2;
			for (int i = 0; i < this.peers.Count; i++)
			{
				double x = left + i * EntryWidth;
				Canvas.SetLeft(this.labels[i], x);
				Canvas.SetTop(this.labels[i], 0);
				this.labels[i].Width = EntryWidth;
				this.labels[i].Height = this.Height;
				Canvas.SetLeft(this.progressBars[i], x + 10);
				Canvas.SetTop(this.progressBars[i], this.Height - 10);
				this.progressBars[i].Width = EntryWidth - 20;
			}
		}
		
		private void onEntryClick(object sender, MouseButtonEventArgs args)
		{
			args.Handled = true;
			this.setSelectedPeer((FlickPeer)((Label)sender).Tag);
		}
		
		private void onMouseLeftDown(object sender, MouseButtonEventArgs args)
		{
			args.Handled = true;
		}
		
		// A connection of a peer changed state (called off the UI thread)
		private void _onPeerStateChanged(FlickPeer peer, FlickSocket sock)
		{
			this.Dispatcher.BeginInvoke(new FlickPeer.StateChanged(this.showProgress), peer, sock);
		}
		
		// Shows the progress of a send or receive under the peer's entry
		private void showProgress(FlickPeer peer, FlickSocket sock)
		{
			int index = this.peers.IndexOf(peer);
			if (index < 0)
			{
				return;
			}
			ProgressBar bar = this.progressBars[index];
			if (sock.State == FlickSocketState.Sending && sock.SendBytesTotal > 0)
			{
				bar.Maximum = sock.SendBytesTotal;
				bar.Value = sock.SendBytesProgress;
				bar.Visibility = Visibility.Visible;
			}
			else if (sock.State == FlickSocketState.Receiving && sock.ReceiveBytesTotal > 0)
			{
				bar.Maximum = sock.ReceiveBytesTotal;
				bar.Value = sock.ReceiveBytesProgress;
				bar.Visibility = Visibility.Visible;
			}
			else
			{
				bar.Visibility = Visibility.Hidden;
			}
		}
	}
}
