using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VelneVik.Models
{
    /// <summary>
    /// INI 配置读写
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// CharSet.Unicode binds the wide-character APIs, so the Chinese section and key names are
        /// passed as UTF-16.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        private readonly string _path;
        /// <summary>
        /// Per-key read cache. Edits made to the file by anything else are not seen until Reload
        /// clears it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _cache = new();
        private static string CacheKey(string section, string key) => section + "|" + key;

        public AppConfig(string fileName)
        {
            // The path is rooted in the app base directory because the profile APIs look up a bare
            // file name in the Windows directory, not the current folder.
            _path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// The first read of a key caches whatever came back, including the default. A later Read
        /// with another default gets that first value until Reload or Write.
        /// </summary>
        public string Read(string section, string key, string defaultValue = "")
        {
            var cacheKey = CacheKey(section, key);
            if (_cache.TryGetValue(cacheKey, out var cached)) return cached;
            // Values longer than 8191 characters come back truncated, since one slot holds the
            // terminator.
            var sb = new StringBuilder(8192);
            GetPrivateProfileString(section, key, defaultValue, sb, 8192, _path);
            var value = sb.ToString();
            _cache[cacheKey] = value;
            return value;
        }

        public void Write(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, _path);
            // Later reads return the written value without another native call.
            _cache[CacheKey(section, key)] = value;
        }

        public void Reload()
        {
            // Nothing is written here. Each key is read from the file again on its next Read.
            _cache.Clear();
        }

        // --- [config] ---
        public bool UseCustomVoice { get => Read("config", "使用自定义语音", "") == "是"; set => Write("config", "使用自定义语音", value ? "是" : "否"); }
        /// <summary>
        /// Missing or non-numeric values read as 0, because TryParse leaves v at zero when it
        /// fails.
        /// </summary>
        public int PosTop { get { int.TryParse(Read("config", "位置顶边", ""), out var v); return v; } set => Write("config", "位置顶边", value.ToString()); }
        public int PosLeft { get { int.TryParse(Read("config", "位置左边", ""), out var v); return v; } set => Write("config", "位置左边", value.ToString()); }
        /// <summary>
        /// Flags are stored as 是/否. Here only 是 counts as true, so a missing key, 否 or any other
        /// text reads as false.
        /// </summary>
        public bool SkipMinorWarning { get => Read("config", "不再提醒未成年", "") == "是"; set => Write("config", "不再提醒未成年", value ? "是" : "否"); }
        public bool FaceSync { get => Read("config", "人脸同步", "") == "是"; set => Write("config", "人脸同步", value ? "是" : "否"); }
        /// <summary>
        /// Unlike the flags above, only an explicit 否 turns this off. A missing, empty or other
        /// value reads as true.
        /// </summary>
        public bool AdultVoice { get => Read("config", "语音提醒", "") != "否"; set => Write("config", "语音提醒", value ? "是" : "否"); }
        public bool AutoConfirm { get => Read("config", "自动确定", "") != "否"; set => Write("config", "自动确定", value ? "是" : "否"); }
        public bool MuteRenZiXingVoice { get => Read("config", "关闭任子行语音提醒", "") == "是"; set => Write("config", "关闭任子行语音提醒", value ? "是" : "否"); }
        public bool AutoMinimize { get => Read("config", "自动最小化", "") == "是"; set => Write("config", "自动最小化", value ? "是" : "否"); }
        public string ServerUrl { get => Read("config", "服务端地址", "https://admin.server.example"); set => Write("config", "服务端地址", value); }
        public bool AutoStart { get => Read("config", "开机自启", "") != "否"; set => Write("config", "开机自启", value ? "是" : "否"); }
        public bool StartMinimized { get => Read("config", "启动最小化", "") == "是"; set => Write("config", "启动最小化", value ? "是" : "否"); }
        public bool LockPosition { get => Read("config", "锁定位置", "") == "是"; set => Write("config", "锁定位置", value ? "是" : "否"); }
        public bool ShowDesktopWidget { get => Read("config", "开启桌面挂件", "") != "否"; set => Write("config", "开启桌面挂件", value ? "是" : "否"); }

        // --- 桌面挂件 [widget] ---
        public bool WidgetShowQuickLaunch { get => Read("widget", "显示快捷启动", "") != "否"; set => Write("widget", "显示快捷启动", value ? "是" : "否"); }
        public bool WidgetShowToDo { get => Read("widget", "显示便签", "") != "否"; set => Write("widget", "显示便签", value ? "是" : "否"); }
        public bool WidgetVoiceReminder { get => Read("widget", "语音定时提醒", "") != "否"; set => Write("widget", "语音定时提醒", value ? "是" : "否"); }
        public string WidgetTheme { get => Read("widget", "主题风格", "CloudWhite"); set => Write("widget", "主题风格", value); }
        public bool WidgetIsCollapsed { get => Read("widget", "是否折叠", "") == "是"; set => Write("widget", "是否折叠", value ? "是" : "否"); }
        /// <summary>
        /// -1 is returned when the key is missing or is not a number.
        /// </summary>
        public int WidgetPositionX { get { return int.TryParse(Read("widget", "位置X", "-1"), out var v) ? v : -1; } set => Write("widget", "位置X", value.ToString()); }
        public int WidgetPositionY { get { return int.TryParse(Read("widget", "位置Y", "-1"), out var v) ? v : -1; } set => Write("widget", "位置Y", value.ToString()); }

        // --- 工具条 [widget] ---
        public int WidgetQuickLaunchX { get { return int.TryParse(Read("widget", "快捷启动X", "-1"), out var v) ? v : -1; } set => Write("widget", "快捷启动X", value.ToString()); }
        public int WidgetQuickLaunchY { get { return int.TryParse(Read("widget", "快捷启动Y", "-1"), out var v) ? v : -1; } set => Write("widget", "快捷启动Y", value.ToString()); }
        public bool WidgetQuickLaunchCollapsed { get => Read("widget", "快捷启动折叠", "") == "是"; set => Write("widget", "快捷启动折叠", value ? "是" : "否"); }
        public bool WidgetQuickLaunchVisible { get => Read("widget", "快捷启动可见", "") != "否"; set => Write("widget", "快捷启动可见", value ? "是" : "否"); }
        public string WidgetQuickLaunchView { get => Read("widget", "快捷启动视图", "Icon"); set => Write("widget", "快捷启动视图", value); }
        /// <summary>
        /// The width falls back to 420 and the height to -1 when a value is unset or unparseable.
        /// </summary>
        public int WidgetQuickLaunchWidth { get { return int.TryParse(Read("widget", "快捷启动宽", "420"), out var v) ? v : 420; } set => Write("widget", "快捷启动宽", value.ToString()); }
        public int WidgetQuickLaunchHeight { get { return int.TryParse(Read("widget", "快捷启动高", "-1"), out var v) ? v : -1; } set => Write("widget", "快捷启动高", value.ToString()); }
        
        public int WidgetToDoX { get { return int.TryParse(Read("widget", "待办X", "-1"), out var v) ? v : -1; } set => Write("widget", "待办X", value.ToString()); }
        public int WidgetToDoY { get { return int.TryParse(Read("widget", "待办Y", "-1"), out var v) ? v : -1; } set => Write("widget", "待办Y", value.ToString()); }
        public bool WidgetToDoCollapsed { get => Read("widget", "待办折叠", "") == "是"; set => Write("widget", "待办折叠", value ? "是" : "否"); }
        public bool WidgetToDoVisible { get => Read("widget", "待办可见", "") != "否"; set => Write("widget", "待办可见", value ? "是" : "否"); }
        public int WidgetToDoWidth { get { return int.TryParse(Read("widget", "待办宽", "420"), out var v) ? v : 420; } set => Write("widget", "待办宽", value.ToString()); }
        public int WidgetToDoHeight { get { return int.TryParse(Read("widget", "待办高", "-1"), out var v) ? v : -1; } set => Write("widget", "待办高", value.ToString()); }
        
        public int WidgetFontSize { get { return int.TryParse(Read("widget", "字体大小", "14"), out var v) ? v : 14; } set => Write("widget", "字体大小", value.ToString()); }
        /// <summary>
        /// Clamped on read only: 5 reads as 10, 150 reads as 100, and text reads as 60. The setter
        /// stores the raw value.
        /// </summary>
        public int WidgetOpacity { get { return int.TryParse(Read("widget", "透明度", "60"), out var v) ? Math.Clamp(v, 10, 100) : 60; } set => Write("widget", "透明度", value.ToString()); }

        // --- 语音播报配置 ---
        public bool VoiceTotalSwitch { get => Read("config", "全_语音总开关", "") != "否"; set => Write("config", "全_语音总开关", value ? "是" : "否"); }
        
        public bool VoiceFirstCard { get => Read("config", "全_语音_首刷", "") != "否"; set => Write("config", "全_语音_首刷", value ? "是" : "否"); }
        public bool VoiceFirstCardCustom { get => Read("config", "全_语音_自_首刷", "") == "是"; set => Write("config", "全_语音_自_首刷", value ? "是" : "否"); }
        public string VoiceFirstCardText { get => Read("config", "全_语音_自_首刷提醒文本", "首次人脸识别需刷身份证激活"); set => Write("config", "全_语音_自_首刷提醒文本", value); }

        public bool VoiceIdError { get => Read("config", "全_语音_号码错误", "") != "否"; set => Write("config", "全_语音_号码错误", value ? "是" : "否"); }
        public bool VoiceIdErrorCustom { get => Read("config", "全_语音_自_号码错误", "") == "是"; set => Write("config", "全_语音_自_号码错误", value ? "是" : "否"); }
        public string VoiceIdErrorText { get => Read("config", "全_语音_自_号码错误文本", "号码输入有误，请重新输入"); set => Write("config", "全_语音_自_号码错误文本", value); }

        public bool VoiceComplete { get => Read("config", "全_语音_识别完成", "") != "否"; set => Write("config", "全_语音_识别完成", value ? "是" : "否"); }
        public bool VoiceCompleteCustom { get => Read("config", "全_语音_自_识别完成", "") == "是"; set => Write("config", "全_语音_自_识别完成", value ? "是" : "否"); }
        public string VoiceCompleteText { get => Read("config", "全_语音_自_识别完成文本", "识别完成"); set => Write("config", "全_语音_自_识别完成文本", value); }

        public bool VoiceCardReminder { get => Read("config", "全_语音_刷卡提醒", "") != "否"; set => Write("config", "全_语音_刷卡提醒", value ? "是" : "否"); }
        public bool VoiceCardReminderCustom { get => Read("config", "全_语音_自_刷卡提醒", "") == "是"; set => Write("config", "全_语音_自_刷卡提醒", value ? "是" : "否"); }
        public string VoiceCardReminderText { get => Read("config", "全_语音_自_刷卡提醒文本", "请注视摄像头后眨眼"); set => Write("config", "全_语音_自_刷卡提醒文本", value); }

        public bool VoiceInfoError { get => Read("config", "全_语音_信息错误", "") != "否"; set => Write("config", "全_语音_信息错误", value ? "是" : "否"); }
        public bool VoiceInfoErrorCustom { get => Read("config", "全_语音_自_信息错误", "") == "是"; set => Write("config", "全_语音_自_信息错误", value ? "是" : "否"); }
        public string VoiceInfoErrorText { get => Read("config", "全_语音_自_信息错误文本", "请输入完整信息后点击人脸比对"); set => Write("config", "全_语音_自_信息错误文本", value); }

        public bool VoiceMinorWarning { get => Read("config", "全_未成年提醒", "") != "否"; set => Write("config", "全_未成年提醒", value ? "是" : "否"); }
        /// <summary>
        /// This text has no per-scene custom flag. GetTextByScene uses it only when UseCustomVoice
        /// is on.
        /// </summary>
        public string VoiceMinorWarningText { get => Read("config", "全_语音_自_未成年提醒文本", "警告：检测到未成年人违规上机，请立即核对身份信息！"); set => Write("config", "全_语音_自_未成年提醒文本", value); }

        /// <summary>
        /// Picks the spoken text for a scene. UseCustomVoice forces the stored text for every
        /// scene; otherwise each scene's own custom flag decides. When custom is off, the built-in
        /// strings below are used, not the INI defaults.
        /// </summary>
        public string GetTextByScene(Services.VoiceScene scene)
        {
            bool custom = this.UseCustomVoice;
            string text = scene switch
            {
                Services.VoiceScene.FirstCard => (custom || this.VoiceFirstCardCustom) ? this.VoiceFirstCardText : "首次人脸识别需刷身份证激活",
                Services.VoiceScene.IdError => (custom || this.VoiceIdErrorCustom) ? this.VoiceIdErrorText : "号码输入有误，请重新输入",
                Services.VoiceScene.InfoError => (custom || this.VoiceInfoErrorCustom) ? this.VoiceInfoErrorText : "请输入完整信息或刷身份证激活",
                Services.VoiceScene.Complete => (custom || this.VoiceCompleteCustom) ? this.VoiceCompleteText : "识别完成",
                Services.VoiceScene.CardReminder => (custom || this.VoiceCardReminderCustom) ? this.VoiceCardReminderText : "请注视摄像头后眨眼",
                Services.VoiceScene.MinorWarning => custom ? this.VoiceMinorWarningText : "警告：检测到未成年人违规上机，请立即核对身份信息！",
                Services.VoiceScene.CardActivated => "卡已激活",
                _ => string.Empty
            };

            // A custom text saved as empty falls back to the built-in text. Scenes with no arm
            // above also end up here and get 卡已激活.
            if (string.IsNullOrEmpty(text))
            {
                return scene switch
                {
                    Services.VoiceScene.FirstCard => "首次人脸识别需刷身份证激活",
                    Services.VoiceScene.IdError => "号码输入有误，请重新输入",
                    Services.VoiceScene.InfoError => "请输入完整信息或刷身份证激活",
                    Services.VoiceScene.Complete => "识别完成",
                    Services.VoiceScene.CardReminder => "请注视摄像头后眨眼",
                    Services.VoiceScene.MinorWarning => "警告：检测到未成年人违规上机，请立即核对身份信息！",
                    _ => "卡已激活"
                };
            }

            return text;
        }
        public string VoiceName { get => Read("voice", "语音库", "zh-CN-XiaoxiaoNeural"); set => Write("voice", "语音库", value); }
        public int VoiceVolume { get { return int.TryParse(Read("voice", "音量", "80"), out var v) ? v : 80; } set => Write("voice", "音量", value.ToString()); }
        /// <summary>
        /// An unparseable rate reads as 0.
        /// </summary>
        public int VoiceRate { get { int.TryParse(Read("voice", "语速", "0"), out var v); return v; } set => Write("voice", "语速", value.ToString()); }

        // --- [display] ---
        public string DisplayMode { get => Read("display", "显示器模式", "扩展模式"); set => Write("display", "显示器模式", value); }
        public string WindowMode { get => Read("display", "窗口模式", "扩展模式单窗口"); set => Write("display", "窗口模式", value); }
        public bool UseWallpaper { get => Read("display", "使用墙纸", "") != "否"; set => Write("display", "使用墙纸", value ? "是" : "否"); }
        public bool ShowQRCode { get => Read("display", "显示二维码", "") == "是"; set => Write("display", "显示二维码", value ? "是" : "否"); }
        public int WallpaperDelay { get { return int.TryParse(Read("display", "壁纸延时", "180"), out var v) ? v : 180; } set => Write("display", "壁纸延时", value.ToString()); }
        public bool WallpaperMute { get => Read("display", "壁纸静音", "") != "否"; set => Write("display", "壁纸静音", value ? "是" : "否"); }
        public int WallpaperInterval { get { return int.TryParse(Read("display", "切换间隔", "10"), out var v) ? v : 10; } set => Write("display", "切换间隔", value.ToString()); }
        /// <summary>
        /// Null is stored as empty text.
        /// </summary>
        public string WallpaperSelectedFiles { get => Read("display", "已选壁纸", ""); set => Write("display", "已选壁纸", value ?? ""); }
        public string WallpaperStretch { get => Read("display", "画面显示方式", "Fill"); set => Write("display", "画面显示方式", value); }
        public string WallpaperTab { get => Read("display", "壁纸页面", "Static"); set => Write("display", "壁纸页面", value); }

        // --- [rzx] ---
        public string RzxMySqlConnectionString
        {
            get => Read("rzx", "MySQL连接串", "Server=127.0.0.1;Port=3308;User ID=root;Password=YOUR_PASSWORD;Database=netbar;Charset=gbk");
            set => Write("rzx", "MySQL连接串", value);
        }
        public string RzxAccessPassword { get => Read("rzx", "Access密码", "YOUR_ACCESS_PASSWORD"); set => Write("rzx", "Access密码", value); }
    }
}
