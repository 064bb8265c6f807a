/*
 * Gives a grid of column definitions add, delete, move-up and move-down handlers, all working
 * through a ColumnsViewModelEx DataContext. Failures in any handler are caught and shown via
 * Commands.DisplayException, so the exception does not escape the handler.
 */
using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
	public partial class RegExColumnsDefinitionControl : System.Windows.Controls.UserControl
	{
		public RegExColumnsDefinitionControl()
		{
			this.InitializeComponent();
		}

		private void Add(object sender, RoutedEventArgs e)
		{
			try
			{
				if (DataContext is ColumnsViewModelEx columns)
				{
					columns.AddCommand.Execute(this);
					if (columns.SelectedItem is BaseViewModel model)
					{
						this.dataGrid.SetFocus(model);
					}
				}
			}
			catch (Exception ex)
			{
				Commands.DisplayException(ex);
			}
		}
		private void Delete(object sender, RoutedEventArgs e)
		{
			try
			{
				if (DataContext is ColumnsViewModelEx)
				{
					// Removal is delegated to the grid itself with a null event argument; the type
					// check only stops it when a different view model is bound.
					this.dataGrid.Delete(sender, null);
				}
			}
			catch (Exception ex)
			{
				Commands.DisplayException(ex);
			}
		}

		private void Up(object sender, RoutedEventArgs e)
		{
			try
			{
				// The row to move comes from the grid's selection, so with nothing selected the
				// click does nothing.
				if (this.dataGrid.SelectedItem is ColumnViewModel model)
				{
					if(DataContext is ColumnsViewModelEx columns)
					{
						columns.MoveUp(model);
						this.dataGrid.SetFocus(model);
					}
				}
			}
			catch(Exception ex)
			{
				Commands.DisplayException(ex);
			}
		}

		private void Down(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.dataGrid.SelectedItem is ColumnViewModel model)
				{
					if (DataContext is ColumnsViewModelEx columns)
					{
						columns.MoveDown(model);
						this.dataGrid.SetFocus(model);
					}
				}
			}
			catch (Exception ex)
			{
				Commands.DisplayException(ex);
			}
		}

	}
}
