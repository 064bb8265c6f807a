using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>The general tab of the objects being edited together (templates, reports).</summary>
    public class GeneralTabViewModel : BaseViewModel
    {
        public GeneralTabViewModel(IEnumerable<BaseExecutableModel> models)
        {
            Models = new List<BaseExecutableModel>(models);
        }

        public List<BaseExecutableModel> Models { get; }
    }
}
