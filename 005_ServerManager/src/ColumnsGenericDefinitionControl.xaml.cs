/*
 * Handles add, delete and reorder events for a grid of column definitions whose DataContext is a
 * ColumnsViewModelEx. Each handler acts only when the DataContext has that type and, for moves,
 * when the grid's selected row is a ColumnViewModel. It then returns focus to the affected row.
 * Any exception is shown through Commands.DisplayException instead of propagating.
 */
using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
	public partial class ColumnsGenericDefinitionControl : System.Windows.Controls.UserControl
	{
		public ColumnsGenericDefinitionControl()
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
					// Focus goes to whatever the view model has selected after the add command
					// runs; if that selection is not a BaseViewModel, focus is left unchanged.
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
				if (this.dataGrid.SelectedItem is ColumnViewModel model)
				{
					if (DataContext is ColumnsViewModelEx columns)
					{
						columns.MoveUp(model);
						this.dataGrid.SetFocus(model);
					}
				}
			}
			catch (Exception ex)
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
