/*
 * A binding converter that looks up an application resource by the bound key, such as a style
 * name. A null value, or a key FindResource cannot resolve, returns UnsetValue, so the binding
 * falls back to its default. It converts one way only, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ServerManagerTrayIcon
{
    public class StringToResourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            try
            {
                return Application.Current.FindResource(value);
            }
            catch (Exception)
            {

            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
