using System;
using System.Windows;
using VelneVik.Models;

namespace VelneVik.Views
{
    /// <summary>
    /// 未成年人警告：modal, shown by MainWindow.OnMinorDetected. Confirming means the operator
    /// took the warning, so the service does not auto-confirm that ID.
    /// </summary>
    public partial class WarningWindow : Window
    {
        private readonly AppConfig? _config;

        public WarningWindow(AppConfig? config)
        {
            InitializeComponent();
            _config = config;
            // 没有配置时无处保存"不再提醒"
            if (config == null) CheckSkip.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The skip switch is written only on confirm; MainWindow reads it right after the dialog
        /// returns and turns the reminder off in the settings.
        /// </summary>
        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            if (_config != null && CheckSkip.IsChecked == true)
                _config.SkipMinorWarning = true;
            DialogResult = true;
        }
    }
}
