using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>The console's own options (MiscPropertiesControl): the languages and colour themes it offers.</summary>
    public class MiscPropertiesTabItemViewModel : BaseViewModel
    {
        /// <summary>The culture names the console can show text in.</summary>
        public List<string> AvailableLanguages { get; } = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c => c.Name).OrderBy(n => n).ToList();

        public List<PolymorphicType<ThemeTypes>> AvailableThemes { get; } = Enum.GetValues(typeof(ThemeTypes)).Cast<ThemeTypes>()
            .Select(t => new PolymorphicType<ThemeTypes>(t, t.ToString())).ToList();
    }
}
