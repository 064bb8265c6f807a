using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for MetaDataTemplateControl.xaml
    /// </summary>
    public partial class MetaDataTemplateControl : UserControl
    {
        /// <summary>
        /// No default is given, so the value starts as false.
        /// </summary>
        public static readonly DependencyProperty DisplayEditCommandProperty = DependencyProperty.Register("DisplayEditCommand", typeof(bool), typeof(MetaDataTemplateControl));

        public bool DisplayEditCommand
        {
            get => (bool)GetValue(DisplayEditCommandProperty);
            set => SetValue(DisplayEditCommandProperty, value);
        }

        public MetaDataTemplateControl()       
        {
            InitializeComponent();

            DataContextChanged += MetaDataTemplateControl_DataContextChanged;
        }

        /// <summary>
        /// Writes the new data context to the console each time it changes.
        /// </summary>
        private void MetaDataTemplateControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine(DataContext);
        }
    }
}
