using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>The columns a log's entries are split into (a ColumnsModel), edited as an ordered list.</summary>
    public class ColumnsViewModelEx : ListViewModel<ColumnViewModel>
    {
        public ColumnsViewModelEx(ColumnsModel model)
        {
            Model = model;
            foreach (var column in model.Columns.Items)
                ItemVMs.Add(new ColumnViewModel(column));
        }

        public ColumnsModel Model { get; }

        /// <summary>A text column named after its place: Column1, Column2, ...</summary>
        protected override ColumnViewModel CreateItem()
        {
            int n = ItemVMs.Count + 1;
            while (Model.ContainsKey(Resources.COLUMN + n))
                n++;
            return new ColumnViewModel(new ColumnModel(Resources.COLUMN + n, XPlatformShared.Data.DataTableDataTypes.String, true));
        }

        protected override void Changed()
        {
            Model.Columns = new ListModel<ColumnModel>(ItemVMs.Select(vm => vm.Model));
        }
    }
}
