using ServerManagerLibrary;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerService
{
    /// <summary>
    /// What the actions of an auto-configuration are told: its state, the model, and when it
    /// completed, the computers it configured (results) and the ones it could not (errors), each
    /// shown as a table.
    /// </summary>
    public class AutoConfigActionData : ActionData
    {
        public AutoConfigModel Model { get; }
        public List<MetaDataRow> results = new List<MetaDataRow>();
        public List<MetaDataRow> errors = new List<MetaDataRow>();

        public AutoConfigActionData(ExecutableState state, AutoConfigModel model) : base(state)
        {
            Model = model;
        }

        public AutoConfigActionData(ExecutableState state, AutoConfigModel model, SResultModel result) : base(state, result)
        {
            Model = model;
        }

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            return new[] { ToTable(Resources.RESULTS, results), ToTable(Resources.ERRORS, errors) }.Where(t => t != null);
        }

        private DataTableEx ToTable(string title, List<MetaDataRow> rows)
        {
            if (rows == null || rows.Count == 0)
                return null;
            var dt = new DataTableEx($"{Model?.Name} | {title}");
            dt.AddColumn("NAME", Resources.NAME, DataTableDataTypes.String, true);
            dt.AddColumn("VALUE", Resources.VALUE, DataTableDataTypes.String, true);
            foreach (var row in rows)
                dt.AddRow(new object[] { row.Name, row.Value });
            return dt;
        }
    }
}
