using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ComboBoxSelectFromListControl.xaml
    /// </summary>
    public partial class ComboBoxSelectFromListControl : BaseComboBoxEx
    {
        //
        // Constructor.
        //
        public ComboBoxSelectFromListControl()
        {
            this.InitializeComponent();
        }



        //
        // From base.
        //
        protected override Popup Popup
        {
            // The base class reaches the popup and list through these two overrides.
            get
            {
                return(this.popup);
            }
        }

        protected override ListBox Lst
        {
            get
            {
                return (this.lst);
            }
        }



        //
        // On left button up in the drop down list.
        //
        private void Lst_MouseLeftButtonUp( object sender, MouseButtonEventArgs e)
        {
            try
            {
                //
                // We have selected an available item.
                //
                if (lst.SelectedItem is BaseViewModel availItem)
                {
                    //
                    // Set the selected available item on underlying data context object.
                    //
                    if (base.DataContext is ISelectedAvailableItem selectedAvailableItem)
                    {
                        // Only a BaseViewModel selection reaching a data context that implements
                        // ISelectedAvailableItem is handed over; anything else leaves the popup
                        // open.
                        selectedAvailableItem.SelectedAvailableItem = availItem;

                        //
                        // Close the popup.
                        //
                        this.popup.IsOpen = false;
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are shown to the user rather than thrown out of the mouse event
                // handler.
                Commands.DisplayException(exc);
            }
        }
    }
}
