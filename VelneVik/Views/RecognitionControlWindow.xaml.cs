using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelneVik.Services;

namespace VelneVik.Views
{
    /// <summary>
    /// 识别控制面板：the operator's small panel shown while the recognition dialog is open. It
    /// does not take focus when shown, so the operator keeps typing in the host's dialog.
    /// </summary>
    public partial class RecognitionControlWindow : Window
    {
        private readonly RenZiXingService? _service;

        public RecognitionControlWindow(RenZiXingService? service)
        {
            InitializeComponent();
            _service = service;
            BtnPause.IsEnabled = service != null;
            // SizeToContent has set the height by Loaded, so the panel can sit in the work
            // area's bottom-right corner.
            Loaded += (s, e) =>
            {
                Left = SystemParameters.WorkArea.Right - ActualWidth - 20;
                Top = SystemParameters.WorkArea.Bottom - ActualHeight - 20;
            };
            UpdateStatus();
        }

        /// <summary>
        /// Also called by MainWindow when the service ends a pause by itself.
        /// </summary>
        public void UpdateStatus()
        {
            bool paused = _service?.IsPaused == true;
            TxtStatus.Text = paused ? "已暂停" : "自动处理中";
            TxtStatus.SetResourceReference(TextBlock.ForegroundProperty, paused ? "TextGold" : "ColorCyan");
            BtnPause.Content = paused ? "恢复" : "暂停";
        }

        private void OnPauseClick(object sender, RoutedEventArgs e)
        {
            if (_service == null) return;
            if (_service.IsPaused) _service.Resume();
            else _service.Pause();
            UpdateStatus();
        }

        private void OnSoftKeyboardClick(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.ToggleSoftKeyboard();
        }

        private void OnPanelDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
