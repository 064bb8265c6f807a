using System;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.Logs;

namespace ServerManager
{
	/// <summary>
	/// Interaction logic for SelectTextLogFilterWindow.xaml
	/// </summary>
	public partial class SelectTextLogFilterWindow : Window
	{
		public TextLogViewerOptionsViewModel VM;

		public SelectTextLogFilterWindow(TextLogViewerOptionsViewModel vm)
		{
			this.InitializeComponent();

			this.VM = vm;
			DataContext = VM;
		}

		private void OK(object sender, RoutedEventArgs e)
		{
			try
			{
				// A failed save is reported, but the dialog still closes with a true result.
				pagingOptionsCtrl.Save();
			}
			catch (Exception ex)
			{
				Commands.DisplayException(ex);
			}

			DialogResult = true;
		}

		private void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
