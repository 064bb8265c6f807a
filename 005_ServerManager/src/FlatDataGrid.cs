namespace ServerManager
{
    /// <summary>
    /// The plain list grid of the console's dialogs and tool panes (server output, key values, column and
    /// sort-by definitions, string lists): the base grid's selection, find, copy and delete with no columns of its own.
    /// </summary>
    public class FlatDataGrid : BaseDataGrid
    {
    }
}
