/*
 * Contract that writes a result state and a message to history.
 */
using ServerManagerLibrary;

namespace ServerManagerService {
	public interface ILogToHistory {
		void LogToHistory(ResultState monitorState, string message);
	}
}
