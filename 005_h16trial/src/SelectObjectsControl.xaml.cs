using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ServerManagerLibrary;

namespace ServerManager
{
  /// <summary>
  /// Select Objects Control
  /// </summary>
  public partial class SelectObjectsControl : BaseDropDownControl
  {
    protected override SelectedListDataGrid DataGrid => dg;
    protected override TreeView TreeView => tvw;
    protected override Popup Popup => popup;
    protected override RowDefinitionEx ListBoxRow => listBoxRow;

    public static readonly DependencyProperty FixedSizeProperty = DependencyProperty.Register("FixedSize", typeof(bool), typeof(SelectObjectsControl), new PropertyMetadata(false));

    /// <summary>
    /// SelectObjectsControl cTor
    /// </summary>
    public SelectObjectsControl()
    {
      InitializeComponent();
      Loaded += Control_Loaded;
      popup.Closed += Popup_Closed;
    }

    void Control_Loaded(object sender, RoutedEventArgs e)
    {
      // Unsubscribing means the view model's FixedSize is copied only on the first load, not on
      // later reloads.
      Loaded -= Control_Loaded;
      if (DataContext is IBaseSelectTreeNodeViewModelsViewModel tnavm) {
        // The compare skips the setter, and with it the row resize, when the value already
        // matches.
        if (FixedSize != tnavm.FixedSize) {
          FixedSize = tnavm.FixedSize;
        }
      }
    }

    /// <summary>
    /// Fixed size
    /// </summary>
    public bool FixedSize
    {
      get => (bool)GetValue(FixedSizeProperty);
      set
      {
        // The row height is set only when the value becomes true; setting it back to false leaves
        // the pixel height in place.
        SetValue(FixedSizeProperty, value);
        if (value) {
          // The list row is pinned to the toolbar height plus one pixel, so a 120-pixel toolbar
          // gives a 121-pixel row.
          listBoxRow.Height = new GridLength(verticalToolbar.ActualHeight + 1, GridUnitType.Pixel);
        }
      }
    }
  }
}
