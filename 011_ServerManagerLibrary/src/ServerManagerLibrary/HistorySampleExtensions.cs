using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Thins a history out for a chart: at most maxCount results, evenly spaced over the whole
    /// history (the first and the last included); a shorter history is returned whole.
    /// </summary>
    public static class HistorySampleExtensions
    {
        public const int DEFAULT_SAMPLE_COUNT = 200;

        public static IEnumerable<SResultModel> Sample(this SResultModel[] results, int maxCount = DEFAULT_SAMPLE_COUNT)
        {
            if (results == null)
                yield break;
            if (results.Length <= maxCount || maxCount < 2)
            {
                foreach (var result in results)
                    yield return result;
                yield break;
            }
            for (int i = 0; i < maxCount; i++)
                yield return results[(int)((long)i * (results.Length - 1) / (maxCount - 1))];
        }
    }
}
