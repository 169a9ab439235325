// TEMPORARY compile skeleton (branch wip only): the helper of this issue deletes this file and writes the real classes.
#pragma warning disable CS0067
using System.Windows;
using System.Windows.Controls;
using VelneVik.Models;
using VelneVik.Services;

namespace VelneVik.Views
{
    public class SetReminderWindow : Window
    {
        public SetReminderWindow(DateTime? time, ReminderType type, int repeatInterval, int? weeklyDay, int? monthlyDay, int? yearlyMonth, int? yearlyDay) { }
        public DateTime? SelectedTime { get; set; }
        public ReminderType ReminderType { get; set; }
        public int RepeatInterval { get; set; }
        public int? WeeklyDayOfWeek { get; set; }
        public int? MonthlyDay { get; set; }
        public int? YearlyMonth { get; set; }
        public int? YearlyDay { get; set; }
    }
}
