namespace ServerManagerLibrary
{
    /// <summary>A log kept in a data provider of the log repository, ticked to pick it.</summary>
    public class LogRepositoryLogViewModel : TreeNodeViewModel
    {
        private string name;

        public LogRepositoryLogViewModel(DataProviderViewModel parent, string name) : base(parent)
        {
            this.name = name;
        }

        public DataProviderModel DataProviderModel => ((DataProviderViewModel)Parent).Model;

        public override string Name
        {
            get => name;
            set => name = value;
        }

        public override uint Id => DataProviderModel.Id;

        public override bool IsLastNode => true;
    }
}
