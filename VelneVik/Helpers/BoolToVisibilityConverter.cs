using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VelneVik.Helpers
{
    /// <summary>
    /// 布尔值转 Visibility 转换器
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, false or non-bool values collapse. Hidden is never returned, so no layout
            // space is kept.
            return value is bool isTrue && isTrue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
