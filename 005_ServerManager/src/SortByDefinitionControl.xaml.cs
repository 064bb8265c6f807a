/*
 * Backs a grid of sort-by definitions bound to a SortByDefinitionsViewModel, offering add, delete
 * and reorder handlers plus a bindable Text property. Each handler checks the DataContext type and
 * hands the change to the view model or the grid. It then puts focus back on the affected row and
 * reports any exception through Commands.DisplayException.
 */
using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
	public partial class SortByDefinitionControl : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Registered without metadata, so Text defaults to null until it is set by a binding, a
		/// style or code.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register
			(
			"Text",
			typeof(string),
			typeof(SortByDefinitionControl)
			);

		public SortByDefinitionControl()
		{
			this.InitializeComponent();
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			// The wrapper only calls GetValue and SetValue, so it and any binding share one stored
			// value.
			set { SetValue(TextProperty, value);  }
		}

		private void Add(object sender, RoutedEventArgs e)
		{
			try
			{
				if (DataContext is SortByDefinitionsViewModel sortBys)
				{
					sortBys.AddCommand.Execute(this);
					if (sortBys.SelectedItem is BaseViewModel model)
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
				if (DataContext is SortByDefinitionsViewModel)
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
				if (this.dataGrid.SelectedItem is SortByViewModel model)
				{
					if (DataContext is SortByDefinitionsViewModel sortBys)
					{
						sortBys.MoveUp(model);
						// Focus is set on the moved row at its new position.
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
				if (this.dataGrid.SelectedItem is SortByViewModel model)
				{
					if (DataContext is SortByDefinitionsViewModel sortBys)
					{
						sortBys.MoveDown(model);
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
