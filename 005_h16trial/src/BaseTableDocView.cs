using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using ServerManagerLibrary;

namespace ServerManager
{
  /// <summary>
  /// Document pane over a message-preview grid that also restores and saves the auto-advance
  /// preferences.
  /// </summary>
  public abstract class BaseTableDocView : BaseDocumentView
  {
    public abstract BaseMessagePreviewDataGrid DataGrid { get; }

    public BaseTableDocView()
    {
      InputBindings.Add(new KeyBinding { Command = new Command(FindNext), Key = Key.F3 });
      InputBindings.Add(new KeyBinding { Command = new Command(FindPrevious), Key = Key.F3, Modifiers = ModifierKeys.Shift });

      Loaded += BaseTableDocView_Loaded;
      Unloaded += BaseTableDocView_Unloaded;
    }

    /// <summary>
    /// Captured on load so the unload handler can still read the preferences if DataContext has
    /// changed by then.
    /// </summary>
    IBaseLogEntryPageCollectionDetailViewModel VM;
    /// <summary>
    /// Set only when this view filled in a preference from settings; views whose model already had
    /// values never write settings back.
    /// </summary>
    bool saveSettings;

    private void BaseTableDocView_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        if (DataContext is IBaseLogEntryPageCollectionDetailViewModel detailsVM)
        {
          VM = detailsVM;
          // A null value marks a model that has not been initialized yet, so the stored setting is
          // applied once and later loads keep the user's choice.
          if (!detailsVM.AutoAdvance.HasValue)
          {
            // first time loaded, use saved value
            detailsVM.AutoAdvance = Properties.Settings.Default.AutoAdvance;
            saveSettings = true;
          }
          if (!detailsVM.AutoAdvanceKeyboard.HasValue)
          {
            // first time loaded, use saved value
            detailsVM.AutoAdvanceKeyboard = Properties.Settings.Default.AutoAdvanceKeyboard;
            saveSettings = true;
          }
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    private void BaseTableDocView_Unloaded(object sender, RoutedEventArgs e)
    {
      try
      {
        // Saves the current values on unload, so a change the user made while the pane was open is
        // remembered for the next new pane.
        if (VM != null && saveSettings)
        {
          // A value cleared to null leaves the stored setting as it was.
          if (VM.AutoAdvance.HasValue)
            Properties.Settings.Default.AutoAdvance = VM.AutoAdvance.Value;

          if (VM.AutoAdvanceKeyboard.HasValue)
            Properties.Settings.Default.AutoAdvanceKeyboard = VM.AutoAdvanceKeyboard.Value;

          Properties.Settings.Default.Save();
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    protected void DisplayViewMenu(object sender, RoutedEventArgs e)
    {
      if (sender is System.Windows.Controls.Button button)
      {
        button.ContextMenu.IsEnabled = true;
        button.ContextMenu.PlacementTarget = sender as System.Windows.Controls.Button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
      }
    }

    protected void Copy(object sender, RoutedEventArgs e)
    {
      try
      {
        DataGrid.Copy(sender, e);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    protected void FindNext(object sender)
    {
      try
      {
        DataGrid.FindNext(sender, null);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    protected void FindPrevious(object sender)
    {
      try
      {
        DataGrid.FindPrevious(sender, null);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

  }
}
