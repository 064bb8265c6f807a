using System.Globalization;
using System.Reflection;

namespace ServerManagerLibrary
{
    /// <summary>The strings of the console's grids, and the strings looked up by their key.</summary>
    public static partial class Resources
    {
        public static string DATA_GRID_GROUP_BY_TITLE => "Drag a column header here to group by that column";
        public static string DATA_GRID_GROUP_BY_TITLE_COLUMNS => "Grouped by:";

        /// <summary>Looks the strings of this class up by their key (a grid column's key gives its header).</summary>
        public static System.Resources.ResourceManager ResourceManager { get; } = new PropertyResourceManager();

        /// <summary>A ResourceManager whose strings are the properties of Resources; a key with no property gives null.</summary>
        private class PropertyResourceManager : System.Resources.ResourceManager
        {
            public override string GetString(string name) => GetString(name, null);

            public override string GetString(string name, CultureInfo culture)
            {
                return typeof(Resources).GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;
            }
        }
    }
}
