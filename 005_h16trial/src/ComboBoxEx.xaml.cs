using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ComboBoxEx.xaml
    /// </summary>
    public partial class ComboBoxEx : BaseComboBoxEx
    {
        protected override System.Windows.Controls.Primitives.Popup Popup => this.popup;
        protected override ListBox Lst => this.lst;

        SelectPolymorphicTypeViewModel VM;

        public ComboBoxEx()
        {
            InitializeComponent();
            // The width is measured again whenever AvailableItems is replaced, and the
            // subscription is removed on unload so a longer-lived view model does not keep this
            // control alive.
            this.Loaded += ComboBoxEx_Loaded; ;
            this.Unloaded += ComboBoxEx_Unloaded; ;
        }

        private void ComboBoxEx_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext is not SelectPolymorphicTypeViewModel vm) return;
                this.VM = vm;
                SetMinWidth();
                vm.PropertyChanged += Vm_PropertyChanged;
            }
            catch (Exception)
            {
            }
        }

        private void ComboBoxEx_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {                
                if (this.VM is not null) this.VM.PropertyChanged -= Vm_PropertyChanged;
            }
            catch (Exception)
            {
            }
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                if (this.VM is not null && e.PropertyName == nameof(SelectPolymorphicTypeViewModel.AvailableItems)) SetMinWidth();
            }
            catch (Exception)
            {
            }
        }

        private void Lst_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.lst.SelectedItem is PolymorphicTypeViewModel ptvm)
                {
                    if (this.DataContext is SelectPolymorphicTypeViewModel vm)
                    {
                        // Only a mouse-up on an item selects it and closes the popup; moving
                        // through the list with the keyboard only moves the highlight.
                        vm.SelectedId = ptvm.Id;
                        this.Popup.IsOpen = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Sizes the control to its widest item name in the TextBlock's font, plus 40 for padding
        /// and the chevron. For example, a widest text of 120.4 measures as 121, giving a MinWidth
        /// of 161. With no items, or with only empty names, MinWidth is left unchanged.
        /// </summary>
        private void SetMinWidth()
        {
            if (this.VM is null) return;
            int maxStringSize = 0;
            foreach (var m in this.VM.AvailableItems)
            {
                maxStringSize = Math.Max(maxStringSize, MeasureString(m.Name, this.txt));
            }
            if (maxStringSize > 0)
            {
                this.MinWidth = maxStringSize + 40;
            }
        }

        private int MeasureString(string value, TextBlock textBlock, double? maxWidth = null)
        {
            FormattedText formattedText = new FormattedText(value,
                                                            System.Globalization.CultureInfo.CurrentCulture,
                                                            FlowDirection.LeftToRight,
                                                            new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                                                            textBlock.FontSize,
                                                            Brushes.White,
                                                            new NumberSubstitution(),
                                                            1);

            if (maxWidth.HasValue)
                formattedText.MaxTextWidth = maxWidth.Value;
            // Truncating and adding one rounds up for non-integer widths, so the text is never
            // clipped by a fraction of a pixel.
            return (int)formattedText.Width + 1;
        }
    }
}
