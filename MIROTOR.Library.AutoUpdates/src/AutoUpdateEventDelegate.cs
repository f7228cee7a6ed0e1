/*
 * Signature for the status callbacks raised by the update client during a run.
 */
namespace MIROTOR.Library.AutoUpdates
{
	public delegate void AutoUpdateEventHandler(object sender, AutoUpdateEventArgs e);
}
