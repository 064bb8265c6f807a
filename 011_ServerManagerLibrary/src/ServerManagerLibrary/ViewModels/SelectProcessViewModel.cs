using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>The program a process monitor watches (SelectProcessView): picked as a file on the host, its file name is the process name.</summary>
    public class SelectProcessViewModel : SelectFileViewModel
    {
        public SelectProcessViewModel(HostModel hostModel, ProcessMonitorModel model) : base(hostModel)
        {
            Model = model;
        }

        public ProcessMonitorModel Model { get; }

        public override void UpdateFileName()
        {
            base.UpdateFileName();
            Model.ProcessName = System.IO.Path.GetFileName(Path);
            Model.IsDirty = true;
        }
    }
}
