namespace ServerManagerLibrary
{
    /// <summary>
    /// The value an entry has in one column.
    /// </summary>
    public class ColumnValueModel
    {
        public ColumnModel Column { get; set; }
        public object Value { get; set; }

        public override string ToString()
        {
            return $"{Column?.Name}: {Value}";
        }
    }
}
