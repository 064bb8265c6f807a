using System.Collections.Generic;

namespace ServerManagerWindowsLibrary.LiveCharts.Helpers
{

    /// <summary>
    /// Represents the method that will handle the NoisyCollectionChanged event
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="oldItems">old items</param>
    /// <param name="newItems">new items</param>
    public delegate void NoisyCollectionCollectionChanged<in T>(IEnumerable<T> oldItems, IEnumerable<T> newItems);

}
