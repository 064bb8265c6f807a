/*
 * Turns a WPF CollectionViewGroup into a left margin, so that nested groups are indented. GetLevel
 * counts a group's ancestors by reading the non-public Parent property through reflection, one
 * step at a time, until it gets null. Convert gives a 25-unit left margin when that count is above
 * one and a zero margin otherwise. The converter only works one way.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace ServerManager
{
    public class CollectGroupViewMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A group with one ancestor keeps a zero margin; only groups with two or more
            // ancestors get the 25-unit indent.
            if (value is CollectionViewGroup collectionGroupView && GetLevel(collectionGroupView) > 1)
            {
                return new Thickness(25, 0, 0, 0);
            }

            return new Thickness(0, 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private int GetLevel(CollectionViewGroup collectionGroupView)
        {
            var level = 0;
            if (collectionGroupView != null)
            {
                var currentCollectionGroupView = collectionGroupView;
                // The assignment and the null test share one condition, so each parent that is
                // found adds one level. The loop also ends with level 0 when the Parent property
                // can't be found, because the helper then returns null.
                while ((currentCollectionGroupView = ReflectValueFromObj<CollectionViewGroup>(currentCollectionGroupView, "Parent", BindingFlags.Instance | BindingFlags.NonPublic)) != null)
                {
                    level++;
                }
            }
            return level;
        }

        private T ReflectValueFromObj<T>(object obj, string propertyName, BindingFlags bindingFlags)
        {
            if (obj == null)
                return default(T);

            var prop = obj.GetType().GetProperty(propertyName, bindingFlags);
            if (prop != null)
            {
                // The property value is cast straight to T, so it has to be a T or null.
                return (T)prop.GetValue(obj, null);
            }
            return default(T);
        }
    }

}
