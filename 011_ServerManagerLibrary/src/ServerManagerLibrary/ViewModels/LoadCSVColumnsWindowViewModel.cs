/*
 * Finds the CSV log's file on the host, reads a preview of its lines, and turns them into column
 * models and a preview table. LoadAsync asks the file system object's SearchEx2 for files matching
 * the mask and takes the first. It subscribes to EntryReceivedEvent, calls ReadTail, and waits for
 * the first event to arrive. Show then runs on the main context: it splits the header into Columns
 * and table columns and pads or cuts each later line to that column count. It then fills ItemVMs
 * and calls OnComplete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The columns of a CSV log (LoadCSVColumnsWindow): the first file the mask finds on the host (the file system
    /// object's SearchEx2), its first page of lines read through ReadTail; the header line names the columns and the
    /// lines after it are shown under them.
    /// </summary>
    public class LoadCSVColumnsWindowViewModel : BaseViewModel, IComplete, IDataTable
    {
        /// <summary>
        /// The line count passed to ReadTail; Show takes the first line it gets as the header.
        /// </summary>
        public const int PREVIEW_LINES = 20;

        /// <summary>
        /// The subscription that the ReadTail result arrives on; LoadAsync sets it, passes it to
        /// ReadTail and releases it in its finally block.
        /// </summary>
        private uint subscriptionId;

        public LoadCSVColumnsWindowViewModel(SelectHostViewModel selectHostVM, string mask, bool usePreviousDay, LogTypes logType, bool isDatabaseModel)
        {
            SelectHostVM = selectHostVM;
            Mask = mask;
            UsePreviousDay = usePreviousDay;
            LogType = logType;
            IsDatabaseModel = isDatabaseModel;
        }

        public SelectHostViewModel SelectHostVM { get; }

        public string Mask { get; }

        public bool UsePreviousDay { get; }

        public LogTypes LogType { get; }

        /// <summary>The columns go to a database table, whose column names cannot hold spaces.</summary>
        public bool IsDatabaseModel { get; }

        /// <summary>The file read.</summary>
        public string FileName { get; private set; }

        public List<ColumnModel> Columns { get; } = new List<ColumnModel>();

        public DataTableEx DataTable { get; private set; }

        public ObservableCollection<RowData> ItemVMs { get; } = new ObservableCollection<RowData>();

        public Action OnComplete { get; set; }

        public bool SyncFromState => false;

        public async Task LoadAsync()
        {
            IsWaitingForResult = true;
            var host = SelectHostVM.HostModel ?? throw new ArgumentException(Resources.VALIDATION_ERROR_HOST);
            // A null result counts as no files, so the next line throws FileNotFoundException
            // naming the mask.
            var files = (string[])await MainViewModel.Instance.InvokeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "SearchEx2", host.Id, Mask, UsePreviousDay, true) ?? new string[0];
            FileName = files.FirstOrDefault() ?? throw new FileNotFoundException(Resources.SELECT_NO_ITEM_SELECTED.AppendKvp(Resources.MASK, Mask));
            // Only the first event is used; TrySetResult ignores any later ones instead of
            // throwing.
            var received = new TaskCompletionSource<RealTimeTextLogReadResponse>();
            // The subscription is made before ReadTail is called, so a response sent at once still
            // completes the task.
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "EntryReceivedEvent",
                args => received.TrySetResult((RealTimeTextLogReadResponse)args[0]));
            try
            {
                await MainViewModel.Instance.InvokeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "ReadTail", subscriptionId, host.Name, FileName, new EntryPatternModel(), (FilterModel)null, PREVIEW_LINES, false);
                var response = await received.Task;
                if (response.Error != null)
                    throw new IOException(response.Error);
                // Show is posted to the main context and not awaited, so LoadAsync can return
                // before the columns and rows are filled.
                MainViewModel.Instance.Context.Post(x => Show(response.Entries.Select(e => e.Message).ToList()), null);
            }
            finally
            {
                // Unsubscribes on success and on error alike, including when the response carries
                // an error.
                await MainViewModel.Instance.UnSubscribeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, subscriptionId);
                IsWaitingForResult = false;
            }
        }

        /// <summary>The header names the columns (a database column name loses its spaces); the other lines are the rows.</summary>
        public void Show(List<string> lines)
        {
            Columns.Clear();
            var table = new DataTableEx(Path.GetFileName(FileName));
            // With no lines, Split of an empty string gives one empty field, so the table gets a
            // single unnamed column.
            foreach (var name in Split(lines.FirstOrDefault() ?? string.Empty))
            {
                // For a database, "Start Time" gets the key "StartTime", while Name and the table
                // column keep "Start Time".
                var key = IsDatabaseModel ? name.Replace(" ", string.Empty) : name;
                Columns.Add(new ColumnModel(key, DataTableDataTypes.String, true) { Name = name });
                table.AddColumn(name, DataTableDataTypes.String);
            }
            foreach (var line in lines.Skip(1))
            {
                // Each line is padded with empty cells and cut to the column count: with 3
                // columns, "a,b" gives a, b, "" and "a,b,c,d" gives a, b, c.
                var cells = Split(line).Cast<object>().Concat(Enumerable.Repeat((object)string.Empty, table.Columns.Count)).Take(table.Columns.Count);
                table.Rows.Add(new DataRowEx(table, cells));
            }
            DataTable = table;
            ItemVMs.Clear();
            foreach (var row in table.Rows)
                ItemVMs.Add(new RowData(row));
            NotifyPropertyChanged(string.Empty);
            OnComplete?.Invoke();
        }

        /// <summary>The fields of a CSV line: separated by commas, a quoted field may hold commas and doubled quotes.</summary>
        public static List<string> Split(string line)
        {
            var fields = new List<string>();
            var field = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote is one literal quote: "a""b" gives a"b.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                        quoted = false;
                    else
                        field.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    // The whole field is trimmed, quoted or not: a, "b,c" ,d gives a | b,c | d.
                    fields.Add(field.ToString().Trim());
                    field.Clear();
                }
                else
                    field.Append(c);
            }
            // The last field is always added, so "a," gives two fields and an empty line gives
            // one.
            fields.Add(field.ToString().Trim());
            return fields;
        }
    }
}
