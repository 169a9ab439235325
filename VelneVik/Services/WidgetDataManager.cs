/*
 * Stores quick-launch and to-do data as XML files in a WidgetData folder beside the application,
 * and reads Windows shortcut files through the WScript.Shell COM object. The constructor creates
 * the folder and its Icons subfolder and fixes both file paths, which every load and save then
 * uses. Loads return a new empty object when the file is missing or cannot be read, and saves
 * swallow write errors, so callers get no exception from storage.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Xml.Serialization;
using VelneVik.Models;

namespace VelneVik.Services
{
    public class WidgetDataManager
    {
        private readonly string _quickLaunchPath;
        private readonly string _toDoPath;
        private readonly string _iconsDir;

        public WidgetDataManager()
        {
            // Data sits under the application's base directory, so it is shared by every user
            // running this copy.
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WidgetData");
            if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);
            
            _iconsDir = Path.Combine(baseDir, "Icons");
            if (!Directory.Exists(_iconsDir)) Directory.CreateDirectory(_iconsDir);

            _quickLaunchPath = Path.Combine(baseDir, "QuickLaunch.xml");
            _toDoPath = Path.Combine(baseDir, "ToDo.xml");
        }

        public string IconsDirectory => _iconsDir;

        public QuickLaunchData LoadQuickLaunch()
        {
            if (!File.Exists(_quickLaunchPath)) return new QuickLaunchData();
            try
            {
                using var fs = new FileStream(_quickLaunchPath, FileMode.Open);
                var ser = new XmlSerializer(typeof(QuickLaunchData));
                return (QuickLaunchData)ser.Deserialize(fs)!;
            }
            catch
            {
                // A locked or malformed file yields empty data, and a later save replaces that
                // file.
                return new QuickLaunchData();
            }
        }

        public void SaveQuickLaunch(QuickLaunchData data)
        {
            try
            {
                // FileMode.Create truncates an existing file, so it ends up holding only the new
                // data.
                using var fs = new FileStream(_quickLaunchPath, FileMode.Create);
                var ser = new XmlSerializer(typeof(QuickLaunchData));
                ser.Serialize(fs, data);
            }
            catch (Exception) { }
        }

        public ToDoData LoadToDo()
        {
            if (!File.Exists(_toDoPath)) return new ToDoData();
            try
            {
                using var fs = new FileStream(_toDoPath, FileMode.Open);
                var ser = new XmlSerializer(typeof(ToDoData));
                return (ToDoData)ser.Deserialize(fs)!;
            }
            catch
            {
                return new ToDoData();
            }
        }

        public void SaveToDo(ToDoData data)
        {
            try
            {
                using var fs = new FileStream(_toDoPath, FileMode.Create);
                var ser = new XmlSerializer(typeof(ToDoData));
                ser.Serialize(fs, data);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the shortcut's target path and fills the out values from the shortcut; on any
        /// failure it returns shortcutPath itself with all three outs left empty.
        /// </summary>
        public string ResolveShortcut(string shortcutPath, out string arguments, out string workingDirectory, out string iconLocation)
        {
            arguments = "";
            workingDirectory = "";
            iconLocation = "";
            try
            {
                var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
                dynamic shellCom = shell!;
                var shortcutCom = shellCom.CreateShortcut(shortcutPath);
                string target = shortcutCom.TargetPath;
                
                // Fallback if the target path isn't found and is in the x86 folder
                if (!File.Exists(target) && target.Contains("Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "C:\Program Files (x86)\App\a.exe" becomes "C:\Program
                    // Files\App\a.exe", which is used only if that file exists.
                    string x64Fallback = target.Replace("Program Files (x86)", "Program Files", StringComparison.OrdinalIgnoreCase);
                    if (File.Exists(x64Fallback))
                    {
                        target = x64Fallback;
                    }
                }

                arguments = shortcutCom.Arguments;
                workingDirectory = shortcutCom.WorkingDirectory;
                string iconVal = shortcutCom.IconLocation ?? "";
                
                if (!string.IsNullOrWhiteSpace(iconVal))
                {
                    // IconLocation may end in ",index": "C:\x\app.exe,0" becomes "C:\x\app.exe",
                    // while a tail after the last comma that is not an integer is kept.
                    int comma = iconVal.LastIndexOf(',');
                    if (comma >= 0 && int.TryParse(iconVal.Substring(comma + 1).Trim(), out _))
                    {
                        iconVal = iconVal.Substring(0, comma).Trim();
                    }
                    iconLocation = iconVal.Trim();
                }
                
                return target;
            }
            catch
            {
                // A failure such as the COM object not being available falls back to the .lnk path
                // itself.
                return shortcutPath;
            }
        }
    }
}
