namespace ServerManagerLibrary
{
    /// <summary>A group's properties (View Detail on a group): its name, stored through the groups object.</summary>
    public class PropertiesTabsDocViewModel : PropertiesDocViewModel
    {
        public PropertiesTabsDocViewModel(GroupViewModel group) : base(group, MainViewModel.GROUPS_OBJECT_ID, new[] { group.Model.Clone<GroupModel>() })
        {
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.GENERAL, Models, nameof(GroupModel.Name)));
        }

        public override string ToString() => Models[0].Name;
    }
}
