using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>Several templates of one type edited together (Edit Monitors): general and the settings of their type, each stored through the templates object.</summary>
    public class BatchTemplateDocViewModel : PropertiesDocViewModel
    {
        public BatchTemplateDocViewModel(IEnumerable<TemplateViewModel> templates) : base(null, TemplatesViewModel.OBJECT_ID, templates.Select(t => t.Model.Clone<TemplateModel>()))
        {
            var models = Models.Cast<TemplateModel>().ToList();
            TabVMs.Add(new GeneralTabViewModel(models));
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.SETTINGS, models.Select(m => m.TypeModel)));
        }

        public override string ToString() => string.Join(", ", Models.Select(m => m.Name));
    }
}
