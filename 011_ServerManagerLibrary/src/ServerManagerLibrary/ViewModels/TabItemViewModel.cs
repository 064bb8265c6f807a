namespace ServerManagerLibrary
{
    /// <summary>A tab of a document whose content is read once its view has loaded (CertificateDetailControl, HostInventoryControl call Load).</summary>
    public abstract class TabItemViewModel : BaseViewModel
    {
        /// <summary>Reads the tab's content.</summary>
        public abstract void Load();
    }
}
