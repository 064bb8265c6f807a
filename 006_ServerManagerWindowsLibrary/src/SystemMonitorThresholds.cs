using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Checks a measured value against a template's critical and then its warning threshold; a
    /// threshold that fires leaves a MonitorException and its state on the result, so a critical
    /// result is never lowered to warning.
    /// </summary>
    public static class SystemMonitorThresholds
    {
        public static void Process(BaseResultModel rm, float value, FloatThresholdModel critical, FloatThresholdModel warning, Dictionary<string, object> kvps)
        {
            Process(rm, value, critical, ResultState.Critical, kvps);
            if (rm.State < ResultState.Warning)
            {
                Process(rm, value, warning, ResultState.Warning, kvps);
            }
            if (rm.Exception == null)
            {
                rm.Message = Resources.VALUE.AppendKvps(kvps);
                rm.State = ResultState.OK;
            }
        }

        private static void Process(BaseResultModel rm, float value, FloatThresholdModel thresholdModel, ResultState state, Dictionary<string, object> kvps)
        {
            if (thresholdModel.Enabled && thresholdModel.IsTriggered(value))
            {
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>(kvps)
                {
                    { Resources.LEVEL, state },
                    { Resources.THRESHOLD, thresholdModel.Threshold }
                });
                rm.State = state;
            }
        }
    }
}
