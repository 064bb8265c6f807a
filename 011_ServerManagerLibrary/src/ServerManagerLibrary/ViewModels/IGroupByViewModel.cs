using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The view model of a group-by grid: the key its grouping and sorting are saved under, and the
    /// title and state of its group-by bar, which the grid sets.
    /// </summary>
    public interface IGroupByViewModel
    {
        string StateKey { get; }

        string GroupByTitle { get; set; }

        bool IsGroupByToolbarEnabled { get; set; }
    }

    /// <summary>The content of a report document: its grid's grouping and sorting come from the report, not from a saved state.</summary>
    public interface IReportContentViewModel
    {
    }

    /// <summary>A real-time document (rows arrive as the service sends them): the grid sorts it itself.</summary>
    public interface IRealTimeDocViewModel
    {
    }

    /// <summary>A view model whose rows come from a DataTable, which holds its grouping and sorting.</summary>
    public interface IComplete
    {
        DataTableEx DataTable { get; }

        /// <summary>Set by the grid that shows the rows; the view model calls it once its DataTable is filled, and the grid builds its columns.</summary>
        Action OnComplete { get; set; }

        /// <summary>Whether the grid, once filled again, takes its grouping and sorting from the DataTable's saved state.</summary>
        bool SyncFromState { get; }
    }

    /// <summary>An IComplete view model that sorts its rows itself once the DataTable's sorting changed.</summary>
    public interface ICompleteEx : IComplete
    {
        Task OnDataTableSorted();
    }

    /// <summary>A summary document: the grid sorts its view by the DataTable's group and sort columns.</summary>
    public abstract class BaseSummaryDocViewModel : BaseViewModel
    {
    }

    /// <summary>Which row of a page is selected once the page is shown.</summary>
    public enum SelectPosition
    {
        First,
        Last,

        // other spellings (the message-preview and log grids)
        Top = First,
        Bottom = Last,
        SelectFirstItemIfSelectionCleared = First,
        SelectLastItemIfSelectionCleared = Last,
    }

    /// <summary>
    /// A paged log view: the Down key at its last row shows the next page, the Up key at its first
    /// row the previous one, unless AutoAdvanceKeyboard is off (null counts as on).
    /// </summary>
    public interface IBaseLogEntryPageCollectionDetailViewModel
    {
        bool? AutoAdvanceKeyboard { get; set; }

        /// <summary>Whether the view moves on to the next page by itself; null until the log view sets it from the user's settings.</summary>
        bool? AutoAdvance { get; set; }

        /// <summary>The entries (or days, see IsDaysPerPage) a page holds; the paging control sets it.</summary>
        int XPerPage { get; set; }

        /// <summary>The page sizes the paging control offers; a chosen one is kept in the user's settings.</summary>
        IEnumerable<int> AvailableXPerPage { get; }

        /// <summary>True when a page holds days of entries rather than a count of entries.</summary>
        bool IsDaysPerPage { get; }

        Task NextPage(SelectPosition selectPosition);

        Task PreviousPage(SelectPosition selectPosition);
    }

    /// <summary>The header of a grid column that the rows can be filtered by: its text is the column's name.</summary>
    public class ColumnFilterViewModel : BaseViewModel
    {
        public string Text { get; set; }

        /// <summary>Filters the rows by this column; set by the view model that made the header.</summary>
        public Func<ColumnFilterViewModel, Task> Filter { get; set; }

        /// <summary>Runs the filter (the header's drop-down Apply button).</summary>
        public Task ApplyFilterAsync() => Filter?.Invoke(this) ?? Task.CompletedTask;
    }

    /// <summary>A view model whose grid columns can be filtered: the header of a column, or null for a plain column.</summary>
    public interface IColumnFilterViewModel
    {
        ColumnFilterViewModel GetColumnFilterVM(string key);
    }
}
