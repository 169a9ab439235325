using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using VelneVik.Helpers;
using VelneVik.Services;

namespace VelneVik.Views
{
    /// <summary>
    /// 自助端软键盘：a number pad for the ID field of the recognition dialog. The keys are posted
    /// straight to the dialog's edit box rather than sent as key strokes, so they land in the
    /// right field even when this window has been activated (MainWindow.ToggleSoftKeyboard calls
    /// Activate).
    /// </summary>
    public partial class SoftKeyboardWindow : Window
    {
        public SoftKeyboardWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            // 放在主屏工作区底部居中，尽量不挡住识别窗口
            Loaded += (s, e) =>
            {
                Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) / 2;
                Top = SystemParameters.WorkArea.Bottom - ActualHeight - 20;
            };
        }

        /// <summary>
        /// WS_EX_NOACTIVATE keeps a click on a key from taking the foreground away from the host's
        /// dialog.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }

        private void OnKeyClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string key }) return;
            try
            {
                var edit = FindTargetEdit();
                if (edit == IntPtr.Zero) return;
                switch (key)
                {
                    case "Back":
                        RenZiXingService.PostMessage(edit, WM_CHAR, (IntPtr)VK_BACK, IntPtr.Zero);
                        break;
                    case "Clear":
                        // 全选后退格，与手动清空的效果一致（会触发 EN_CHANGE）
                        RenZiXingService.PostMessage(edit, EM_SETSEL, IntPtr.Zero, (IntPtr)(-1));
                        RenZiXingService.PostMessage(edit, WM_CHAR, (IntPtr)VK_BACK, IntPtr.Zero);
                        break;
                    default:
                        RenZiXingService.PostMessage(edit, WM_CHAR, (IntPtr)key[0], IntPtr.Zero);
                        break;
                }
            }
            catch (Exception ex)
            {
                RuntimeDiagnostics.WriteException(ex);
            }
        }

        /// <summary>
        /// The host thread's focused control when it is an edit box of the dialog; otherwise the
        /// dialog's first visible edit box.
        /// </summary>
        private static IntPtr FindTargetEdit()
        {
            var dialog = Win32Helper.FindWindow(RenZiXingService.DialogClass, RenZiXingService.DialogTitle);
            if (dialog == IntPtr.Zero) return IntPtr.Zero;

            var edits = RenZiXingService.GetChildWindows(dialog, "Edit");
            var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
            uint threadId = RenZiXingService.GetWindowThreadProcessId(dialog, out _);
            if (GetGUIThreadInfo(threadId, ref info) && edits.Contains(info.hwndFocus))
                return info.hwndFocus;

            return edits.FirstOrDefault(RenZiXingService.IsWindowVisible);
        }

        private void OnTitleDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        // Win32 API declarations
        [StructLayout(LayoutKind.Sequential)]
        private struct GUITHREADINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public Win32Helper.RECT rcCaret;
        }

        [DllImport("user32.dll")]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO pgui);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint WM_CHAR = 0x0102;
        private const uint EM_SETSEL = 0x00B1;
        private const int VK_BACK = 0x08;
    }
}
