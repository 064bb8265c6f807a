namespace ServerManager
{
    /// <summary>The grid of the objects picked in a drop-down picker (SelectObjectsControl): the flat grid's selection, find and delete.</summary>
    public class SelectedListDataGrid : FlatDataGrid
    {
    }
}
