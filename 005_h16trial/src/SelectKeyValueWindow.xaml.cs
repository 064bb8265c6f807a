using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;


namespace ServerManager
{
  public partial class SelectKeyValueWindow : WindowBase
  {
    public string Key { get; set; }
    public string Value { get; set; }

    public SelectKeyValueWindow() : base(true)
    {
      InitializeComponent();
      LoadWindowState();
      DataContext = new SelectKeyValueViewModel();
      Loaded += SelectKeyValueWindow_Loaded;
    }

    private void SelectKeyValueWindow_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!(DataContext is SelectKeyValueViewModel vm))
          return;

        // An existing key takes precedence; when it matches, Value is ignored and no new entry is
        // added.
        if (!string.IsNullOrEmpty(Key))
        {
          foreach (var item in vm.ItemVMs)
          {
            if (item.Name == Key)
            {
              dataGrid.SetFocus(item);
              return;
            }
          }
        }

        if (!string.IsNullOrEmpty(Value))
        {
          // The new entry gets the next free key and is focused, so pressing OK at once returns
          // that key.
          KeyValueViewModel kvvm = new KeyValueViewModel(vm, new KeyValueModel { Name = KeyValueDictionary.GetNextAvailableKey(), Value = Value });
          vm.AddItem(kvvm);
          dataGrid.SetFocus(kvvm);
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    private void Add(object sender, RoutedEventArgs e)
    {
      try
      {
        if (DataContext is SelectKeyValueViewModel vm)
        {
          // The command is expected to select the item it adds; focus follows the selection so the
          // user can edit it straight away.
          vm.AddCommand.Execute(this);
          if (vm.SelectedItem is BaseViewModel nvm)
          {
            dataGrid.SetFocus(nvm);
          }
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    private void Delete(object sender, RoutedEventArgs e)
    {
      try
      {
        if (DataContext is SelectKeyValueViewModel vm)
        {
          dataGrid.Delete(sender, null);
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    private void OK(object sender, RoutedEventArgs e)
    {
      try
      {
        if (DataContext is SelectKeyValueViewModel vm)
        {
          // OK does not close the window itself; the dialog closes only after the save finishes,
          // and only when an item is selected.
          SaveAsync(vm).FireAndForget();
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    /// <summary>
    /// With no selection, the window stays open after the save so the user can pick an entry.
    /// </summary>
    async Task SaveAsync(SelectKeyValueViewModel vm)
    {
      await vm.SaveAsync();
      if (vm.SelectedItem != null)
      {
        base.DialogResult = true;
      }
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
      base.DialogResult = false;
    }
  }
}
