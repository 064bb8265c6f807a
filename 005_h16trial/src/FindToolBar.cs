using System.Windows.Controls;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// The explorer's search bar: Enter selects the next node whose name starts with the typed
    /// text (ExplorerViewModel.FindNext).
    /// </summary>
    public class FindToolBar : ToolBar
    {
        private readonly TextBox txt = new TextBox { MinWidth = 150 };

        public FindToolBar()
        {
            Items.Add(txt);
            txt.KeyDown += Txt_KeyDown;
        }

        private void Txt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is ExplorerViewModel vm && !string.IsNullOrEmpty(txt.Text))
                e.Handled = vm.FindNext(txt.Text);
        }

        public void SetFocus()
        {
            txt.Focus();
            Keyboard.Focus(txt);
            txt.SelectAll();
        }
    }
}
