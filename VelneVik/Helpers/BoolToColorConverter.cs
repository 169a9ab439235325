using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace VelneVik.Helpers
{
    /// <summary>
    /// 布尔转颜色转换器（当勾选完成时显示灰色，当未完成时显示白色）
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        /// <summary>
        /// Brushes belong to each converter instance and can be replaced from XAML.
        /// </summary>
        public Brush TrueColor { get; set; } = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // slate-400
        public Brush FalseColor { get; set; } = new SolidColorBrush(Colors.White);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-bool values get FalseColor.
            if (value is bool isTrue && isTrue)
            {
                return TrueColor;
            }
            return FalseColor;
        }

        /// <summary>
        /// One-way only. Two-way bindings throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
