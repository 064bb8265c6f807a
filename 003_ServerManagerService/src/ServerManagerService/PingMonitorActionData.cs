/*
 * Extends the base tag replacement with a round-trip-time tag that is filled only for ping monitor
 * results.
 */
using System;
using System.Data.SqlClient;

namespace ServerManagerService
{
	public class PingMonitorActionData:MonitorActionData
	{
	public PingMonitorActionData(ExecutableState state, ServerManagerLibrary.MonitorModel container, ServerManagerLibrary.SResultModel result):base(state,container,result)
	{
	}
	public override string ReplaceTags(string buf,bool iterateItems,bool isHtml)
	{
	buf=base.ReplaceTags(buf,iterateItems,isHtml);
	ServerManagerLibrary.PingMonitorResultModel prm=SRM.ResultModel as ServerManagerLibrary.PingMonitorResultModel;
	// The tag stays as written when the result isn't a ping result; a null time string replaces it
	// with empty text.
	if(prm!=null&&buf.Contains("{ROUND_TRIP_TIME}")==true)buf=buf.Replace("{ROUND_TRIP_TIME}",prm.RoundTripTimeSpanString??string.Empty);
	return buf;
	}
	}
}
