using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ServerManagerLibrary
{
    /// <summary>An item a grid or list shows (a row's view model).</summary>
    public interface IBaseViewModel
    {
    }

    /// <summary>
    /// The view model behind a grid: the items selected in it, which the grid keeps in step with
    /// its own selection.
    /// </summary>
    public interface ICollectionViewModel
    {
        IList SelectedItems { get; }

        void ClearSelectedItems();

        void SelectItem(object item);
    }

    /// <summary>A grid whose rows are removed one at a time (the Delete key).</summary>
    public interface IDeleteCollectionViewModel : ICollectionViewModel
    {
        int Count { get; }

        int IndexOf(IBaseViewModel item);

        IBaseViewModel GetItem(int index);

        void RemoveItem(object item);
    }

    /// <summary>A grid whose selected rows are deleted together (the Delete key).</summary>
    public interface IDeletableCollectionViewModel
    {
        void Delete();
    }

    /// <summary>
    /// A grid whose delete asks first and runs asynchronously; once a row is deleted the view model
    /// calls OnDeleteCompeted with it, so the grid removes the row and moves the focus.
    /// </summary>
    public interface IDeletePromptAsync
    {
        Action<object> OnDeleteCompeted { get; set; }

        Task DeletePromptAsync();
    }

    /// <summary>A selection list of explorer nodes (hosts, templates, ...) that nodes are removed from.</summary>
    public interface IBaseSelectTreeNodeViewModelsViewModel : ICollectionViewModel
    {
        IList<TreeNodeViewModel> ItemVMs { get; }

        ICommand RemoveCommand { get; }

        /// <summary>Adds the node picked in the drop-down's tree (SelectObjectsControl); its parameter is the node.</summary>
        ICommand AddCommand { get; }

        /// <summary>The list keeps the height of its toolbar instead of growing with its items.</summary>
        bool FixedSize { get; }
    }

    /// <summary>Find in a grid: the next, the previous or every item that matches, from the selected one.</summary>
    public interface IFindViewModel
    {
        IBaseViewModel Find(object selectedItem, IEnumerable items);

        IBaseViewModel FindPrevious(object selectedItem, IEnumerable items);

        IBaseViewModel FindAll(IEnumerable items);
    }

    /// <summary>A row that opens its properties on a double click.</summary>
    public interface IPropertiesCommand
    {
        ICommand PropertiesCommand { get; }
    }
}
