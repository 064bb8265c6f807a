using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>Picks one host of the explorer's (the host whose files a log mask is tried on).</summary>
    public class SelectHostViewModel : SelectObjectsViewModel<HostViewModel>
    {
        public SelectHostViewModel() : base(ExplorerObjectTypes.Host, false) { }

        /// <summary>The host picked: the ticked one, or else the first.</summary>
        public HostModel HostModel => (ObjectVMs.FirstOrDefault(h => h.IsChecked) ?? ObjectVMs.FirstOrDefault())?.Model;
    }
}
