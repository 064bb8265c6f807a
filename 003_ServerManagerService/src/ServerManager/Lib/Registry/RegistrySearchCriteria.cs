/*
 * Reads registry search options: the search string, then six Booleans for match case, whole string
 * only, regex, and searching in keys, values and data, in that order.
 */
using ServerManagerLibrary;
using System.IO;

namespace ServerManager.Lib.Registry
{
    public class RegistrySearchCriteria
    {
        public string Criteria;
        public bool MatchCase;
        public bool MatchWholeStringOnly;
        public bool UseRegEx;
        public bool SearchInKeys;
        public bool SearchInValues;
        public bool SearchInData;

        public RegistrySearchCriteria(BinaryReader br)
        {
            // The order of these reads must match the record layout exactly.
            this.Criteria = br.ReadString();
            this.MatchCase = br.ReadBoolean();
            this.MatchWholeStringOnly = br.ReadBoolean();
            this.UseRegEx = br.ReadBoolean();
            this.SearchInKeys = br.ReadBoolean();
            this.SearchInValues = br.ReadBoolean();
            this.SearchInData = br.ReadBoolean();
        }
    }
}
