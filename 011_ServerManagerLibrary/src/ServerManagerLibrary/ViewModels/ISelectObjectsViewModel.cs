namespace ServerManagerLibrary
{
    /// <summary>A list to pick objects from; Select takes the ticked ones.</summary>
    public interface ISelectObjectsViewModel
    {
        void Select();
    }
}
