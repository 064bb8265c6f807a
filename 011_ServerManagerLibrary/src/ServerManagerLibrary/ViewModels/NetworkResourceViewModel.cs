namespace ServerManagerLibrary
{
    /// <summary>
    /// A node of a network browse: the network (the root), a domain or workgroup, or a computer,
    /// ticked to add it as a host.
    /// </summary>
    public class NetworkResourceViewModel : TreeNodeViewModel
    {
        private string name;

        /// <summary>The root of a browse.</summary>
        public NetworkResourceViewModel() : this(null, Resources.NETWORK, false) { }

        public NetworkResourceViewModel(NetworkResourceViewModel parent, string name, bool isServer) : base(parent)
        {
            this.name = name;
            IsServer = isServer;
        }

        public bool IsServer { get; }

        public override string Name
        {
            get => name;
            set => name = value;
        }

        public override uint Id => 0;

        public override bool IsLastNode => IsServer;
    }
}
