using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The actions an object runs (ActionsControlTemplate): for each of its action lists (on trigger,
    /// on critical, on error, ...) the service's actions, ticked when the list holds them.
    /// </summary>
    public class ActionsTabViewModel : BaseViewModel
    {
        public ActionsTabViewModel(BaseExecutableModel model)
        {
            var actions = MainViewModel.Instance.ActionVMs.Models;
            Lists = model.GetType().GetProperties()
                .Where(p => p.PropertyType == typeof(FkIdsModel) && p.Name.EndsWith("ActionIdsModel"))
                .Select(p => new ActionListViewModel(p.Name.Substring(0, p.Name.Length - "ActionIdsModel".Length), (FkIdsModel)p.GetValue(model), actions))
                .ToList();
        }

        public List<ActionListViewModel> Lists { get; }

        public override string ToString() => Resources.ACTIONS;
    }

    /// <summary>One action list of an object: the actions offered, each ticked when the list holds it.</summary>
    public class ActionListViewModel
    {
        public ActionListViewModel(string name, FkIdsModel ids, IEnumerable<ActionModel> actions)
        {
            Name = name;
            Items = actions.Select(a => new ActionItemViewModel(a, ids)).ToList();
        }

        public string Name { get; }

        public List<ActionItemViewModel> Items { get; }
    }

    public class ActionItemViewModel : BaseViewModel
    {
        private readonly FkIdsModel ids;

        public ActionItemViewModel(ActionModel action, FkIdsModel ids)
        {
            Action = action;
            this.ids = ids;
        }

        public ActionModel Action { get; }

        public string Name => Action.Name;

        public bool IsChecked
        {
            get => ids.ContainsId(Action.Id);
            set
            {
                if (value)
                    ids.AddId(Action.Id);
                else
                    ids.RemoveId(Action.Id);
                NotifyPropertyChanged();
            }
        }
    }
}
