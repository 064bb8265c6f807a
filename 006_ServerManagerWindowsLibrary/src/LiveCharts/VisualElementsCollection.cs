using System.Collections.ObjectModel;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Extra elements drawn on a cartesian chart at chart coordinates.
    /// </summary>
    public class VisualElementsCollection : Collection<object>
    {
    }
}
