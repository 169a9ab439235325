using System;

namespace VelneVik.Models
{
    /// <summary>
    /// 快捷启动项配置（单条快捷方式）
    /// </summary>
    public class QuickLaunchItem
    {
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// 显示名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 目标路径（exe/bat/lnk）
        /// </summary>
        public string TargetPath { get; set; } = string.Empty;

        /// <summary>
        /// 启动参数
        /// </summary>
        public string Arguments { get; set; } = string.Empty;

        /// <summary>
        /// 工作目录
        /// </summary>
        public string WorkingDirectory { get; set; } = string.Empty;

        /// <summary>
        /// 图标路径（.ico 文件）
        /// </summary>
        public string IconPath { get; set; } = string.Empty;

        /// <summary>
        /// 图标来源路径（点击“更改图标”时填入）
        /// 如果是 exe 或 dll，则从该文件动态加载并显示真实图标
        /// </summary>
        public string IconSource { get; set; } = string.Empty;

        /// <summary>
        /// 原始快捷方式 .lnk 文件的绝对路径（如果是通过快捷方式智能导入的，保留此路径以便后续原样完美启动）
        /// </summary>
        public string LinkPath { get; set; } = string.Empty;
    }
}
