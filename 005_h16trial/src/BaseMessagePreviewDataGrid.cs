using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ServerManagerLibrary;

namespace ServerManager
{
  /// <summary>
  /// Data grid that toggles per-row message previews from the view model and keeps selection, group
  /// expansion and focus in sync when an item is selected in code.
  /// </summary>
  public class BaseMessagePreviewDataGrid : GroupByDataGrid
  {
    /// <summary>
    /// Item to scroll to once layout has run; cleared after a single use.
    /// </summary>
    private IBaseViewModel ItemToSelect;

    public BaseMessagePreviewDataGrid()
    {
      this.Loaded += new RoutedEventHandler(this.MyUserControl_Loaded);
      this.Unloaded += new RoutedEventHandler(this.MyUserControl_Unloaded);
      this.LayoutUpdated += new EventHandler(this.BaseMessagePreviewDataGrid_LayoutUpdated);
    }

    protected virtual void MyUserControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!(this.DataContext is ISelectedItemMessageViewModel context))
        {
          return;
        }

        // Hands the view model a callback so it can ask the grid to select the first or last row.
        context.SetFocus = SetFocus;
        // An overridden preview setting is left as is; otherwise the shared State value is
        // applied.
        if (!context.IsMessagePreviewOverridden && context.IsMessagePreviewSupported)
        {
          context.IsMessagePreviewEnabled = State.PreviewMessages;
        }

        this.PreviewMessage();
        // Subscribed on load and removed on unload, so a reloaded grid does not get duplicate
        // handlers.
        context.PropertyChanged += VM_PropertyChanged;
      }
      catch (Exception)
      {
        return;
      }
    }

    private void MyUserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!(this.DataContext is ISelectedItemMessageViewModel context))
        {
          return;
        }

        context.PropertyChanged -= VM_PropertyChanged;
      }
      catch (Exception)
      {
        return;
      }
    }

    protected virtual void VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      try
      {
        // Only changes to the preview flag matter here; every other property change is ignored.
        if (!(e.PropertyName == "IsMessagePreviewEnabled"))
        {
          return;
        }

        if (!(this.DataContext is ISelectedItemMessageViewModel context))
        {
          return;
        }

        if (!context.IsMessagePreviewSupported)
        {
          return;
        }

        PreviewMessage();
      }
      catch (Exception)
      {
        return;
      }
    }

    /// <summary>
    /// Selects the top or bottom item; does nothing on an empty grid or when that item is not a
    /// BaseViewModel.
    /// </summary>
    public void SetFocus(SelectPosition direction, bool focus)
    {
      if (this.Items.Count <= 0)
      {
        return;
      }

      BaseViewModel baseViewModel = default(BaseViewModel);
      switch (direction)
      {
        case SelectPosition.Top:
          baseViewModel = this.Items[0] as BaseViewModel;
          break;
        case SelectPosition.Bottom:
          baseViewModel = this.Items[Items.Count - 1] as BaseViewModel;
          break;
      }
      if (!(baseViewModel is null))
      {
        ICollectionViewModel dataContext = this.DataContext as ICollectionViewModel;
        if (!(dataContext is null))
        {
          dataContext.ClearSelectedItems();
          this.ClearSelectedItems();
          dataContext.SelectItem(baseViewModel);
          this._ScrollToView(baseViewModel, focus);
        }
      }
    }

    protected override void _ScrollToView(IBaseViewModel entryVM, bool focus = true)
    {
      if (!(entryVM is null))
      {
        this.ClearSelectedItems();
        // Collapsed groups that hold a selected item are expanded so the row can be reached.
        foreach (Expander child in UIUtil.GetChildrenOfType<Expander>(this))
        {
          if (child.DataContext is CollectionViewGroup dataContext && BaseMessagePreviewDataGrid.ItemIsSelected(dataContext))
          {
            child.IsExpanded = true;
          }
        }
        if (this.DataContext is ICollectionViewModel dataContext2)
        {
          // Detached while copying the view model's selection, so those additions do not fire the
          // selection handler back into the view model.
          this.SelectionChanged -= DataGrid_SelectionChanged;
          foreach (object selectedItem in dataContext2.SelectedItems)
          {
            this.SelectedItems.Add(selectedItem);
          }
          this.SelectionChanged += DataGrid_SelectionChanged;
        }
        this.ItemToSelect = entryVM;
        // UpdateLayout raises LayoutUpdated, and that is where the pending item is scrolled into
        // view.
        this.UpdateLayout();
        if (focus)
        {
          this.Focus();
          if (this.SelectedIndex < 0)
          {
            return;
          }
          // Deferred to Input priority so the row container exists before it takes keyboard focus;
          // SelectedIndex is checked again because it may have changed by then.
          this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
          {
            try
            {
              if (this.SelectedIndex < 0)
              {
                return;
              }
              if (this.ItemContainerGenerator.ContainerFromIndex(this.SelectedIndex) is DataGridRow dataGridRow)
              {
                Keyboard.Focus(dataGridRow);
                dataGridRow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
              }
            }
            catch (Exception)
            {
            }
          }));
        }
      }
    }

    private void BaseMessagePreviewDataGrid_LayoutUpdated(object sender, EventArgs e)
    {
      try
      {
        if (!(this.ItemToSelect is null))
        {
          // Scrolling waits for layout because ScrollIntoView depends on rows and groups that were
          // just expanded.
          base.ScrollIntoView(this.ItemToSelect);
          this.ItemToSelect = null;
        }
      }
      catch (Exception)
      {
        return;
      }
    }

    /// <summary>
    /// Searches nested groups recursively and returns true if any item at any depth is selected.
    /// </summary>
    private static bool ItemIsSelected(CollectionViewGroup value)
    {
      foreach (object item in value.Items)
      {
        if (item is BaseViewModel baseViewModel)
        {
          if (baseViewModel.IsSelected)
          {
            return true;
          }
        }
        else if (item is CollectionViewGroup collectionViewGroup && BaseMessagePreviewDataGrid.ItemIsSelected(collectionViewGroup))
        {
          return true;
        }
      }
      return false;
    }

    private void PreviewMessage()
    {
      if (!(this.DataContext is ISelectedItemMessageViewModel context))
      {
        return;
      }

      if (!context.IsMessagePreviewSupported)
      {
        return;
      }

      base.RowDetailsVisibilityMode = (context.IsMessagePreviewEnabled ? DataGridRowDetailsVisibilityMode.VisibleWhenSelected : DataGridRowDetailsVisibilityMode.Collapsed);
      // Saved to State, so grids loaded later start with the user's last preview choice.
      State.PreviewMessages = context.IsMessagePreviewEnabled;
    }
  }
}
