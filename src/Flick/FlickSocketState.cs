namespace Flick
{
	// The states of a FlickSocket, from connecting until closed
	public enum FlickSocketState
	{
		Connecting,
		Idle,
		Sending,
		Receiving,
		Closed
	}
}
