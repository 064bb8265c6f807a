namespace ServerManagerLibrary
{
    /// <summary>Picks the actions of an object being edited.</summary>
    public class SelectActionsViewModel : SelectObjectsViewModel<ActionViewModel>
    {
        public SelectActionsViewModel() : base(ExplorerObjectTypes.ActionGroup, true) { }
    }
}
