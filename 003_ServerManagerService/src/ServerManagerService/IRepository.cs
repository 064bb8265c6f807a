/*
 * Disposable repository that lists the names of event logs, syslogs, SNMP traps, text logs, graph
 * audit logs and monitors, and reads metadata asynchronously. Each dictionary result maps a string
 * key to a list of strings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerManagerLibrary;

namespace ServerManagerService {
	public interface IRepository : IDisposable {

		Dictionary<string, List<string>> GetEventLogs();
		List<string> GetSyslogs();
		List<string> GetSnmpTraps();
		Dictionary<string, List<string>> GetTextLogs();
		/// <summary>
		/// This overload returns only the text logs for the named computer.
		/// </summary>
		List<string> GetTextLogs(string computer);
		Dictionary<string, List<string>> GetGraphAuditLogs();
		Dictionary<string, List<string>> GetMonitors();
		Task<MetaDataModel> GetMetaDataAsync();
	}
}
