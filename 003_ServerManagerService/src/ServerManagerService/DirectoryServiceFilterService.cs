using ServerManagerLibrary;
using System;
using System.DirectoryServices;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class DirectoryServiceFilterService : BaseFilterService<BaseFilterCriteriaModel, DirectoryEntry>
    {
        /// <summary>
        /// Primary constructor for this filter service taking in the model that describes the 
        /// desired filtering of translate objects.
        /// Only valid for Active Directory filtering operation
        /// </summary>
        /// <param name="model">Instance of the filter model to service for</param>
        public DirectoryServiceFilterService(FilterModel model) : base(model) { }

        /// <summary>
        /// Test the current directory entry using the supplied criteria 
        /// </summary>
        public override bool IsMatch(GenericComplexCriteria c, DirectoryEntry e)
        {
            var match = IsMatchEx(c, e);
            // A null Not counts as false, so the result is only inverted when Not is explicitly
            // true; a missing property or wrong type also gets inverted to true.
            return c.Not != true ? match : !match;
        }

        /// <summary>
        /// validate if DirectoryEntry contains the property that is supplied as a criteria
        /// if it's Boolean criteria then retrieve and return its value by calling base IsMatch(c, boolVal)
        /// if it's DateTime criteria then retrieve and return its value by calling base IsMatch(c, dateVal)
        /// if it's Integer criteria then retrieve and return its value by calling base IsMatch(c, intVal)
        /// if it's String criteria then retrieve and return its value by calling base IsMatch(c, strVal)
        /// </summary>
        private bool IsMatchEx(GenericComplexCriteria c, DirectoryEntry e)
        {
            bool isMatch = true;

            // A property absent from the entry never matches, regardless of the criteria data
            // type.
            if (e.Properties.Contains(c.Name) == false)
            {
                return false;
            }

            // Value is read as a single object, so a multi-valued property fails every type test
            // below and the criteria does not match.
            var propValue = e.Properties[c.Name].Value;

            switch (c.DataType)
            {
                case DataTableDataTypes.Boolean:
                    // The value must already be of the criteria type; no conversion is attempted,
                    // so for example a string holding a number fails an Int criteria.
                    if (propValue is Boolean)
                    {
                        Boolean boolVal = (Boolean)propValue;
                        isMatch = base.IsMatch(c, boolVal);
                    }
                    else
                    {
                        return false;
                    }
                    break;
                case DataTableDataTypes.DateTime:
                    if (propValue is DateTime)
                    {
                        DateTime dateVal = (DateTime)propValue;
                        isMatch = base.IsMatch(c, dateVal);
                    }
                    else
                    {
                        return false;
                    }
                    break;
                case DataTableDataTypes.Int:
                    // Only a boxed int matches; a long or any other numeric type falls through to
                    // false.
                    if (propValue is int)
                    {
                        int intVal = (int)propValue;
                        isMatch = base.IsMatch(c, intVal);
                    }
                    else
                    {
                        return false;
                    }
                    break;
                case DataTableDataTypes.String:
                    string strVal = propValue as string;
                    // A null or non-string value fails; an empty string is still passed on for
                    // comparison.
                    if (strVal == null)
                    {
                        return false;
                    }
                    isMatch = base.IsMatch(c, strVal);
                    break;
                // Data types without a handler never match.
                default:
                    return false;
            }

            return isMatch;
        }
    }
}
