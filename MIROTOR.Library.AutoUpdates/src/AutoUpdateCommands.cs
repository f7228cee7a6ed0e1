/*
 * Commands the server sends, states reported during a run, and the overall results a run can
 * return.
 */
namespace MIROTOR.Library.AutoUpdates
{
	public enum AutoUpdateCommands
	{
		None,
		Download,
		Delete,
		Run,
		RunOnExit,
		RunOnceRegistry,
		Exit,
		RestartMachine
	}

	public enum AutoUpdateState
	{
		Idle,
		Starting,
		Running,
		Complete
	}

	public enum AutoUpdateResult
	{
		Invalid,
		Completed,
		Canceled,
		Failed,
		RequiresExit,
		RequiresMachineRestart
	}

}
