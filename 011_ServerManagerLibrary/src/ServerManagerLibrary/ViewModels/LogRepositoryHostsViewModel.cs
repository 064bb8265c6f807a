namespace ServerManagerLibrary
{
    /// <summary>
    /// The root of the hosts whose logs the log repository keeps; a host dropped on it leaves its
    /// log repository host groups.
    /// </summary>
    public class LogRepositoryHostsViewModel : TreeNodeViewModel
    {
        public LogRepositoryHostsViewModel() : base(null) { }

        public override string Name
        {
            get => Resources.LOG_REPOSITORY_HOSTS;
            set { }
        }

        public override uint Id => 0;
    }
}
