using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

using TypeConverter = System.ComponentModel.TypeConverter;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace ServerManager;

/// <summary>
/// Interaction logic for DesktopActionPropertiesControl.xaml
/// </summary>
public partial class DesktopActionPropertiesControl : BaseUserControl
{
    public DesktopActionPropertiesControl()
    {
        InitializeComponent();
        Loaded += DesktopActionPropertiesControl_Loaded;
    }

    /// <summary>
    /// Restores the saved font and colours onto the message box when the control loads, so the
    /// preview matches the stored settings. Returns without change when DataContext is not a
    /// DesktopActionViewModel.
    /// </summary>
    private void DesktopActionPropertiesControl_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not DesktopActionViewModel vm)
            {
                return;
            }

            // Font
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(System.Drawing.Font));

            if(string.IsNullOrEmpty(vm.Model.Font) == false)
            {
                // Culture 1033 is fixed so that decimal separators and the font-size format read
                // back the same on any machine locale as when saved.
                System.Drawing.Font font = (System.Drawing.Font)converter.ConvertFromString(null, new CultureInfo(1033), vm.Model.Font);
                SetFont(txtMessage, font);
            }

            // An empty colour is skipped and the XAML default brush stays in place; a malformed
            // one throws and is shown by the catch below.
            if(string.IsNullOrEmpty(vm.ForegroundColor) == false)
            {
                SetForegroundColor(txtMessage, vm.ForegroundColor);
            }
            
            if(string.IsNullOrEmpty(vm.BackgroundColor) == false)
            {
                SetBackgroundColor(txtMessage, vm.BackgroundColor);
            }
        }
        catch (Exception ex)
        {
            Commands.DisplayException(ex);
        }
    }

    /// <summary>
    /// Insert title variable
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void InsertTitleVariable(object sender, RoutedEventArgs e)
    {
        // Parse, dialog and brush errors are reported to the user instead of escaping the click
        // handler.
        try
        {
            SelectTagUtil.Set(this, txtTitle);
        }
        catch (Exception ex)
        {
            Commands.DisplayException(ex);
        }
    }

    /// <summary>
    /// Insert message variable
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void InsertMessageVariable(object sender, RoutedEventArgs e)
    {
        try
        {
            SelectTagUtil.Set(this, txtMessage);
        }
        catch (Exception ex)
        {
            Commands.DisplayException(ex);
        }
    }

    /// <summary>
    /// Set Font
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Font(object sender, RoutedEventArgs e)
    {
        try
        {
            if(DataContext is not DesktopActionViewModel vm)
            {
                return;
            }

            // Must match the culture used in the Loaded handler, or a saved font string may not
            // parse back.
            CultureInfo culture = new CultureInfo(1033);
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(System.Drawing.Font));

            System.Windows.Forms.FontDialog dialog = new System.Windows.Forms.FontDialog();
            if(string.IsNullOrEmpty(vm.Model.Font) == false)
            {
                dialog.Font = (System.Drawing.Font)converter.ConvertFromString(null, culture, vm.Model.Font);
            }

            // Model and preview change only on OK; Cancel keeps the prior font.
            if(System.Windows.Forms.DialogResult.OK == dialog.ShowDialog())
            {
                // The model is written before the preview so a failure in SetFont still leaves the
                // chosen font saved.
                vm.Model.Font = converter.ConvertToString(null, culture, dialog.Font);
                SetFont(txtMessage, dialog.Font);
            }
        }
        catch (Exception ex)
        {
            Commands.DisplayException(ex);
        }
    }

    /// <summary>
    /// Set foreground color
    /// </summary>
    private void ForegroundColor(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not DesktopActionViewModel vm)
            {
                return;
            }

            var dialog = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.ColorTranslator.FromHtml(vm.ForegroundColor)
            };

            if (System.Windows.Forms.DialogResult.OK == dialog.ShowDialog())
            {
                // ToHtml writes a known colour by name, otherwise as #RRGGBB, and BrushConverter
                // accepts both forms.
                vm.ForegroundColor = ColorTranslator.ToHtml(dialog.Color);
                SetForegroundColor(txtMessage, vm.ForegroundColor);
            }
        }
        catch (Exception ex)
        {
            Commands.DisplayException(ex);
        }
    }

    /// <summary>
    /// Set background color
    /// </summary>
    private void BackgroundColor(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not DesktopActionViewModel vm)
            {
                return;
            }

            var dialog = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.ColorTranslator.FromHtml(vm.BackgroundColor)
            };

            if (System.Windows.Forms.DialogResult.OK == dialog.ShowDialog())
            {
                vm.BackgroundColor = ColorTranslator.ToHtml(dialog.Color);
                SetBackgroundColor(txtMessage, vm.BackgroundColor);
            }
        }
        catch (Exception ex)
        {
            Commands.DisplayException(ex);
        }
    }

    /// <summary>
    /// Set font
    /// </summary>
    /// <param name="txt"></param>
    /// <param name="font"></param>
    private void SetFont(TextBox txt, System.Drawing.Font font)
    {
        txt.FontFamily = new System.Windows.Media.FontFamily(font.Name);
        txt.FontSize   = font.Size;

        if(font.Bold)
        {
            txt.FontWeight = FontWeights.Bold;
        }
        else
        {
            txt.FontWeight = FontWeights.Normal;
        }

        if(font.Italic)
        {
            txt.FontStyle = FontStyles.Italic;
        }
        else
        {
            txt.FontStyle = FontStyles.Normal;
        }
    }

    /// <summary>
    /// Set foreground color
    /// </summary>
    /// <param name="txt"></param>
    /// <param name="color"></param>
    private void SetForegroundColor(TextBox txt, string color)
    {
        // BrushConverter throws on null or unrecognised text; callers check for empty strings
        // before calling.
        txt.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(color);
    }

    /// <summary>
    /// Set background color
    /// </summary>
    /// <param name="txt"></param>
    /// <param name="color"></param>
    private void SetBackgroundColor(TextBox txt, string color)
    {
        txt.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(color);
    }
}
