/*
 * Adds an in-place sort to string arrays that ignores case (ordinal). It is declared in the System
 * namespace, so any code importing System sees it.
 */
namespace System
{
    public static class StringArrayExtensions
    {
        /// <summary>Sorts the names in place, ignoring case (a bubble sort: the lists are short).</summary>
        public static void BubbleSort(this string[] values)
        {
            // Each pass carries the largest remaining name to index end, so the sorted tail grows
            // by one per pass.
            for (int end = values.Length - 1; end > 0; end--)
            {
                bool swapped = false;
                for (int i = 0; i < end; i++)
                {
                    if (string.Compare(values[i], values[i + 1], StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        var t = values[i];
                        values[i] = values[i + 1];
                        values[i + 1] = t;
                        swapped = true;
                    }
                }
                // A pass without a swap means the rest is in order, so the sort stops early.
                if (!swapped)
                    return;
            }
        }
    }
}
