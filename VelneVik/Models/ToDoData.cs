using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelneVik.Models
{
    // 根節點
    [XmlRoot("ToDoData")]
    public class ToDoData
    {
        // 待辦事項清單
        [XmlElement("Item")]
        public List<ToDoItem> Items { get; set; } = new List<ToDoItem>();
    }
}
