using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A host's general settings: name (of one host edited alone), alias, description, kind and whether it runs.</summary>
    public class HostGeneralTabViewModel : ModelFieldsTabViewModel
    {
        private static readonly string[] NAMES = { nameof(HostModel.Name), nameof(HostModel.Alias), nameof(HostModel.Description), nameof(HostModel.IsUnix), nameof(HostModel.IsDocker), nameof(HostModel.Enabled) };

        public HostGeneralTabViewModel(IList<HostModel> models) : base(Resources.GENERAL, models, models.Count == 1 ? NAMES : NAMES.Skip(1).ToArray()) { }
    }
}
