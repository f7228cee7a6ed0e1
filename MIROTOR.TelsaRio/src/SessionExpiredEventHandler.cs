/*
 * Declares a foreground/background session kind and the callback signature for session-expiry
 * notifications.
 */
namespace MIROTOR.TelsaRio
{
	public enum SessionType{ Foreground, Background };

	public delegate void SessionExpiredEventHandler(object sender, SessionExpiredEventArgs e);
}
