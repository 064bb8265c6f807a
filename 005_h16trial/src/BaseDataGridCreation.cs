namespace ServerManager {
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;
    using System.Windows.Data;
    using ServerManagerLibrary;

    public abstract partial class BaseDataGrid {
        #region Column Creation
        /// <summary>
        /// Builds a read-only text column. Sorting uses Values[i], so i must match the position of
        /// this column's value in each row's Values.
        /// </summary>
        public void AddTextColumn(string text, string style, Binding displayValueBinding, int i, ListSortDirection? sortDirection) {
            var cellTemplate = new DataTemplate();

            var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
            textBlockFactory.SetBinding(TextBlock.TextProperty, displayValueBinding);
            textBlockFactory.SetValue(TextBlock.StyleProperty, this.FindResource(style));
            cellTemplate.VisualTree = textBlockFactory;

            // The sort path names the Values property through nameof, so renaming that property
            // keeps the path in step.
            var column = new DataGridTemplateColumn {
                Header = text,
                SortMemberPath = $"{nameof(BaseViewModel.Values)}[{i}]",
                SortDirection = sortDirection,
                CellTemplate = cellTemplate
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// The header shows the filter view model through a combo box template. The cell uses a
        /// shared name template, so neither i nor a binding is used here; sorting follows the
        /// sortMemberPath the caller passes.
        /// </summary>
        public void AddEditableTextColumnWithFilter(ColumnFilterViewModel vm, string sortMemberPath, int i, ListSortDirection? sortDirection) {
            var cellTemplate = (DataTemplate)FindResource("DataRowNameCellTemplate");
            var headerTemplate = (DataTemplate)FindResource("HeaderFilterComboBoxTemplate");

            var column = new DataGridTemplateColumn {
                Header = vm,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate,
                SortMemberPath = sortMemberPath,
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }


        /// <summary>
        /// Same as AddTextColumn, but the header carries a filter view model rendered by the filter
        /// combo box template.
        /// </summary>
        public void AddTextColumnWithFilter(ColumnFilterViewModel vm, string style, Binding displayValueBinding, int i, ListSortDirection? sortDirection) {
            var cellTemplate = new DataTemplate();
            var headerTemplate = (DataTemplate)FindResource("HeaderFilterComboBoxTemplate");

            var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
            textBlockFactory.SetBinding(TextBlock.TextProperty, displayValueBinding);
            textBlockFactory.SetValue(TextBlock.StyleProperty, this.FindResource(style));
            cellTemplate.VisualTree = textBlockFactory;

            var column = new DataGridTemplateColumn {
                Header = vm,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate,
                SortMemberPath = $"{nameof(BaseViewModel.Values)}[{i}]",
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// Header and cell come from XAML resources. FindResource throws when a key is missing, so
        /// these keys must exist in scope.
        /// </summary>
        public void AddLevelColumn(int i, ListSortDirection? sortDirection) {
            var headerTemplate = (DataTemplate)this.FindResource("DataRowLevelHeaderTemplate");
            var cellTemplate = (DataTemplate)this.FindResource("DataRowLevelCellTemplate");

            var column = new DataGridTemplateColumn {
                Header = ServerManagerLibrary.Resources.LEVEL_IMAGE,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate,
                SortMemberPath = $"{nameof(BaseViewModel.Values)}[{i}]",
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }

        public void AddEditableLevelColumn(int i, ListSortDirection? sortDirection) {
            var headerTemplate = (DataTemplate)this.FindResource("DataRowLevelHeaderTemplate");
            var cellTemplate = (DataTemplate)this.FindResource("DataRowEditableLevelCellTemplate");

            var column = new DataGridTemplateColumn {
                Header = ServerManagerLibrary.Resources.LEVEL_IMAGE,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate,
                SortMemberPath = $"{nameof(BaseViewModel.Values)}[{i}]",
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }

        public void AddFlagColumn(int i, ListSortDirection? sortDirection) {
            var headerTemplate = (DataTemplate)this.FindResource("DataRowFlagHeaderTemplate");
            var cellTemplate = (DataTemplate)this.FindResource("DataRowFlagCellTemplate");

            var column = new DataGridTemplateColumn {
                Header = ServerManagerLibrary.Resources.FLAG,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate,
                SortMemberPath = $"{nameof(BaseViewModel.Values)}[{i}]",
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// Sorts on the row's IsRunning property directly rather than on a Values index.
        /// </summary>
        public void AddIsRunningColumn(int i, ListSortDirection? sortDirection) {
            var headerTemplate = (DataTemplate)this.FindResource("DataRowRunningHeaderTemplate");
            var cellTemplate = (DataTemplate)this.FindResource("DataGridIsRunningCellTemplate");

            var column = new DataGridTemplateColumn {
                Header = ServerManagerLibrary.Resources.RUNNING,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate,
                SortMemberPath = "IsRunning",
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// Sorts on GaugeValue, so every row shown in this grid needs that property for sorting to
        /// work.
        /// </summary>
        public void AddGaugeColumn(string name, ListSortDirection? sortDirection) {
            var cellTemplate = (DataTemplate)this.FindResource("DataGridGaugeCellTemplate");

            var column = new DataGridTemplateColumn {
                Header = name,
                SortMemberPath = "GaugeValue",
                SortDirection = sortDirection,
                CellTemplate = cellTemplate
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// The binding sets the combo box's DataContext, not a text value, so it must point at an
        /// object the combo box style can bind to.
        /// </summary>
        public void AddComboBoxColumn(string text, Binding displayValueBinding, int i, ListSortDirection? sortDirection) {
            var cellTemplate = new DataTemplate();

            var comboBoxFactory = new FrameworkElementFactory(typeof(ComboBoxEx));
            comboBoxFactory.SetBinding(FrameworkElement.DataContextProperty, displayValueBinding);
            comboBoxFactory.SetValue(ComboBoxEx.StyleProperty, this.FindResource("ComboBoxExStretchStyle"));
            cellTemplate.VisualTree = comboBoxFactory;

            var column = new DataGridTemplateColumn {
                Header = text,
                CellTemplate = cellTemplate,
                SortMemberPath = $"{nameof(BaseViewModel.Values)}[{i}]",
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// Combo box cells as above, with a filter combo box in the header.
        /// </summary>
        public void AddComboBoxColumnWithFilter(ColumnFilterViewModel vm, Binding displayValueBinding, int i, ListSortDirection? sortDirection) {
            var cellTemplate = new DataTemplate();
            var headerTemplate = (DataTemplate)this.FindResource("HeaderFilterComboBoxTemplate");

            var comboBoxFactory = new FrameworkElementFactory(typeof(ComboBoxEx));
            comboBoxFactory.SetBinding(FrameworkElement.DataContextProperty, displayValueBinding);
            comboBoxFactory.SetValue(ComboBoxEx.StyleProperty, this.FindResource("ComboBoxExStretchStyle"));
            cellTemplate.VisualTree = comboBoxFactory;

            var column = new DataGridTemplateColumn {
                Header = vm,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate,
                SortMemberPath = $"{nameof(BaseViewModel.Values)}[{i}]",
                SortDirection = sortDirection
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// No sort path is set, so this column cannot be sorted.
        /// </summary>
        public void AddRowDetailsColumn() {
            var headerTemplate = (DataTemplate)this.FindResource("DataColumnCommentsHeaderTemplate");
            var cellTemplate = (DataTemplate)this.FindResource("DataRowCommentsHeaderTemplate");

            var column = new DataGridTemplateColumn {
                Header = ServerManagerLibrary.Resources.COMMENTS,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate
            };
            this.Columns.Add(column);
        }

        /// <summary>
        /// The header text is the comments resource, the same one the comments column uses; the
        /// visible header comes from the properties header template.
        /// </summary>
        public void AddPropertiesColumn() {
            var headerTemplate = (DataTemplate)this.FindResource("DataColumnPropertiesHeaderTemplate");
            var cellTemplate = (DataTemplate)this.FindResource("DataRowPropertiesHeaderTemplate");

            var column = new DataGridTemplateColumn {
                Header = ServerManagerLibrary.Resources.COMMENTS,
                HeaderTemplate = headerTemplate,
                CellTemplate = cellTemplate
            };
            this.Columns.Add(column);
        }
        #endregion
    }
}
