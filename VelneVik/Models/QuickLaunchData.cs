using System.Collections.Generic;
using System.Xml.Serialization;

namespace VelneVik.Models
{
    // 根節點
    [XmlRoot("QuickLaunchData")]
    public class QuickLaunchData
    {
        // 快捷啟動項目清單
        [XmlElement("Item")]
        public List<QuickLaunchItem> Items { get; set; } = new List<QuickLaunchItem>();
    }
}
