using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VelneVik.Helpers
{
    /// <summary>
    /// 空值转 Visibility 转换器
    /// </summary>
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only null collapses. Empty strings and all other values stay visible. One-way only.
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
