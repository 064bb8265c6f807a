namespace ServerManagerLibrary
{
    /// <summary>A node of a directory service browse: an entry, ticked to add it as a host when it is a computer.</summary>
    public class DirectoryEntryViewModel : TreeNodeViewModel
    {
        public DirectoryEntryViewModel(DirectoryEntryViewModel parent, DirectoryEntryModel model) : base(parent)
        {
            Model = model;
        }

        public DirectoryEntryModel Model { get; }

        public new DirectoryEntryViewModel Parent => (DirectoryEntryViewModel)base.Parent;

        /// <summary>The entry's name as the tree shows it.</summary>
        public string Text => Model.Name;

        public bool IsServer => Model.Type == ObjectTypes.COMPUTER;

        public override string Name
        {
            get => Model.Name;
            set => Model.Name = value;
        }

        public override uint Id => Model.DirectoryServiceId;
    }
}
