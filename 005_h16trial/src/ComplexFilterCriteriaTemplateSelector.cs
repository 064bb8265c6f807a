using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    public class ComplexFilterCriteriaTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CriteriaTemplate { get; set; }

        public DataTemplate GroupTemplate { get; set; }

        public DataTemplate GenericCriteriaTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // GenericComplexCriteriaViewModel is tested before CriteriaViewModel so a more
            // specific match wins if the types are related; unknown items get no template.
            if (item is GenericComplexCriteriaViewModel) return GenericCriteriaTemplate;
            else if (item is CriteriaViewModel) return CriteriaTemplate;
            else if (item is CriteriaGroupViewModel) return GroupTemplate;

            return null;
        }
    }
}
