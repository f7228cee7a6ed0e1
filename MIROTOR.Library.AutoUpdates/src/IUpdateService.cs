/*
 * Remote contract the client calls: open a session with a token, compare file lists to get
 * instructions, download files whole or in byte ranges, then close the session.
 */
namespace MIROTOR.Library.AutoUpdates
{
	public interface IUpdateService
	{
		string OpenSession(string token);
		string OpenSession(string token, string clientId);
		
		byte[] Ping(byte[] echo);
		UpdateInstructionCollection CheckForUpdates(string sessionId, FileInformationCollection files);
		UpdateInstructionCollection CheckForUpdates(string sessionId, FileInformationCollection files, bool fullRefresh);
		byte[] DownloadFile(string sessionId, FileInformation file);
		byte[] DownloadFile(string sessionId, FileInformation file, long startIndex, long length);
		void CloseSession(string session);
	}
}
