using VelneVik.Models;
using VelneVik.Services;
using Xunit;

namespace VelneVik.Tests;

public class WidgetDataManagerTests
{
    [Fact]
    public void Notes_and_quick_launch_saved_as_the_widget_does_load_back_with_their_reminders()
    {
        // WidgetDataManager writes beside the test assembly; whatever is there is put back afterwards.
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WidgetData");
        var files = new[] { "ToDo.xml", "QuickLaunch.xml" }.Select(f => Path.Combine(dir, f)).ToArray();
        // The current bytes are kept. Null marks a missing file, which the finally block deletes
        // again.
        var saved = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
        try
        {
            var weekly = new ToDoItem
            {
                Content = "每周例会", RemindTime = new DateTime(2030, 3, 4, 9, 30, 0),
                ReminderType = ReminderType.Weekly, RepeatInterval = 2, WeeklyDayOfWeek = 1
            };
            var yearly = new ToDoItem
            {
                Content = "年检", RemindTime = new DateTime(2030, 2, 28, 8, 0, 0),
                ReminderType = ReminderType.Yearly, YearlyMonth = 2, YearlyDay = 29
            };
            // An item without a reminder checks the defaults: no time, Once, interval 1.
            var plain = new ToDoItem { Content = "买水", IsCompleted = true };
            var launch = new QuickLaunchItem { Name = "记事本", TargetPath = @"C:\Windows\notepad.exe", Arguments = "/a" };

            var manager = new WidgetDataManager();
            manager.SaveQuickLaunch(new QuickLaunchData { Items = new List<QuickLaunchItem> { launch } });
            manager.SaveToDo(new ToDoData { Items = new List<ToDoItem> { weekly, yearly, plain } });

            // A second manager, so loading reads the files and not anything held by the first.
            var fresh = new WidgetDataManager();
            var ql = Assert.Single(fresh.LoadQuickLaunch().Items);
            Assert.Equal((launch.Id, "记事本", @"C:\Windows\notepad.exe", "/a"), (ql.Id, ql.Name, ql.TargetPath, ql.Arguments));

            var todo = fresh.LoadToDo().Items;
            // Items come back in saved order with their Ids.
            Assert.Equal(new[] { weekly.Id, yearly.Id, plain.Id }, todo.Select(t => t.Id));
            // Fields never set, such as MonthlyDay, stay null.
            Assert.Equal((weekly.RemindTime, ReminderType.Weekly, 2, (int?)1, (int?)null),
                (todo[0].RemindTime, todo[0].ReminderType, todo[0].RepeatInterval, todo[0].WeeklyDayOfWeek, todo[0].MonthlyDay));
            Assert.Equal((ReminderType.Yearly, (int?)2, (int?)29, (int?)null),
                (todo[1].ReminderType, todo[1].YearlyMonth, todo[1].YearlyDay, todo[1].WeeklyDayOfWeek));
            Assert.Equal(("买水", true, (DateTime?)null, ReminderType.Once, 1),
                (todo[2].Content, todo[2].IsCompleted, todo[2].RemindTime, todo[2].ReminderType, todo[2].RepeatInterval));
        }
        finally
        {
            for (int i = 0; i < files.Length; i++)
            {
                if (saved[i] != null) File.WriteAllBytes(files[i], saved[i]!);
                else File.Delete(files[i]);
            }
        }
    }
}
