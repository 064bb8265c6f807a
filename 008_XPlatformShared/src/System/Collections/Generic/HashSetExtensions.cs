/*
 * Tests two hash sets for equal membership: the counts must match and each element of the first
 * must be found in the second using the second set's comparer.
 */
namespace System.Collections.Generic
{
    public static class HashSetExtensions
    {
        public static bool EqualsEx<T>(this HashSet<T> hashSet, HashSet<T> obj)
        {
            if (hashSet.Count != obj.Count)
                return false;

            foreach (var value in hashSet)
            {
                if (!obj.Contains(value))
                    return false;
                    
            }

            return true;
        }

    }
}
