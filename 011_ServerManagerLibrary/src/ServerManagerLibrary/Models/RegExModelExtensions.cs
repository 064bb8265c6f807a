using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ServerManagerLibrary
{
    public static class RegExModelExtensions
    {
        /// <summary>
        /// The compiled expression of the model, built once and kept in the cache under its
        /// pattern.
        /// </summary>
        public static Regex Set(this Dictionary<string, Regex> compiledRegExs, RegExModel model)
        {
            if (!compiledRegExs.TryGetValue(model.Pattern, out var regex))
            {
                regex = new Regex(model.Pattern, RegexOptions.Compiled);
                compiledRegExs[model.Pattern] = regex;
            }
            return regex;
        }
    }
}
