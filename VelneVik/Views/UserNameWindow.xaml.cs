using System.Windows;

namespace VelneVik.Views
{
    /// <summary>
    /// 修改网吧名称的对话框。Cancel (button, Esc or close) leaves DialogResult unset, so the caller
    /// keeps the old name.
    /// </summary>
    public partial class UserNameWindow : Window
    {
        /// <summary>去掉首尾空白的名称，保存时才有效。</summary>
        public string UserName { get; private set; }

        public UserNameWindow(string userName, string? hint)
        {
            InitializeComponent();
            UserName = userName;
            TxtUserName.Text = userName;
            if (!string.IsNullOrWhiteSpace(hint))
            {
                TxtHint.Text = hint;
                TxtHint.Visibility = Visibility.Visible;
            }
            Loaded += (s, e) =>
            {
                TxtUserName.Focus();
                TxtUserName.SelectAll();
            };
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            UserName = TxtUserName.Text.Trim();
            DialogResult = true;
        }
    }
}
