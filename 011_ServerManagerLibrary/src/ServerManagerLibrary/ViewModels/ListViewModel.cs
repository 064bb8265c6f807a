using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An ordered list a grid edits (column and sort-by definitions, string lists): add, remove (the grid's Delete), move
    /// up and down. Changed is called after every change, so that the owner writes the list back to its model.
    /// </summary>
    public abstract class ListViewModel<T> : BaseViewModel, IDeleteCollectionViewModel where T : BaseViewModel
    {
        private T selectedItem;

        protected ListViewModel()
        {
            AddCommand = new AsyncCommand(() =>
            {
                Add();
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        public ObservableCollection<T> ItemVMs { get; } = new ObservableCollection<T>();

        public T SelectedItem
        {
            get => selectedItem;
            set
            {
                selectedItem = value;
                NotifyPropertyChanged();
            }
        }

        public IList SelectedItems => ItemVMs.Where(i => i.IsSelected).Cast<object>().ToList();

        public ICommand AddCommand { get; }

        /// <summary>A new item, which Add appends and selects; null when there is nothing to add.</summary>
        protected abstract T CreateItem();

        /// <summary>Writes the list back to the model it edits.</summary>
        protected abstract void Changed();

        public T Add()
        {
            var item = CreateItem();
            if (item == null)
                return null;
            ItemVMs.Add(item);
            SelectedItem = item;
            Changed();
            return item;
        }

        public void MoveUp(T item) => Move(item, ItemVMs.IndexOf(item) - 1);

        public void MoveDown(T item) => Move(item, ItemVMs.IndexOf(item) + 1);

        public void MoveToTop(T item) => Move(item, 0);

        public void MoveToBottom(T item) => Move(item, ItemVMs.Count - 1);

        private void Move(T item, int index)
        {
            int from = ItemVMs.IndexOf(item);
            if (from < 0 || index < 0 || index >= ItemVMs.Count || index == from)
                return;
            ItemVMs.Move(from, index);
            Changed();
        }

        public int Count => ItemVMs.Count;

        public int IndexOf(IBaseViewModel item) => item is T t ? ItemVMs.IndexOf(t) : -1;

        public IBaseViewModel GetItem(int index) => ItemVMs[index];

        public void RemoveItem(object item)
        {
            if (item is T t && ItemVMs.Remove(t))
                Changed();
        }

        public void ClearSelectedItems()
        {
            foreach (var item in ItemVMs)
                item.IsSelected = false;
        }

        public void SelectItem(object item)
        {
            if (item is T t)
            {
                t.IsSelected = true;
                SelectedItem = t;
            }
        }
    }
}
