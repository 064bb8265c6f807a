namespace ServerManager
{
    using ServerManagerLibrary;
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for MonitorDocView.xaml
    /// </summary>
    public partial class MonitorDocView : BaseDocumentView
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public MonitorDocView()
        {
            this.InitializeComponent();

            this.Loaded += this.Control_Loaded;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Detaching first makes this run once, even though Loaded fires again whenever the view is
        /// re-added to the visual tree.
        /// </summary>
        void Control_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= this.Control_Loaded;

            try
            {
                var vm = this.DataContext as ServerManagerLibrary.BaseViewModel;

                // The model is told it is ready only after the view has loaded and its data
                // context has been set.
                if (vm != null)
                    vm.InitializationComplete();
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
