using System;

namespace ServerManagerLibrary
{
    /// <summary>A value of a chart at a time: a monitor's variable (its name and value) when it was read.</summary>
    public class VariableDataPoint
    {
        public VariableDataPoint(DateTime dateTime, VariableModel model)
        {
            DateTime = dateTime;
            Model = model;
        }

        public DateTime DateTime { get; }

        public VariableModel Model { get; }
    }
}
