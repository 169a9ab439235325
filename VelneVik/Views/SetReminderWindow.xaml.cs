using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VelneVik.Models;
using MessageBox = System.Windows.MessageBox;

namespace VelneVik.Views
{
    /// <summary>
    /// 便签提醒设置。On confirm the properties hold what the note stores: SelectedTime is the
    /// first time the reminder fires (DesktopWidget.CheckReminders fires once it has passed and
    /// then moves a repeating one on), and the day fields the chosen type does not use are null.
    /// </summary>
    public partial class SetReminderWindow : Window
    {
        public DateTime? SelectedTime { get; private set; }
        public ReminderType ReminderType { get; private set; }
        public int RepeatInterval { get; private set; }
        public int? WeeklyDayOfWeek { get; private set; }
        public int? MonthlyDay { get; private set; }
        public int? YearlyMonth { get; private set; }
        public int? YearlyDay { get; private set; }

        public SetReminderWindow(DateTime? time, ReminderType type, int repeatInterval, int? weeklyDay, int? monthlyDay, int? yearlyMonth, int? yearlyDay)
        {
            InitializeComponent();
            // 界面不设间隔：GetNextOccurrence 每次只前进一个周期，原值原样带回
            RepeatInterval = repeatInterval;

            // 索引即数值：星期 0=周日，与 ToDoItem.WeeklyDayOfWeek 一致
            WeekdayBox.ItemsSource = new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            MonthlyDayBox.ItemsSource = Enumerable.Range(1, 31).ToList();
            YearlyMonthBox.ItemsSource = Enumerable.Range(1, 12).ToList();
            YearlyDayBox.ItemsSource = Enumerable.Range(1, 31).ToList();

            // 没有提醒时默认 5 分钟后；未设置的日期字段取自提醒时间，与 GetReminderDisplayText 的取法相同
            DateTime initial = time ?? DateTime.Now.AddMinutes(5);
            ReminderDate.SelectedDate = initial.Date;
            TimeBox.Text = initial.ToString("HH:mm:ss");
            WeekdayBox.SelectedIndex = weeklyDay ?? (int)initial.DayOfWeek;
            MonthlyDayBox.SelectedIndex = (monthlyDay ?? initial.Day) - 1;
            YearlyMonthBox.SelectedIndex = (yearlyMonth ?? initial.Month) - 1;
            YearlyDayBox.SelectedIndex = (yearlyDay ?? initial.Day) - 1;

            switch (type)
            {
                case ReminderType.Daily: RadioDaily.IsChecked = true; break;
                case ReminderType.Weekly: RadioWeekly.IsChecked = true; break;
                case ReminderType.Monthly: RadioMonthly.IsChecked = true; break;
                case ReminderType.Yearly: RadioYearly.IsChecked = true; break;
                default: RadioOnce.IsChecked = true; break;
            }
            Loaded += (s, e) => { TimeBox.Focus(); TimeBox.SelectAll(); };
        }

        private ReminderType SelectedType =>
            RadioDaily.IsChecked == true ? ReminderType.Daily :
            RadioWeekly.IsChecked == true ? ReminderType.Weekly :
            RadioMonthly.IsChecked == true ? ReminderType.Monthly :
            RadioYearly.IsChecked == true ? ReminderType.Yearly : ReminderType.Once;

        /// <summary>
        /// Shows only the date row the chosen type uses; the time row is always shown.
        /// </summary>
        private void OnTypeChanged(object sender, RoutedEventArgs e)
        {
            ReminderType type = SelectedType;
            RowDate.Visibility = type == ReminderType.Once ? Visibility.Visible : Visibility.Collapsed;
            RowWeekly.Visibility = type == ReminderType.Weekly ? Visibility.Visible : Visibility.Collapsed;
            RowMonthly.Visibility = type == ReminderType.Monthly ? Visibility.Visible : Visibility.Collapsed;
            RowYearly.Visibility = type == ReminderType.Yearly ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            if (!TimeSpan.TryParseExact(TimeBox.Text.Trim(), new[] { @"h\:m\:s", @"h\:m" },
                    CultureInfo.InvariantCulture, out TimeSpan tod))
            {
                MessageBox.Show(this, "请输入有效的时间，例如 08:30:00", "设置提醒");
                return;
            }

            ReminderType type = SelectedType;
            DateTime now = DateTime.Now;
            DateTime first;
            switch (type)
            {
                case ReminderType.Daily:
                    first = now.Date + tod;
                    if (first <= now) first = first.AddDays(1);
                    break;

                case ReminderType.Weekly:
                    int daysAhead = ((WeekdayBox.SelectedIndex - (int)now.DayOfWeek) + 7) % 7;
                    first = now.Date.AddDays(daysAhead) + tod;
                    if (first <= now) first = first.AddDays(7);
                    break;

                case ReminderType.Monthly:
                    // 与 GetNextOccurrence 相同：超出月末的日期按月末算（31 日在 4 月为 30 日）
                    first = DayInMonth(now.Year, now.Month, MonthlyDayBox.SelectedIndex + 1) + tod;
                    if (first <= now)
                    {
                        DateTime nextMonth = now.Date.AddDays(1 - now.Day).AddMonths(1);
                        first = DayInMonth(nextMonth.Year, nextMonth.Month, MonthlyDayBox.SelectedIndex + 1) + tod;
                    }
                    break;

                case ReminderType.Yearly:
                    int month = YearlyMonthBox.SelectedIndex + 1;
                    int day = YearlyDayBox.SelectedIndex + 1;
                    // 超出月末的日期按月末算（2 月 29 日在平年为 28 日）
                    first = DayInMonth(now.Year, month, day) + tod;
                    if (first <= now) first = DayInMonth(now.Year + 1, month, day) + tod;
                    break;

                default:
                    if (ReminderDate.SelectedDate is not DateTime date)
                    {
                        MessageBox.Show(this, "请选择提醒日期", "设置提醒");
                        return;
                    }
                    // 单次提醒时间已过时，CheckReminders 在下一次检查时触发
                    first = date.Date + tod;
                    break;
            }

            SelectedTime = first;
            ReminderType = type;
            WeeklyDayOfWeek = type == ReminderType.Weekly ? WeekdayBox.SelectedIndex : null;
            MonthlyDay = type == ReminderType.Monthly ? MonthlyDayBox.SelectedIndex + 1 : null;
            YearlyMonth = type == ReminderType.Yearly ? YearlyMonthBox.SelectedIndex + 1 : null;
            YearlyDay = type == ReminderType.Yearly ? YearlyDayBox.SelectedIndex + 1 : null;
            DialogResult = true;
        }

        private static DateTime DayInMonth(int year, int month, int day) =>
            new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));

        private void OnWindowDrag(object sender, MouseButtonEventArgs e)
        {
            // 无标题栏：在空白处按住即可拖动；控件自己处理的按下不会到这里
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
