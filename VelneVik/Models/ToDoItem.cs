using System;
using System.Text.Json.Serialization;

namespace VelneVik.Models
{
    /// <summary>
    /// 便签任务项模型
    /// </summary>
    public class ToDoItem
    {
        /// <summary>
        /// Each new instance gets a fresh GUID. XML deserialization replaces it with the stored
        /// Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Content { get; set; } = string.Empty;
        public bool IsCompleted { get; set; } = false;
        public DateTime? RemindTime { get; set; } = null; // 提醒时间点
        public string ContentColor { get; set; } = string.Empty; // 标签或文字颜色
        /// <summary>
        /// Local time at creation. A deserialized item keeps its stored value.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public bool HasReminded { get; set; } = false; // 是否已经进行过提醒
        
        // --- 循环与重复提醒功能字段 ---
        public ReminderType ReminderType { get; set; }
        public int RepeatInterval { get; set; } = 1;
        /// <summary>
        /// The numbering matches System.DayOfWeek, so a cast maps it directly.
        /// </summary>
        public int? WeeklyDayOfWeek { get; set; } = null; // 0=周日, 1=周一, 2=周二, ..., 6=周六
        public int? MonthlyDay { get; set; } = null;      // 1-31
        public int? YearlyMonth { get; set; } = null;     // 1-12
        public int? YearlyDay { get; set; } = null;       // 1-31
    }
}
