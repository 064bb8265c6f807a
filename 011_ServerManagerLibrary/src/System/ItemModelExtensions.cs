using System.Linq;
using ServerManagerLibrary;

namespace System
{
    /// <summary>
    /// Adds folder and disk items to templates and reports by name.
    /// </summary>
    public static class ItemModelExtensions
    {
        /// <summary>Whether the path is a Unix one (starts with a slash).</summary>
        public static bool IsUnix(this string path) => path != null && path.StartsWith("/");

        /// <summary>The folder item of that path, added when the model has none (isUnix: the path is a Unix one, whose case counts).</summary>
        public static IM AddItemModelEx<IM>(this DirectorySystemBaseModel<IM> model, string path, bool isUnix) where IM : DirectoryItemModel, new()
        {
            return AddItem(model.ItemModels, path, isUnix);
        }

        public static IM AddItemModelEx<IM>(this BaseDirectorySystemReportModel<IM> model, string path, bool isUnix) where IM : DirectoryItemModel, new()
        {
            return AddItem(model.ItemModels, path, isUnix);
        }

        /// <summary>The disk item of that name, added when the model has none.</summary>
        public static IM AddDiskEx<IM>(this BaseDiskMonitorModel<IM> model, string name) where IM : DiskMonitorBaseItemModel, new()
        {
            var item = model.GetDisk(name);
            if (item == null)
            {
                item = new IM { Name = name };
                model.ItemModels.Add(item, true);
            }
            return item;
        }

        private static IM AddItem<IM>(ListModel<IM> items, string path, bool isUnix) where IM : NameItemModel, new()
        {
            var comparison = isUnix ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var item = items.Items.FirstOrDefault(i => string.Equals(i.Name, path, comparison));
            if (item == null)
            {
                item = new IM { Name = path };
                items.Add(item, true);
            }
            return item;
        }
    }
}
