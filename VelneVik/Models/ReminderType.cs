namespace VelneVik.Models
{
    /// <summary>
    /// 提醒重复方式。Once is the default of a new ToDoItem.
    /// </summary>
    public enum ReminderType
    {
        Once,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }
}
