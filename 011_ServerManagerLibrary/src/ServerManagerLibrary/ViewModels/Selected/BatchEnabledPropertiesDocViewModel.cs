using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>Templates of several types edited together (Edit Monitors): what they share, whether they run, each stored through the templates object.</summary>
    public class BatchEnabledPropertiesDocViewModel : PropertiesDocViewModel
    {
        public BatchEnabledPropertiesDocViewModel(IEnumerable<TemplateViewModel> templates) : base(null, TemplatesViewModel.OBJECT_ID, templates.Select(t => t.Model.Clone<TemplateModel>()))
        {
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.GENERAL, Models, nameof(TemplateModel.Enabled)));
        }

        public override string ToString() => string.Join(", ", Models.Select(m => m.Name));
    }
}
