/*
 * Lists the given CPU monitor models' fields under the Settings title; it adds nothing to the base
 * tab.
 */
using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>A CPU monitor template's settings (CpuPropertiesControlTemplate).</summary>
    public class CpuPropertiesTabViewModel : ModelFieldsTabViewModel
    {
        public CpuPropertiesTabViewModel(IEnumerable<CpuMonitorModel> models) : base(Resources.SETTINGS, models) { }
    }
}
