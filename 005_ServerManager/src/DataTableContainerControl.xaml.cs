/*
 * Code-behind that only loads the XAML-defined content of this BaseUserControl.
 */
using ServerManagerLibrary;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
	public partial class DataTableContainerControl : BaseUserControl
	{
		public DataTableContainerControl()
		{
			this.InitializeComponent();
		}
	}
}
