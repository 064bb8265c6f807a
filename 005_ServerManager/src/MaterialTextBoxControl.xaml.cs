/*
 * Wraps an inner TextBox, txt, in a user control that exposes label, text, read-only and
 * numeric-only settings as dependency properties. It also passes keyboard focus to txt whenever
 * the control itself receives focus. The first focus is deferred through the dispatcher, and later
 * ones call Focus directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager;

/// <summary>
/// Interaction logic for MaterialTextBoxControl.xaml
/// </summary>
public partial class MaterialTextBoxControl : UserControl
{
    /// <summary>
    /// Records whether the deferred first-focus path has already run. It is set once and never
    /// cleared.
    /// </summary>
    bool initialized = false;

    public MaterialTextBoxControl()
    {
        InitializeComponent();

        GotFocus += MaterialTextBoxValidationControl_GotFocus;
    }

    private void MaterialTextBoxValidationControl_GotFocus(object sender, RoutedEventArgs e)
    {
        if (!initialized)
        {
            // Queuing the focus calls at Input priority lets them run after the current focus
            // change completes instead of inside this handler. The early return skips the direct
            // call on this first pass.
            initialized = true;

            // Hack: to put focus on embedded TextBox during tab car ousel scroll
           Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
           {
               txt.Focus();                
               Keyboard.Focus(txt);
           }));

          return;
        }

        // GotFocus bubbles, so this also runs when txt itself gains focus; focusing an already
        // focused element leaves focus where it is.
        txt.Focus();
    }


    public static readonly DependencyProperty LabelContentProperty = DependencyProperty.Register(
        nameof(LabelContent), typeof(string), typeof(MaterialTextBoxControl));

    public string LabelContent
    {
        get { return (string)GetValue(LabelContentProperty); }
        set { SetValue(LabelContentProperty, value); }
    }

    public static readonly DependencyProperty TextValueProperty = DependencyProperty.Register(
        nameof(TextValue), typeof(string), typeof(MaterialTextBoxControl));

    public string TextValue
    {
        get { return (string)GetValue(TextValueProperty); }
        set { SetValue(TextValueProperty, value); }
    }

    /// <summary>
    /// The field name differs from the registered name, and XAML and bindings refer to this
    /// property as IsReadOnly. Because no metadata is given, these bool properties default to false
    /// and the string ones to null.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyValueProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(MaterialTextBoxControl));

    public bool IsReadOnly
    {
        get { return (bool)GetValue(IsReadOnlyValueProperty); }
        set { SetValue(IsReadOnlyValueProperty, value); }
    }

    public static readonly DependencyProperty IsNumericValueProperty = DependencyProperty.Register(
        nameof(IsNumeric), typeof(bool), typeof(MaterialTextBoxControl));

    public bool IsNumeric
    {
        get { return (bool)GetValue(IsNumericValueProperty); }
        set { SetValue(IsNumericValueProperty, value); }
    }

    protected void OnPreviewNumericText(object sender, TextCompositionEventArgs e)
    {
        if (IsNumeric)
        {
            // Handled is set to the result of RegExUtil.HasNonDigit, so whether digits or non-digits
            // get dropped depends on what that method returns for e.Text. When IsNumeric is false,
            // Handled is left untouched.
            e.Handled = RegExUtil.HasNonDigit(e.Text);
        }
    }
}
