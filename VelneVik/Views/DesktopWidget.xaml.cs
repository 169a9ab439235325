using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using VelneVik.Models;
using VelneVik.Services;
using VelneVik.Helpers;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace VelneVik.Views
{
    public partial class DesktopWidget : Window
    {
        /// <summary>
        /// Read from the config on each access, so a new font size appears only when the cards are
        /// rebuilt by RefreshQuickLaunch or RefreshTodoList.
        /// </summary>
        private double WidgetFontSize => _config.WidgetFontSize;
        #region 主题色彩

        /// <summary>
        /// Each of these brush properties reads ThemeManager.Current on every access. Code that
        /// assigns a brush after a theme switch gets the new colour, but brushes already assigned
        /// to built elements stay as they were until OnThemeChanged or a list rebuild assigns them
        /// again.
        /// </summary>
        private SolidColorBrush _bgPanel => ThemeManager.Current.BgPanel;
        private SolidColorBrush _borderPanel => ThemeManager.Current.BorderPanel;
        private SolidColorBrush _bgCardInner => ThemeManager.Current.BgCardInner;
        private SolidColorBrush _bgCardInnerHover => ThemeManager.Current.BgCardInnerHover;
        private SolidColorBrush _borderCard => ThemeManager.Current.BorderCard;
        private SolidColorBrush _borderAccent => ThemeManager.Current.BorderAccent;
        private SolidColorBrush _bgAccent => ThemeManager.Current.BgAccent;
        private SolidColorBrush _bgAccentHover => ThemeManager.Current.BgAccentHover;
        private SolidColorBrush _accentLight => ThemeManager.Current.AccentLight;
        private SolidColorBrush _textPrimary => ThemeManager.Current.TextPrimary;
        private SolidColorBrush _textSecondary => ThemeManager.Current.TextSecondary;
        private SolidColorBrush _textMuted => ThemeManager.Current.TextMuted;
        private SolidColorBrush _textGold => ThemeManager.Current.TextGold;
        private SolidColorBrush _textIconMuted => ThemeManager.Current.TextIconMuted;
        private SolidColorBrush _colorRed => ThemeManager.Current.ColorRed;
        private SolidColorBrush _colorAccent => ThemeManager.Current.ColorAccent;
        private SolidColorBrush _btnHover => ThemeManager.Current.BtnHover;
        private SolidColorBrush _headerText => ThemeManager.Current.HeaderText;

        #endregion

        /// <summary>
        /// The widget writes panel coordinates, sizes, visibility, collapse flags and view mode
        /// straight into this shared object. This class saves only the two item lists, through
        /// _dataManager.
        /// </summary>
        private readonly AppConfig _config;
        private readonly VoiceService _voiceService;
        /// <summary>
        /// Loads and saves both item lists, resolves dropped .lnk files into target, arguments,
        /// working directory and icon source, and exposes the icons folder that CleanupOrphanIcons
        /// scans.
        /// </summary>
        private readonly WidgetDataManager _dataManager;
        // 数据列表
        public ObservableCollection<QuickLaunchItem> QuickLaunchItems { get; set; } = new ObservableCollection<QuickLaunchItem>();
        /// <summary>
        /// The collection order is the display order. Drag reordering moves items inside it, and
        /// RefreshTodoList rebuilds one card per item in this order, so card index i always matches
        /// item index i while no drop indicator is present.
        /// </summary>
        public ObservableCollection<ToDoItem> ToDoItems { get; set; } = new ObservableCollection<ToDoItem>();

        // UI 组件
        private DispatcherTimer _reminderTimer;
        /// <summary>
        /// Stays true for a whole CheckReminders pass, including its awaits, and is cleared in that
        /// method's finally block.
        /// </summary>
        private bool _checkingReminders;
        /// <summary>
        /// Records which to-do TextBox is the active editor. Deactivate returns false for any other
        /// box, and EndTodoEditing then leaves the window style alone, so a stale focus event from
        /// an old box cannot end a newer edit.
        /// </summary>
        private readonly TodoEditorFocusCoordinator _todoEditorFocus = new();
        /// <summary>
        /// Passed into the extended-style computation in SendToBottom and UpdateWindowEditingState,
        /// so the window style follows whether a note is being typed into.
        /// </summary>
        private bool _isTodoEditing;

        /// <summary>
        /// The two panel roots placed on the Canvas. Most helpers receive one of them and tell them
        /// apart by title text, not by comparing references.
        /// </summary>
        private Border _quickLaunchPanel;
        private Border _todoPanel;
        /// <summary>
        /// True means list rows, false means icon tiles. BuildUI sets it from the config, where
        /// only the exact string "List" gives true.
        /// </summary>
        private bool _isQuickLaunchList = false;

        /// <summary>
        /// Its label names the view the button switches to, not the current view.
        /// </summary>
        private Border _quickLaunchViewButton;
        private TextBlock _quickLaunchTitle;
        private TextBlock _todoTitle;

        /// <summary>
        /// In icon view it is horizontal and wraps tiles into rows. In list view it is vertical and
        /// stacks one full-width row per item.
        /// </summary>
        private WrapPanel _quickLaunchGrid;
        private StackPanel _todoList;
        /// <summary>
        /// At most one indicator is in _todoList at a time, because ShowDropIndicator always
        /// removes the previous one before inserting another.
        /// </summary>
        private Border _dropIndicator;

        /// <summary>
        /// Edges closer than 15 DIPs snap together. For example, a left edge dragged to 110 when
        /// another panel's left edge is at 100 differs by 10, which is under 15, so it snaps to
        /// 100.
        /// </summary>
        private const double SNAP_THRESHOLD = 15;
        /// <summary>
        /// Height given to a collapsed panel, whose content row and divider are hidden.
        /// </summary>
        private const double COLLAPSED_HEIGHT = 48;

        // 收缩状态记忆
        private double _quickLaunchExpandedHeight = 300;
        /// <summary>
        /// Heights to restore when a panel is expanded again. The 300 defaults are replaced in
        /// BuildUI by positive config heights, and later by resize and collapse.
        /// </summary>
        private double _todoExpandedHeight = 300;

        /// <summary>
        /// The order here matters. Items are loaded before BuildUI so the first refresh has data.
        /// The saved theme is switched before BuildUI so CreatePanelContainer picks up that theme's
        /// brushes. SendToBottom waits for Loaded, because before then the window has no native
        /// handle.
        /// </summary>
        public DesktopWidget(AppConfig config, VoiceService voiceService)
        {
            // Runs the XAML initialisation first. Everything after it replaces the window's look
            // and content in code.
            InitializeComponent();
            _config = config;
            _voiceService = voiceService;
            _dataManager = new WidgetDataManager();

            // The window spans the whole work area, and the panels are placed inside it with
            // Canvas coordinates.
            Width = SystemParameters.WorkArea.Width;
            Height = SystemParameters.WorkArea.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // A layered window with a transparent background paints only the panels and bubbles
            // placed on the Canvas.
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Left = SystemParameters.WorkArea.Left;
            Top = SystemParameters.WorkArea.Top;
            // Showing the window does not take focus away from the application in the foreground.
            ShowActivated = false;
            // Lets the window-level DragOver and Drop handlers below see drags anywhere over the
            // widget, not just over the panels.
            AllowDrop = true;

            LoadData();

            // Apply saved theme
            ThemeManager.SwitchTheme(ThemeManager.ThemeTypeFromConfig(_config.WidgetTheme));

            // BuildUI reads the config and the two collections just filled, and sets Content to
            // the Canvas that ShowBubbleNotification relies on.
            BuildUI();
            // The reminder timer starts only after the to-do list exists, because each due
            // reminder calls RefreshTodoList.
            StartTimers();

            Loaded += OnWidgetLoaded;
            DragOver += Window_DragOver;
            Drop += Window_Drop;
            // ThemeChanged is static, so it holds a reference to this window until OnClosed
            // removes the handler.
            ThemeManager.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Re-colours only the panel backgrounds, borders and titles. Cards, buttons and dividers
        /// keep their old brushes until the next RefreshQuickLaunch or RefreshTodoList rebuilds
        /// them.
        /// </summary>
        private void OnThemeChanged()
        {
            if (_quickLaunchPanel != null)
            {
                _quickLaunchPanel.Background = _bgPanel;
                _quickLaunchPanel.BorderBrush = _borderPanel;
                // Opacity is forced back to fully opaque along with the new colours.
                _quickLaunchPanel.Opacity = 1.0;
            }
            if (_todoPanel != null)
            {
                _todoPanel.Background = _bgPanel;
                _todoPanel.BorderBrush = _borderPanel;
                _todoPanel.Opacity = 1.0;
            }
            if (_quickLaunchTitle != null)
                _quickLaunchTitle.Foreground = _headerText;
            if (_todoTitle != null)
                _todoTitle.Foreground = _headerText;
        }

        /// <summary>
        /// Runs once the native window exists, which SendToBottom needs.
        /// </summary>
        private void OnWidgetLoaded(object sender, RoutedEventArgs e)
        {
            SendToBottom();
        }

        /// <summary>
        /// Stops the reminder timer and detaches from the static theme event, so neither keeps
        /// calling into a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _reminderTimer?.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// The Win32 HWND_BOTTOM value, which tells SetWindowPos to put the window at the bottom of
        /// the Z order.
        /// </summary>
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        /// <summary>
        /// Rewrites the extended window style for the current editing state, then moves the window
        /// to the bottom of the Z order without moving, resizing or activating it. Before the
        /// handle exists nothing happens, and any failure from the native calls is ignored.
        /// </summary>
        private void SendToBottom()
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // A zero handle means the window has not been shown yet; Loaded runs this method
                // again later.
                if (handle != IntPtr.Zero)
                {
                    int exStyle = GetWindowLong(handle, GWL_EXSTYLE);
                    // WS_EX_TOOLWINDOW is always OR'd in, which keeps the window out of the
                    // taskbar and the Alt+Tab list whatever the editing helper returns.
                    int newStyle = DesktopWidgetInteraction.UpdateWindowStyleForEditing(exStyle, _isTodoEditing) | WS_EX_TOOLWINDOW;
                    SetWindowLong(handle, GWL_EXSTYLE, newStyle);
                    // The four zero arguments are ignored because of SWP_NOMOVE and SWP_NOSIZE.
                    // Only the Z order changes.
                    SetWindowPos(handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                }
            }
            catch { }
        }

        /// <summary>
        /// Whenever the widget is activated, for example by a click on a panel, it is pushed back
        /// to the bottom so it never covers other windows. SWP_NOACTIVATE keeps this from taking
        /// activation back away.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle != IntPtr.Zero)
                    SetWindowPos(handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch { }
        }

        /// <summary>
        /// Called with requestKeyboardFocus true from a mouse press in a note, and with false from
        /// GotKeyboardFocus, so both routes mark the box as the active editor. The window style is
        /// rewritten only when the active box really changes, so repeated clicks in the same note
        /// do no native work.
        /// </summary>
        private void BeginTodoEditing(TextBox contentBox, bool requestKeyboardFocus)
        {
            // Read before Activate, because Activate makes IsActive true for this box.
            bool stateChanged = !_todoEditorFocus.IsActive(contentBox);

            _todoEditorFocus.Activate(contentBox);
            _isTodoEditing = true;

            if (stateChanged)
            {
                UpdateWindowEditingState();
            }

            if (!requestKeyboardFocus)
                return;

            // Focus is requested after the click has been processed, at Input priority. The check
            // below drops the request if editing ended or moved to another box in the meantime.
            Dispatcher.BeginInvoke(() =>
            {
                if (!_todoEditorFocus.IsActive(contentBox))
                    return;

                // A TextBox receives keyboard focus only in an active window, so the widget is
                // activated first. OnActivated then sends it to the bottom without deactivating
                // it.
                Activate();
                // Skips refocusing when the caret is already in the box, which would otherwise
                // disturb the selection the click just made.
                if (!contentBox.IsKeyboardFocusWithin)
                {
                    contentBox.Focus();
                    Keyboard.Focus(contentBox);
                }
            }, DispatcherPriority.Input);
        }

        /// <summary>
        /// Only the box registered as the active editor can end editing. Any other box returns
        /// early, leaving the window's style and Z order as they are.
        /// </summary>
        private void EndTodoEditing(TextBox contentBox)
        {
            if (!_todoEditorFocus.Deactivate(contentBox))
                return;

            _isTodoEditing = false;
            UpdateWindowEditingState();
            // Restoring the editing style alone would leave the window wherever activation put it,
            // so it is also returned to the bottom.
            SendToBottom();
        }

        /// <summary>
        /// Same style computation as SendToBottom, but the Z order is left alone, so the window can
        /// stay active while the user types.
        /// </summary>
        private void UpdateWindowEditingState()
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero)
                    return;

                int exStyle = GetWindowLong(handle, GWL_EXSTYLE);
                // WS_EX_TOOLWINDOW is added here as well, so switching editing state never brings
                // the window back into the taskbar.
                int updatedStyle = DesktopWidgetInteraction.UpdateWindowStyleForEditing(exStyle, _isTodoEditing) | WS_EX_TOOLWINDOW;
                SetWindowLong(handle, GWL_EXSTYLE, updatedStyle);
            }
            catch { }
        }

        /// <summary>
        /// Checks run every 5 seconds, so a reminder fires up to about 5 seconds after it is due.
        /// </summary>
        private void StartTimers()
        {
            _reminderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _reminderTimer.Tick += CheckReminders;
            _reminderTimer.Start();
        }

        /// <summary>
        /// Settings are read from the config first, because the panels are sized from them.
        /// Positions are applied only after both panels exist with their Width and Height set, and
        /// the lists are filled last, once their containers are attached.
        /// </summary>
        private void BuildUI()
        {
            // A stored height of zero or less gives 300; for example, 0 becomes 300 and 420 stays
            // 420.
            _quickLaunchExpandedHeight = _config.WidgetQuickLaunchHeight > 0 ? _config.WidgetQuickLaunchHeight : 300;
            _todoExpandedHeight = _config.WidgetToDoHeight > 0 ? _config.WidgetToDoHeight : 300;
            // Any stored value other than the exact string "List", including null, starts the
            // panel in icon view.
            _isQuickLaunchList = _config.WidgetQuickLaunchView == "List";

            // A Canvas places each panel at absolute Left and Top values, which drag, resize and
            // snapping all read and write.
            Canvas mainCanvas = new Canvas();

            _quickLaunchPanel = BuildQuickLaunchPanel();
            _todoPanel = BuildToDoPanel();

            mainCanvas.Children.Add(_quickLaunchPanel);
            mainCanvas.Children.Add(_todoPanel);

            Content = mainCanvas;

            // Needs the Width and Height that CreatePanelContainer gave each panel, to test
            // whether the saved positions still fit.
            ApplyPanelPositions();
            RefreshQuickLaunch();
            RefreshTodoList();
        }

        /// <summary>
        /// Appends to the collections without clearing them first, so it suits only the single call
        /// from the constructor. Orphan-icon cleanup then runs against the list just loaded; with
        /// no quick-launch items, every PNG in the icons folder counts as unreferenced.
        /// </summary>
        private void LoadData()
        {
            var qlData = _dataManager.LoadQuickLaunch();
            foreach (var item in qlData.Items) QuickLaunchItems.Add(item);

            var todoData = _dataManager.LoadToDo();
            foreach (var item in todoData.Items) ToDoItems.Add(item);

            // 启动时清理孤儿图标：删掉 QuickLaunch.xml 中没有引用的 icons 文件
            CleanupOrphanIcons();
        }

        /// <summary>
        /// Both lists are written on every call, even when only one changed. ToList hands the data
        /// manager a snapshot, not the live collections.
        /// </summary>
        private void SaveData()
        {
            _dataManager.SaveQuickLaunch(new QuickLaunchData { Items = QuickLaunchItems.ToList() });
            _dataManager.SaveToDo(new ToDoData { Items = ToDoItems.ToList() });
        }

        /// <summary>
        /// Raised by TogglePanelVisibility with the panel title and the new state, where true means
        /// the panel is now shown.
        /// </summary>
        public event Action<string, bool> PanelVisibilityChanged;

        /// <summary>
        /// Re-reads the visibility flags from the config and rebuilds both lists. This is how a
        /// hidden panel comes back, since its own close button is no longer reachable.
        /// </summary>
        public void RefreshUI()
        {
            if (_quickLaunchPanel != null)
            {
                _quickLaunchPanel.Visibility = _config.WidgetShowQuickLaunch ? Visibility.Visible : Visibility.Collapsed;
                _quickLaunchPanel.Opacity = 1.0;
            }
            if (_todoPanel != null)
            {
                _todoPanel.Visibility = _config.WidgetShowToDo ? Visibility.Visible : Visibility.Collapsed;
                _todoPanel.Opacity = 1.0;
            }
            RefreshQuickLaunch();
            RefreshTodoList();
        }

        /// <summary>
        /// Window-level drag feedback. An internal quick-launch card gets Move only over the
        /// visible quick-launch panel, and elsewhere the handler returns without setting Effects or
        /// Handled. Dropped files get Copy over that panel and None everywhere else, and so does
        /// any other data.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // "QuickLaunchItem" is the private format that RenderIconView puts into the DataObject
            // when a tile is dragged.
            if (e.Data.GetDataPresent("QuickLaunchItem"))
            {
                if (_quickLaunchPanel.Visibility == Visibility.Visible)
                {
                    var pos = e.GetPosition(_quickLaunchPanel);
                    // Hit test in the panel's own coordinates. The point must lie within 0 to
                    // ActualWidth and 0 to ActualHeight, so a point 5 DIPs left of the panel gives
                    // X = -5 and fails.
                    if (pos.X >= 0 && pos.X <= _quickLaunchPanel.ActualWidth && pos.Y >= 0 && pos.Y <= _quickLaunchPanel.ActualHeight)
                    {
                        e.Effects = DragDropEffects.Move;
                        e.Handled = true;
                        return;
                    }
                }
                return;
            }

            // Only file drops are accepted from outside, so text and other formats show the
            // no-drop cursor.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (_quickLaunchPanel.Visibility == Visibility.Visible)
            {
                var pos = e.GetPosition(_quickLaunchPanel);
                if (pos.X >= 0 && pos.X <= _quickLaunchPanel.ActualWidth && pos.Y >= 0 && pos.Y <= _quickLaunchPanel.ActualHeight)
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                    return;
                }
            }
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Catches drops that reach the window without being handled. Drops on the panel's content
        /// grid, wrap panel or tiles are marked handled there first, and this handler, attached
        /// with +=, does not run for handled events, so dropped files are never added twice.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (_quickLaunchPanel.Visibility == Visibility.Visible)
            {
                var pos = e.GetPosition(_quickLaunchPanel);
                if (pos.X >= 0 && pos.X <= _quickLaunchPanel.ActualWidth && pos.Y >= 0 && pos.Y <= _quickLaunchPanel.ActualHeight)
                    OnQuickLaunchAreaDrop(e);
            }
            // Marked handled even when the drop lands outside the panel, so nothing else processes
            // it.
            e.Handled = true;
        }

        #region 磁吸与交互逻辑

        /// <summary>
        /// Drags a panel by its header or body. The starting pointer and Canvas position are
        /// captured once, and each move sets the panel to start position plus pointer offset,
        /// snapped to the other panel and then clamped to the work area. The position is written to
        /// the config on button release. Mouse capture keeps moves arriving even when the pointer
        /// leaves the panel.
        /// </summary>
        private void StartDragPanel(Border panel, MouseButtonEventArgs e)
        {
            try
            {
                // GetPosition(null) is relative to the window root, so the offsets stay correct
                // while the panel itself moves under the pointer.
                var startPos = e.GetPosition(null);
                double panelLeft = Canvas.GetLeft(panel);
                double panelTop = Canvas.GetTop(panel);
                panel.CaptureMouse();

                // Both handlers are declared as null first so each lambda can refer to itself when
                // it is detached on release.
                MouseEventHandler onMouseMove = null;
                MouseButtonEventHandler onMouseUp = null;

                onMouseMove = (ss, ee) =>
                {
                    var p = ee.GetPosition(null);
                    double dx = p.X - startPos.X;
                    double dy = p.Y - startPos.Y;

                    // Snapping happens before clamping, so the work-area clamp wins. A snap that
                    // would push the panel off screen is pulled back inside.
                    var newPos = ApplyMagneticSnap(panel, panelLeft + dx, panelTop + dy);
                    var work = SystemParameters.WorkArea;
                    double pad = 10;
                    // Clamped with a 10 DIP gap at the right and bottom only. For example, with a
                    // work area 1920 wide and a panel 420 wide, X can be at most 1920 - 420 - 10 =
                    // 1490.
                    newPos.X = Math.Max(work.Left, Math.Min(newPos.X, work.Right - panel.Width - pad));
                    newPos.Y = Math.Max(work.Top, Math.Min(newPos.Y, work.Bottom - panel.ActualHeight - pad));
                    Canvas.SetLeft(panel, newPos.X);
                    Canvas.SetTop(panel, newPos.Y);
                };

                // Detaching both handlers on release ends the drag. Without this they would stay
                // attached and go on moving the panel on later mouse moves.
                onMouseUp = (ss, ee) =>
                {
                    panel.ReleaseMouseCapture();
                    panel.MouseMove -= onMouseMove;
                    panel.MouseLeftButtonUp -= onMouseUp;
                    SavePanelPosition(panel);
                };

                panel.MouseMove += onMouseMove;
                panel.MouseLeftButtonUp += onMouseUp;
            }
            catch { }
        }

        /// <summary>
        /// Resizes from one of five edge handles. Width is kept between 240 and 600 and height
        /// between 100 and 800. On left-hand edges X moves by the change in width, so the right
        /// edge stays where it was. The result is then kept inside the work area with a 10 DIP
        /// margin, shifting the panel instead of shrinking it when it would overflow.
        /// </summary>
        private void StartResizePanel(Border panel, MouseButtonEventArgs e, ResizeDir dir)
        {
            try
            {
                var startPos = e.GetPosition(null);
                double startWidth = panel.Width;
                double startHeight = panel.ActualHeight;
                double startLeft = Canvas.GetLeft(panel);
                double startTop = Canvas.GetTop(panel);
                panel.CaptureMouse();

                MouseEventHandler onMouseMove = null;
                MouseButtonEventHandler onMouseUp = null;

                onMouseMove = (ss, ee) =>
                {
                    var p = ee.GetPosition(null);
                    double dx = p.X - startPos.X;
                    double dy = p.Y - startPos.Y;

                    double newW = startWidth;
                    double newH = startHeight;
                    double newX = startLeft;
                    double newY = startTop;

                    switch (dir)
                    {
                        // Example: start at X 100 with width 400 and drag the left edge 50 DIPs
                        // left (dx = -50). newW = 450 and newX = 100 + (400 - 450) = 50, so the
                        // right edge stays at 500.
                        case ResizeDir.Left:
                            newW = Math.Max(240, Math.Min(600, startWidth - dx));
                            newX = startLeft + (startWidth - newW);
                            break;
                        case ResizeDir.Right:
                            newW = Math.Max(240, Math.Min(600, startWidth + dx));
                            break;
                        case ResizeDir.Bottom:
                            newH = Math.Max(100, Math.Min(800, startHeight + dy));
                            break;
                        case ResizeDir.BottomLeft:
                            newH = Math.Max(100, Math.Min(800, startHeight + dy));
                            newW = Math.Max(240, Math.Min(600, startWidth - dx));
                            newX = startLeft + (startWidth - newW);
                            break;
                        case ResizeDir.BottomRight:
                            newH = Math.Max(100, Math.Min(800, startHeight + dy));
                            newW = Math.Max(240, Math.Min(600, startWidth + dx));
                            break;
                    }

                    var wa = SystemParameters.WorkArea;
                    const double pad = 10;

                    // On a narrow work area the upper width limit drops below 600, but never below
                    // 240. For example, a work area 500 wide allows at most 480.
                    double maxAllowedWidth = Math.Min(600, Math.Max(240, wa.Right - wa.Left - pad * 2));
                    newW = Math.Max(240, Math.Min(maxAllowedWidth, newW));

                    // If the right edge would pass the margin, the panel is shifted left rather
                    // than made narrower, so growing against the screen edge moves the panel.
                    newX = Math.Max(wa.Left + pad, newX);
                    if (newX + newW > wa.Right - pad)
                        newX = wa.Right - pad - newW;

                    newH = Math.Max(100, Math.Min(800, newH));

                    newY = Math.Max(wa.Top + pad, newY);
                    if (newY + newH > wa.Bottom - pad)
                        newY = wa.Bottom - pad - newH;

                    panel.Width = newW;
                    panel.Height = newH;
                    Canvas.SetLeft(panel, newX);
                    Canvas.SetTop(panel, newY);
                };

                // Position is saved as well as size, because left-edge and clamped resizes also
                // move the panel.
                onMouseUp = (ss, ee) =>
                {
                    panel.ReleaseMouseCapture();
                    panel.MouseMove -= onMouseMove;
                    panel.MouseLeftButtonUp -= onMouseUp;
                    SavePanelPosition(panel);
                    SavePanelSize(panel);
                };

                panel.MouseMove += onMouseMove;
                panel.MouseLeftButtonUp += onMouseUp;
            }
            catch { }
        }

        /// <summary>
        /// Adjusts a proposed top-left point so that its edges line up with those of every other
        /// visible panel. Each axis has four tests, and a later matching test overrides an earlier
        /// one. curRight and curBottom come from the point before this panel's adjustments.
        /// Example: another panel spans X 500 to 920, this one is 420 wide at X 75; curRight is
        /// 495, 5 from 500, so X becomes 80 and the right edge touches the other panel's left.
        /// </summary>
        private Point ApplyMagneticSnap(Border currentPanel, double newX, double newY)
        {
            // Hidden panels and the panel being dragged are left out, so there is nothing to snap
            // to while the other panel is hidden.
            var panels = new[] { _quickLaunchPanel, _todoPanel }.Where(p => p != null && p != currentPanel && p.Visibility == Visibility.Visible);

            foreach (var other in panels)
            {
                double oLeft = Canvas.GetLeft(other);
                double oTop = Canvas.GetTop(other);
                double oRight = oLeft + other.Width;
                double oBottom = oTop + other.ActualHeight;

                double curRight = newX + currentPanel.Width;
                double curBottom = newY + currentPanel.ActualHeight;

                // The first two tests align left edges, or put this panel's left edge against the
                // other's right edge.
                if (Math.Abs(newX - oLeft) < SNAP_THRESHOLD) newX = oLeft;
                if (Math.Abs(newX - oRight) < SNAP_THRESHOLD) newX = oRight;
                if (Math.Abs(curRight - oLeft) < SNAP_THRESHOLD) newX = oLeft - currentPanel.Width;
                if (Math.Abs(curRight - oRight) < SNAP_THRESHOLD) newX = oRight - currentPanel.Width;

                // The vertical tests use ActualHeight, because collapsed panels and resized panels
                // differ from any stored height.
                if (Math.Abs(newY - oTop) < SNAP_THRESHOLD) newY = oTop;
                if (Math.Abs(newY - oBottom) < SNAP_THRESHOLD) newY = oBottom;
                if (Math.Abs(curBottom - oTop) < SNAP_THRESHOLD) newY = oTop - currentPanel.ActualHeight;
                if (Math.Abs(curBottom - oBottom) < SNAP_THRESHOLD) newY = oBottom - currentPanel.ActualHeight;
            }

            return new Point(newX, newY);
        }

        /// <summary>
        /// Follows the structure built by CreatePanelContainer: the Border's child is the outer
        /// Grid, and its first Grid child is the inner header/divider/content grid, since the
        /// resize handles added after it are Borders. Any other structure gives null.
        /// </summary>
        private Grid GetInnerGrid(Border panelContainer)
        {
            if (panelContainer.Child is Grid outerGrid)
            {
                return outerGrid.Children.OfType<Grid>().FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Puts content into the inner Border named "PanelContent". That name is set in code and
        /// not registered for lookup, so the Border is found by scanning children. It then applies
        /// the saved hidden and collapsed states. Collapsing here leaves the remembered expanded
        /// height alone; BuildUI has already set it from the config.
        /// </summary>
        private void SetPanelContent(Border panelContainer, UIElement content, bool visible, bool collapsed)
        {
            var grid = GetInnerGrid(panelContainer);
            if (grid == null) return;
            var contentBorder = grid.Children.OfType<Border>().FirstOrDefault(c => c.Name == "PanelContent");
            if (contentBorder != null) contentBorder.Child = content;
            if (!visible) panelContainer.Visibility = Visibility.Collapsed;
            // A collapsed panel hides both the content and the divider, and is set to
            // COLLAPSED_HEIGHT.
            if (collapsed && contentBorder != null)
            {
                contentBorder.Visibility = Visibility.Collapsed;
                var divider = grid.Children.OfType<Rectangle>().FirstOrDefault();
                if (divider != null) divider.Visibility = Visibility.Collapsed;
                panelContainer.Height = COLLAPSED_HEIGHT;
            }
        }

        /// <summary>
        /// Switches between collapsed and expanded, reading the current state from the content
        /// Border's visibility. Collapsing first stores the current ActualHeight, and expanding
        /// restores it. For example, a 350-high panel collapses to 48 and comes back at 350. The
        /// config flag is set to the new collapsed state.
        /// </summary>
        private void TogglePanelCollapse(Border panelContainer)
        {
            var grid = GetInnerGrid(panelContainer);
            if (grid == null) return;
            var contentBorder = grid.Children.OfType<Border>().FirstOrDefault(c => c.Name == "PanelContent");
            if (contentBorder == null) return;
            var divider = grid.Children.OfType<Rectangle>().FirstOrDefault();
            bool wasCollapsed = contentBorder.Visibility == Visibility.Collapsed;

            if (wasCollapsed)
            {
                contentBorder.Visibility = Visibility.Visible;
                if (divider != null) divider.Visibility = Visibility.Visible;
                panelContainer.Height = GetPanelSavedHeight(panelContainer);
            }
            else
            {
                // ActualHeight is used because it is the rendered height, including any change
                // made by an earlier resize.
                SavePanelExpandedHeight(panelContainer, panelContainer.ActualHeight);
                contentBorder.Visibility = Visibility.Collapsed;
                if (divider != null) divider.Visibility = Visibility.Collapsed;
                panelContainer.Height = COLLAPSED_HEIGHT;
            }

            // The title text is the panel key. A panel with any other title changes visually but
            // writes nothing to the config.
            switch (GetPanelName(panelContainer))
            {
                case "快捷启动":
                    _config.WidgetQuickLaunchCollapsed = !wasCollapsed;
                    break;
                case "待办便签":
                    _config.WidgetToDoCollapsed = !wasCollapsed;
                    break;
            }
        }

        /// <summary>
        /// The stored height for the matching panel, or 300 for an unrecognised title.
        /// </summary>
        private double GetPanelSavedHeight(Border panelContainer)
        {
            switch (GetPanelName(panelContainer))
            {
                case "快捷启动": return _quickLaunchExpandedHeight;
                case "待办便签": return _todoExpandedHeight;
                default: return 300;
            }
        }

        /// <summary>
        /// Writes nothing for a title other than the two known panel titles.
        /// </summary>
        private void SavePanelExpandedHeight(Border panelContainer, double height)
        {
            switch (GetPanelName(panelContainer))
            {
                case "快捷启动": _quickLaunchExpandedHeight = height; break;
                case "待办便签": _todoExpandedHeight = height; break;
            }
        }

        /// <summary>
        /// Switches the whole panel between Visible and Collapsed, then records the new visibility
        /// in the config and raises PanelVisibilityChanged. wasCollapsed is true exactly when the
        /// panel has just been shown. The button that calls this sits inside the panel, so from the
        /// UI it only hides.
        /// </summary>
        private void TogglePanelVisibility(Border panelContainer)
        {
            bool wasCollapsed = panelContainer.Visibility == Visibility.Collapsed;
            panelContainer.Visibility = wasCollapsed ? Visibility.Visible : Visibility.Collapsed;
            switch (GetPanelName(panelContainer))
            {
                case "快捷启动":
                    _config.WidgetShowQuickLaunch = wasCollapsed;
                    PanelVisibilityChanged?.Invoke("快捷启动", wasCollapsed);
                    break;
                case "待办便签":
                    _config.WidgetShowToDo = wasCollapsed;
                    PanelVisibilityChanged?.Invoke("待办便签", wasCollapsed);
                    break;
            }
        }

        /// <summary>
        /// Reads the title by walking outer grid, inner grid, header grid, left StackPanel, first
        /// TextBlock. The first TextBlock is the title because the icon before it is a Path. If any
        /// step is missing the result is an empty string, which matches no case in the switches, so
        /// nothing is saved.
        /// </summary>
        private string GetPanelName(Border panelContainer)
        {
            var grid = GetInnerGrid(panelContainer);
            if (grid != null)
            {
                // The header grid is the first Grid among the inner grid's children, because
                // CreatePanelContainer adds it before the divider and content border.
                var headerGrid = grid.Children.OfType<Grid>().FirstOrDefault();
                if (headerGrid != null)
                {
                    // The left StackPanel comes first; the button StackPanel is added after it.
                    var leftPanel = headerGrid.Children.OfType<StackPanel>().FirstOrDefault();
                    if (leftPanel != null)
                    {
                        var textBlock = leftPanel.Children.OfType<TextBlock>().FirstOrDefault();
                        if (textBlock != null) return textBlock.Text;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Places both panels from the saved config coordinates. A saved point is kept only if the
        /// whole panel fits inside the work area with a 10 DIP margin at the right and bottom;
        /// otherwise the panel goes to the top-right corner. With a work area 1920 wide and a panel
        /// 420 wide, the default X is 1920 - 420 - 10 = 1490.
        /// </summary>
        private void ApplyPanelPositions()
        {
            var wa = SystemParameters.WorkArea;
            const double pad = 10;

            double qlX = _config.WidgetQuickLaunchX;
            double qlY = _config.WidgetQuickLaunchY;
            // 420 and 300 are fallbacks used only for this fit test, when the panel has no
            // positive size.
            double qlW = _quickLaunchPanel.Width > 0 ? _quickLaunchPanel.Width : 420;
            double qlH = _quickLaunchPanel.Height > 0 ? _quickLaunchPanel.Height : 300;

            if (qlX < wa.Left || qlY < wa.Top || qlX + qlW > wa.Right - pad || qlY + qlH > wa.Bottom - pad)
            {
                // The quick-launch default is the top-right corner, 10 DIPs in from the top.
                qlX = wa.Right - qlW - pad;
                qlY = wa.Top + pad;
            }
            else
            {
                qlX = Math.Max(wa.Left, Math.Min(qlX, wa.Right - qlW - pad));
                qlY = Math.Max(wa.Top, Math.Min(qlY, wa.Bottom - qlH - pad));
            }
            Canvas.SetLeft(_quickLaunchPanel, qlX);
            Canvas.SetTop(_quickLaunchPanel, qlY);

            double todoX = _config.WidgetToDoX;
            double todoY = _config.WidgetToDoY;
            double todoW = _todoPanel.Width > 0 ? _todoPanel.Width : 420;
            double todoH = _todoPanel.Height > 0 ? _todoPanel.Height : 300;

            if (todoX < wa.Left || todoY < wa.Top || todoX + todoW > wa.Right - pad || todoY + todoH > wa.Bottom - pad)
            {
                todoX = wa.Right - todoW - pad;
                // The to-do default sits 310 DIPs lower. With the default 300-high quick-launch
                // panel above it, that leaves a 10 DIP gap between the two.
                todoY = wa.Top + pad + 310;
            }
            else
            {
                todoX = Math.Max(wa.Left, Math.Min(todoX, wa.Right - todoW - pad));
                todoY = Math.Max(wa.Top, Math.Min(todoY, wa.Bottom - todoH - pad));
            }
            Canvas.SetLeft(_todoPanel, todoX);
            Canvas.SetTop(_todoPanel, todoY);
        }

        /// <summary>
        /// Copies the panel's Canvas coordinates into the config fields for its title.
        /// </summary>
        private void SavePanelPosition(Border panelContainer)
        {
            double left = Canvas.GetLeft(panelContainer);
            double top = Canvas.GetTop(panelContainer);
            switch (GetPanelName(panelContainer))
            {
                case "快捷启动":
                    // Casting to int truncates toward zero; for example, 1490.7 is stored as 1490.
                    _config.WidgetQuickLaunchX = (int)left;
                    _config.WidgetQuickLaunchY = (int)top;
                    break;
                case "待办便签":
                    _config.WidgetToDoX = (int)left;
                    _config.WidgetToDoY = (int)top;
                    break;
            }
        }

        /// <summary>
        /// Records width and rendered height in the config, and updates the remembered expanded
        /// height, so a later collapse and expand returns to the resized height and not an older
        /// one.
        /// </summary>
        private void SavePanelSize(Border panelContainer)
        {
            double width = panelContainer.Width;
            double height = panelContainer.ActualHeight;
            switch (GetPanelName(panelContainer))
            {
                case "快捷启动":
                    _config.WidgetQuickLaunchWidth = (int)width;
                    _config.WidgetQuickLaunchHeight = (int)height;
                    // Keeps the collapse logic in step with resizing.
                    _quickLaunchExpandedHeight = height;
                    break;
                case "待办便签":
                    _config.WidgetToDoWidth = (int)width;
                    _config.WidgetToDoHeight = (int)height;
                    _todoExpandedHeight = height;
                    break;
            }
        }

        #endregion

        #region 快捷启动

        /// <summary>
        /// Builds the quick-launch panel. Both the content grid and the wrap panel accept dragged
        /// files and internal tiles, and send them to OnQuickLaunchAreaDrop. The view switch button
        /// is inserted at the front of the header's button row, ahead of the collapse and close
        /// buttons.
        /// </summary>
        private Border BuildQuickLaunchPanel()
        {
            var panel = CreatePanelContainer("快捷启动", "M12,19V5L8,9l4,4-4,4M21,12a9,9 0 0,0-9-9 9,9 0 0,0-6.29,14.69L3,20l1.41,1.41L12,18l7.59,3.41L21,20l-3.29-5.31A9,9 0 0,0 21,12Z",
                _config.WidgetQuickLaunchWidth, _config.WidgetQuickLaunchHeight > 0 ? _config.WidgetQuickLaunchHeight : 0, false);
            var content = new Grid { Margin = new Thickness(10, 6, 10, 10), AllowDrop = true };
            // Handles drops in the padding around the wrap panel, where no tile or wrap-panel
            // handler catches them.
            content.Drop += (s, e) => OnQuickLaunchAreaDrop(e);
            content.DragOver += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent("QuickLaunchItem"))
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                }
            };
            // Drops on the wrap panel's free space are handled here first and marked handled, so
            // the content grid's handler does not run for them as well.
            _quickLaunchGrid = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Stretch, AllowDrop = true };
            _quickLaunchGrid.Drop += (s, e) => OnQuickLaunchAreaDrop(e);
            _quickLaunchGrid.DragOver += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent("QuickLaunchItem"))
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                }
            };
            content.Children.Add(_quickLaunchGrid);
            
            // Applies the saved visibility and collapse state before the panel is first shown.
            SetPanelContent(panel, content, _config.WidgetShowQuickLaunch, _config.WidgetQuickLaunchCollapsed);

            // Labelled with the view it switches to, which is the opposite of the one stored.
            _quickLaunchViewButton = CreateSmallButton(_config.WidgetQuickLaunchView == "List" ? "图标" : "列表", ToggleQuickLaunchView);

            var grid = GetInnerGrid(panel);
            if (grid != null)
            {
                var headerGrid = grid.Children.OfType<Grid>().FirstOrDefault();
                if (headerGrid != null)
                {
                    // LastOrDefault picks the button row, because the title StackPanel is the
                    // first StackPanel in the header.
                    var btnStack = headerGrid.Children.OfType<StackPanel>().LastOrDefault();
                    if (btnStack != null)
                    {
                        btnStack.Children.Insert(0, _quickLaunchViewButton);
                    }
                }
            }

            return panel;
        }

        #endregion

        #region 待办便签

        /// <summary>
        /// Builds the to-do panel: a header with a "new" button wired to AddNewTodoItem, a red
        /// clear-all button, and a scrolling StackPanel of cards. The ScrollViewer and the inner
        /// StackPanel share the same drag handlers, so drops on empty space below the last card
        /// still reorder.
        /// </summary>
        private Border BuildToDoPanel()
        {
            var panel = CreatePanelContainer("待办便签", "M9,20.5L20.38,9.12C20.77,8.73 21,8.11 21,7.41V3C21,2.45 20.55,2 20,2H4C3.45,2 3,2.45 3,3V17C3,17.61 3.23,18.23 3.62,18.62L9,20.5M19,5V7H13V13H11V7H5V5H19M6,19L16.5,8.5L18,10L6,22L4.5,20.5L6,19Z",
                _config.WidgetToDoWidth, _config.WidgetToDoHeight > 0 ? _config.WidgetToDoHeight : 0, true, () => AddNewTodoItem());

            var content = new Grid { Margin = new Thickness(14, 8, 14, 14) };
            var scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, AllowDrop = true };
            // The ScrollViewer also covers the area below the last card, which the StackPanel does
            // not fill.
            scrollViewer.Drop += OnTodoListDrop;
            scrollViewer.DragOver += OnTodoListDragOver;
            scrollViewer.DragLeave += OnTodoListDragLeave;
            _todoList = new StackPanel { AllowDrop = true };
            _todoList.Drop += OnTodoListDrop;
            _todoList.DragOver += OnTodoListDragOver;
            _todoList.DragLeave += OnTodoListDragLeave;
            scrollViewer.Content = _todoList;
            content.Children.Add(scrollViewer);

            SetPanelContent(panel, content, _config.WidgetShowToDo, _config.WidgetToDoCollapsed);

            // Insert clear-all button into the header, right of the add button
            var grid = GetInnerGrid(panel);
            if (grid != null)
            {
                var headerGrid = grid.Children.OfType<Grid>().FirstOrDefault();
                if (headerGrid != null)
                {
                    var btnStack = headerGrid.Children.OfType<StackPanel>().LastOrDefault();
                    if (btnStack != null)
                    {
                        // Inserted at index 1, right after the "new" button and before the
                        // collapse and close buttons.
                        var clearBtn = new Border
                        {
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(10, 3, 10, 3),
                            Background = CreateBrush("#EF4444"),
                            BorderBrush = CreateBrush("#EF4444"),
                            BorderThickness = new Thickness(1),
                            Cursor = Cursors.Hand,
                            Margin = new Thickness(0, 0, 6, 0),
                            Child = new TextBlock
                            {
                                Text = "清空",
                                Foreground = Brushes.White,
                                FontSize = 11,
                                FontWeight = FontWeights.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        };
                        // The panel and header drag handlers run earlier in this tunnelling event.
                        // They skip this button because its Cursor is Hand, and marking the event
                        // handled here stops it going any further.
                        clearBtn.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; };
                        // The action runs on release, not on press, matching the other header
                        // buttons.
                        clearBtn.PreviewMouseLeftButtonUp += (s, e) => { e.Handled = true; ClearTodoItems(); };
                        clearBtn.MouseEnter += (s, e) => { clearBtn.Background = CreateBrush("#DC2626"); };
                        clearBtn.MouseLeave += (s, e) => { clearBtn.Background = CreateBrush("#EF4444"); };
                        btnStack.Children.Insert(1, clearBtn);
                    }
                }
            }

            return panel;
        }

        /// <summary>
        /// Appends a note with placeholder text, saves it at once and rebuilds the list, so the new
        /// card appears last.
        /// </summary>
        private void AddNewTodoItem()
        {
            ToDoItems.Add(new ToDoItem { Content = "新便签 / 待办" });
            SaveData();
            RefreshTodoList();
        }

        /// <summary>
        /// Does nothing for an empty list. Otherwise it asks for confirmation in a message box
        /// raised above other windows by RunWithTodoDialogOnTop, and clears, saves and rebuilds
        /// only on Yes.
        /// </summary>
        private void ClearTodoItems()
        {
            if (ToDoItems.Count == 0) return;
            // The message box is owned by this window, so it is shown while the widget is
            // temporarily topmost rather than at the bottom of the Z order.
            var result = RunWithTodoDialogOnTop(() => MessageBox.Show(
                this, "确定要清空全部便签吗？此操作无法撤销。",
                "清空便签", MessageBoxButton.YesNo, MessageBoxImage.Warning));
            if (result != MessageBoxResult.Yes) return;
            ToDoItems.Clear();
            SaveData();
            RefreshTodoList();
        }

        #endregion
        #region 通用组件

        /// <summary>
        /// Builds the common panel shell: a rounded Border holding a 3x2 outer Grid, whose centre
        /// cell holds the header, divider and content rows, with transparent resize handles on the
        /// left, right and bottom edges. GetInnerGrid, GetPanelName, SetPanelContent and
        /// TogglePanelCollapse find parts by type and order in this tree, so adding or reordering
        /// children here breaks them. A panelHeight of zero or less gives 300.
        /// </summary>
        private Border CreatePanelContainer(string title, string iconData, double panelWidth, double panelHeight = 0, bool hasAddButton = false, Action addButtonAction = null)
        {
            // Width is taken as given, while Height falls back to 300.
            var panel = new Border
            {
                Width = panelWidth,
                Height = (panelHeight > 0) ? panelHeight : 300,
                CornerRadius = new CornerRadius(16),
                Background = _bgPanel,
                BorderBrush = _borderPanel,
                BorderThickness = new Thickness(1),
                Opacity = 1.0
            };

            var innerGrid = new Grid();
            innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            innerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var headerGrid = new Grid { Height = 42, Margin = new Thickness(14, 8, 14, 0), Cursor = Cursors.SizeAll };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var iconBrush = _colorAccent;
            // The Glass theme gets a fixed icon colour in place of the theme accent.
            if (ThemeManager.Current.Type == ThemeType.Glass)
                iconBrush = CreateBrush("#4DA3FF");
            leftPanel.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(iconData),
                Fill = iconBrush,
                Width = 16, Height = 16, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            });
            var titleText = new TextBlock
            {
                Text = title, Foreground = _headerText,
                FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
            };
            leftPanel.Children.Add(titleText);
            headerGrid.Children.Add(leftPanel);
            Grid.SetColumn(leftPanel, 0);

            // These title references let OnThemeChanged recolour the headers without walking the
            // tree.
            if (title == "快捷启动")
                _quickLaunchTitle = titleText;
            else if (title == "待办便签")
                _todoTitle = titleText;

            var btnStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The add button exists only when both the flag and an action are given.
            if (hasAddButton && addButtonAction != null)
            {
                var addBtn = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 3, 10, 3),
                    Background = CreateBrush("#4DA3FF"),
                    BorderBrush = CreateBrush("#4DA3FF"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 6, 0),
                    Child = new TextBlock
                    {
                        Text = "+ 新建",
                        Foreground = Brushes.White,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                addBtn.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; };
                addBtn.PreviewMouseLeftButtonUp += (s, e) => { e.Handled = true; addButtonAction?.Invoke(); };
                addBtn.MouseEnter += (s, e) => { addBtn.Background = CreateBrush("#3B8FEE"); };
                addBtn.MouseLeave += (s, e) => { addBtn.Background = CreateBrush("#4DA3FF"); };
                btnStack.Children.Add(addBtn);
            }
            // Both header buttons capture this panel, so each one always acts on its own panel.
            var minBtn = CreateSmallButton("─", () => TogglePanelCollapse(panel));
            btnStack.Children.Add(minBtn);
            var closeBtn = CreateSmallButton("×", () => TogglePanelVisibility(panel));
            btnStack.Children.Add(closeBtn);
            headerGrid.Children.Add(btnStack);
            Grid.SetColumn(btnStack, 1);
            innerGrid.Children.Add(headerGrid);
            Grid.SetRow(headerGrid, 0);

            // The only Rectangle in the inner grid, which is how collapse finds the divider.
            var divider = new Rectangle { Height = 1, Fill = _borderCard, Margin = new Thickness(14, 4, 14, 0) };
            innerGrid.Children.Add(divider);
            Grid.SetRow(divider, 1);

            // Named "PanelContent" so SetPanelContent and TogglePanelCollapse can find it.
            // ClipToBounds keeps the lists from drawing outside the panel when it is resized
            // smaller.
            var contentBorder = new Border { Margin = new Thickness(0, 4, 0, 4), ClipToBounds = true, Name = "PanelContent" };
            innerGrid.Children.Add(contentBorder);
            Grid.SetRow(contentBorder, 2);

            // 6 DIP columns on each side and a 6 DIP bottom row leave strips for the resize
            // handles; there is no top handle.
            var outerGrid = new Grid();
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });

            outerGrid.Children.Add(innerGrid);
            Grid.SetColumn(innerGrid, 1);
            Grid.SetRow(innerGrid, 0);

            // Arguments after the cursor are column, column span, row and row span. The side
            // handles fill the main row of columns 0 and 2, the bottom handle fills the bottom row
            // of column 1, and the corners fill the bottom row of columns 0 and 2.
            AddResizeBorder(outerGrid, panel, Cursors.SizeWE, 0, 1, 0, 1, ResizeDir.Left);
            AddResizeBorder(outerGrid, panel, Cursors.SizeWE, 2, 1, 0, 1, ResizeDir.Right);
            AddResizeBorder(outerGrid, panel, Cursors.SizeNS, 1, 1, 1, 1, ResizeDir.Bottom);
            AddResizeBorder(outerGrid, panel, Cursors.SizeNESW, 0, 1, 1, 1, ResizeDir.BottomLeft);
            AddResizeBorder(outerGrid, panel, Cursors.SizeNWSE, 2, 1, 1, 1, ResizeDir.BottomRight);

            // Pressing on the header drags the panel unless the press is inside a Hand-cursor
            // Border, such as one of the header buttons.
            headerGrid.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (e.OriginalSource is FrameworkElement srcEl)
                {
                    // Walks up from the clicked element and stops at the first ancestor that is
                    // not a FrameworkElement.
                    for (FrameworkElement cur = srcEl; cur != null; cur = VisualTreeHelper.GetParent(cur) as FrameworkElement)
                    {
                        if (cur is Border curBorder && curBorder.Cursor == Cursors.Hand)
                            return;
                    }
                }
                e.Handled = true;
                StartDragPanel(panel, e);
            };

            // Lets the whole panel body act as a drag handle. The panel is an ancestor of
            // everything inside it, so this tunnelling handler runs first. It steps aside for
            // buttons and tiles (Hand cursor), resize handles, the to-do drag handle (SizeNS
            // cursor), and text boxes, check boxes and buttons, so those keep their own mouse
            // behaviour.
            panel.PreviewMouseLeftButtonDown += (s, e) =>
            {
                 // A handler earlier in the tunnel may already have taken this press.
                 if (e.Handled) return;
                if (e.OriginalSource is FrameworkElement src)
                {
                    for (DependencyObject cur = src; cur != null; cur = VisualTreeHelper.GetParent(cur))
                    {
                        if (cur is Border curBorder)
                        {
                            if (curBorder.Cursor == Cursors.Hand) return;
                            // Resize handles start their own resize on MouseLeftButtonDown, so
                            // starting a drag here as well would move and resize at once.
                            if (curBorder.Cursor == Cursors.SizeWE || curBorder.Cursor == Cursors.SizeNS ||
                                curBorder.Cursor == Cursors.SizeNESW || curBorder.Cursor == Cursors.SizeNWSE)
                                return;
                        }
                        // Lets a click in a note place the caret without moving the panel.
                        if (cur is TextBox || cur is CheckBox || cur is Button)
                            return;
                    }
                }
                StartDragPanel(panel, e);
            };

            panel.Child = outerGrid;
            return panel;
        }

        /// <summary>
        /// Converts a hex colour string into a frozen brush; a frozen brush cannot be changed and
        /// can be shared. A null conversion result gives Transparent. Each call makes a new brush,
        /// including on every hover change.
        /// </summary>
        private SolidColorBrush CreateBrush(string hexColor)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFrom(hexColor);
            b?.Freeze();
            return b ?? Brushes.Transparent;
        }

        /// <summary>
        /// Which edge or corner a resize handle drags; see StartResizePanel for how each one
        /// changes X, width and height.
        /// </summary>
        private enum ResizeDir
        {
            Left, Right, Bottom, BottomLeft, BottomRight
        }

        /// <summary>
        /// Adds one invisible resize handle to the given grid cell range.
        /// </summary>
        private void AddResizeBorder(Grid root, Border panel, Cursor cursor, int col, int colSpan, int row, int rowSpan, ResizeDir dir)
        {
            // A Transparent background, rather than none, makes the border hit-testable, so it
            // receives clicks.
            var border = new Border
            {
                Background = Brushes.Transparent,
                Cursor = cursor
            };
            // Marked handled so the press does not bubble further. The panel's drag handler has
            // already stepped aside because of this border's resize cursor.
            border.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                StartResizePanel(panel, e, dir);
            };
            Grid.SetColumn(border, col);
            Grid.SetColumnSpan(border, colSpan);
            Grid.SetRow(border, row);
            Grid.SetRowSpan(border, rowSpan);
            root.Children.Add(border);
        }

        /// <summary>
        /// A round, borderless text button used in panel headers. The Hand cursor is what makes the
        /// drag handlers ignore presses on it.
        /// </summary>
        private Border CreateSmallButton(string text, Action onClick)
        {
            var btn = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text, Foreground = _textIconMuted, FontSize = 15,
                    FontWeight = FontWeights.Normal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // The press is swallowed and the action runs on release.
            btn.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; };
            btn.PreviewMouseLeftButtonUp += (s, e) => { e.Handled = true; onClick?.Invoke(); };
            btn.MouseEnter += (s, e) => { btn.Background = _btnHover; };
            btn.MouseLeave += (s, e) => { btn.Background = Brushes.Transparent; };
            return btn;
        }

        /// <summary>
        /// Returns an empty string whatever it is given. Callers store that in IconPath, so items
        /// added by dropping have no cached PNG, and LoadItemIcon goes straight to IconSource.
        /// </summary>
        private string ExtractAndSaveIcon(string targetPath, string name, string id)
        {
            // Icons are now loaded dynamically via LoadItemIcon() — no PNG extraction needed
            return "";
        }

        /// <summary>
        /// 加载快捷方式图标：
        /// 1) 先尝试缓存的 PNG（IconPath）
        /// 2) 再尝试从自动提取的 IconSource 文件实时加载
        /// 3) 最后用 TargetPath 兜底
        /// </summary>
        private static System.Windows.Media.ImageSource LoadItemIcon(QuickLaunchItem item)
        {
            // A cached PNG comes first; if it is missing or unreadable, the next sources are
            // tried.
            if (!string.IsNullOrEmpty(item.IconPath))
            {
                var img = LoadIconSafe(item.IconPath);
                if (img != null) return img;
            }

            // IconSource, taken from a shortcut or set to the target when items are dropped, is
            // preferred over TargetPath.
            var source = !string.IsNullOrEmpty(item.IconSource)
                ? item.IconSource
                : item.TargetPath;
            // LoadFileIcon returns a generic application icon instead of null for a non-empty file
            // path it cannot read. The TargetPath and LinkPath steps below run only when it
            // returns null: an empty path, a folder with no shell icon, or a failure of that
            // fallback.
            var icon = LoadFileIcon(source);
            if (icon != null) return icon;

            // The case-insensitive comparison stops the same path being tried twice when
            // IconSource already equals TargetPath.
            if (!string.Equals(source, item.TargetPath, StringComparison.OrdinalIgnoreCase))
            {
                icon = LoadFileIcon(item.TargetPath);
                if (icon != null) return icon;
            }

            // The .lnk file itself is the last source, and only if it still exists.
            if (!string.IsNullOrEmpty(item.LinkPath) && File.Exists(item.LinkPath))
            {
                return LoadFileIcon(item.LinkPath);
            }

            return null;
        }

        /// <summary>
        /// Loads a cached PNG as a frozen bitmap. With OnLoad caching the image is read fully at
        /// EndInit, so the file is not kept open afterwards. Empty paths, missing files and
        /// decoding errors all give null.
        /// </summary>
        private static System.Windows.Media.ImageSource LoadIconSafe(string iconPath)
        {
            if (string.IsNullOrEmpty(iconPath)) return null;

            // Stored icon paths go through PortablePath first; File.Exists and the Uri then use
            // the absolute result.
            string abs = Helpers.PortablePath.ToAbsolute(iconPath);
            if (!File.Exists(abs)) return null;

            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // Must be set between BeginInit and EndInit to take effect.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(abs);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries the icon sources in order: the associated icon, then the shell icon, then the
        /// target of a .lnk file, and finally a generic application icon. Folders use only the
        /// shell lookup.
        /// </summary>
        private static System.Windows.Media.ImageSource LoadFileIcon(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;

            // A folder goes straight to SHGetFileInfo and returns null if that fails, without the
            // generic fallback.
            if (Directory.Exists(path))
                return TryShellIcon(path);

            // 先直接尝试提取（Shell API，快速）
            var icon = TryExtractIcon(path) ?? TryShellIcon(path);
            if (icon != null) return icon;

            // 对于 .lnk 文件且上面都失败了的情况，才解析目标路径
            if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // WScript.Shell is a platform COM object created from its ProgID, and dynamic
                    // binds its members at run time. A null type just skips this step.
                    var shellType = Type.GetTypeFromProgID("WScript.Shell");
                    if (shellType != null)
                    {
                        dynamic shell = Activator.CreateInstance(shellType);
                        dynamic shortcut = shell.CreateShortcut(path);
                        // A shortcut with no target, such as one to a special shell location,
                        // gives an empty string and skips the retry.
                        string tp = shortcut.TargetPath ?? "";
                        if (!string.IsNullOrEmpty(tp))
                        {
                            icon = TryExtractIcon(tp) ?? TryShellIcon(tp);
                            if (icon != null) return icon;
                        }
                    }
                }
                catch { }
            }

            // Reached by any non-empty file path whose icon could not be read.
            return FallbackIcon();
        }

        /// <summary>
        /// Renders the system's generic application icon into a frozen WPF image by way of a PNG in
        /// memory. Any failure gives null.
        /// </summary>
        private static System.Windows.Media.ImageSource FallbackIcon()
        {
            try
            {
                // SystemIcons.Application is a shared cached icon, so it is not disposed here.
                using var bmp = System.Drawing.SystemIcons.Application.ToBitmap();
                using var ms = new MemoryStream();
                // Converted through PNG because the GDI+ bitmap cannot be used by WPF directly.
                // The OnLoad cache option below decodes the whole stream at once, so the stream
                // can be disposed when the method returns.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gets the icon Windows associates with a file through System.Drawing and converts it to a
        /// frozen WPF image through a PNG in memory. Any exception gives null, so LoadFileIcon can
        /// go on to the next source.
        /// </summary>
        private static System.Windows.Media.ImageSource TryExtractIcon(string path)
        {
            try
            {
                // The Icon, bitmap and stream are all disposed by the using declarations when the
                // method returns; the frame has already decoded them.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon == null) return null;
                using var bitmap = icon.ToBitmap();
                using var ms = new MemoryStream();
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Asks the shell for a file or folder icon. The returned HICON belongs to the caller, so
        /// WPF copies it into a frozen bitmap and the handle is then destroyed in the finally
        /// block, whether or not the copy worked.
        /// </summary>
        private static System.Windows.Media.ImageSource TryShellIcon(string path)
        {
            try
            {
                var info = new SHFILEINFO();
                // The icon handle comes back in info.hIcon; the return value only reports success.
                SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON);
                // A zero handle means the shell found no icon for this path.
                var hIcon = info.hIcon;
                if (hIcon == IntPtr.Zero) return null;
                try
                {
                    // Int32Rect.Empty takes the whole icon; null size options keep its own size.
                    var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        hIcon, System.Windows.Int32Rect.Empty,
                        null);
                    src.Freeze();
                    return src;
                }
                finally
                {
                    // DestroyIcon runs after the WPF copy, which no longer refers to the native
                    // handle.
                    DestroyIcon(hIcon);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 应用启动时清理孤儿图标：删除 icons 目录中没有被任何快捷方式引用的 PNG
        /// 防止主题切换后 GUID 变化导致旧图标堆积
        /// </summary>
        private void CleanupOrphanIcons()
        {
            // Keeps only PNGs whose file name matches an item's IconPath and deletes every other
            // *.png in the icons folder. Names are compared without regard to case and without
            // their folders, so a referenced icon stored elsewhere with the same name also
            // protects a file here. A missing folder or any error stops the cleanup without a
            // message.
            try
            {
                if (!Directory.Exists(_dataManager.IconsDirectory)) return;

                // Names that resolve to empty are dropped, so items without a cached icon protect
                // nothing.
                var referencedFiles = new HashSet<string>(
                    QuickLaunchItems
                        .Select(i => Path.GetFileName(Helpers.PortablePath.ToAbsolute(i.IconPath)))
                        .Where(n => !string.IsNullOrEmpty(n)),
                    StringComparer.OrdinalIgnoreCase);

                // A file that cannot be deleted is skipped and the loop goes on to the next one.
                foreach (var file in new DirectoryInfo(_dataManager.IconsDirectory).GetFiles("*.png"))
                {
                    if (!referencedFiles.Contains(file.Name))
                    {
                        try { file.Delete(); } catch { }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 从磁盘删除用户选中的自定义图标（extracted 图标不存盘，无需处理）
        /// </summary>
        private void DeleteIconFile(string iconPath)
        {
            // Resolves the stored path like LoadIconSafe and deletes the file if it exists,
            // ignoring errors. Every removal path calls it before the item leaves
            // QuickLaunchItems.
            try
            {
                string abs = Helpers.PortablePath.ToAbsolute(iconPath);
                if (!string.IsNullOrEmpty(abs) && File.Exists(abs))
                    File.Delete(abs);
            }
            catch { }
        }

        /// <summary>
        /// Discards every tile or row and rebuilds them from QuickLaunchItems in the current view
        /// mode. Every change to the list ends here after SaveData.
        /// </summary>
        private void RefreshQuickLaunch()
        {
            if (_quickLaunchGrid == null) return;
            _quickLaunchGrid.Children.Clear();

            // Orientation must be set before rendering, so that list rows stack and icon tiles
            // wrap.
            _quickLaunchGrid.Orientation = _isQuickLaunchList ? Orientation.Vertical : Orientation.Horizontal;

            if (_isQuickLaunchList)
            {
                RenderListView();
                return;
            }

            RenderIconView();
        }

        /// <summary>
        /// Builds one 70x72 tile per item. Each tile tells a click from a drag: the press records
        /// the start point, a move of more than 5 DIPs with the button held starts a drag, and the
        /// release launches the item only if no drag started. For example, a move of (3,4) is
        /// exactly 5 and stays a click, while (4,4) is about 5.66 and becomes a drag.
        /// </summary>
        private void RenderIconView()
        {
            if (_quickLaunchGrid == null) return;
            foreach (var item in QuickLaunchItems)
            {
                // startPos and isDragging are locals inside the loop, so each tile's handlers have
                // their own copies.
                Point startPos = new Point();
                var card = new Border
                {
                    Width = 70, Height = 72,
                    Margin = new Thickness(3, 3, 3, 3),
                    CornerRadius = new CornerRadius(12),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Tag = item,
                    AllowDrop = true
                };

                // Marked handled so neither the panel's area drop nor the window drop runs again
                // for the same data.
                card.Drop += (s, e) => { e.Handled = true; OnQuickLaunchItemDrop(card, item, e); };
                // Files are offered as Copy because they replace this tile's item; an internal
                // tile is offered as Move because it is reordered.
                card.DragOver += (s, e) =>
                {
                    if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = DragDropEffects.Copy; e.Handled = true; }
                    else if (e.Data.GetDataPresent("QuickLaunchItem")) { e.Effects = DragDropEffects.Move; e.Handled = true; }
                    else { e.Effects = DragDropEffects.None; e.Handled = true; }
                };
                // Right-click opens the custom menu window, not a WPF ContextMenu.
                card.MouseRightButtonUp += (s, e) => ShowShellMenuForItem(item);

                // Reset on every press, and set once per gesture so that later moves during the
                // same press start no second drag.
                bool isDragging = false;

                // Preview events are used so the tile sees the press and moves before its children
                // do.
                card.PreviewMouseLeftButtonDown += (s, e) => { startPos = e.GetPosition(null); isDragging = false; };
                card.PreviewMouseMove += (s, e) =>
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        var p = e.GetPosition(null);
                        double dx = p.X - startPos.X;
                        double dy = p.Y - startPos.Y;
                        // The distance is measured in window DIPs from the press point.
                        if (Math.Sqrt(dx * dx + dy * dy) > 5 && !isDragging)
                        {
                            isDragging = true;
                            var data = new DataObject();
                            data.SetData("QuickLaunchItem", item);
                            // DoDragDrop blocks until the drop ends, so any reorder or replacement
                            // made by a drop handler has happened before the result is checked
                            // below.
                            var effects = DragDrop.DoDragDrop(card, data, DragDropEffects.Move);
                            // Not accepted as a move (e.g. dropped outside the widget) → remove item from widget
                            if (effects != DragDropEffects.Move)
                            {
                                DeleteIconFile(item.IconPath);
                                QuickLaunchItems.Remove(item);
                                SaveData();
                                RefreshQuickLaunch();
                            }
                        }
                    }
                };
                // Launches from the Tag, which holds this same item, and only when the press did
                // not turn into a drag.
                card.PreviewMouseLeftButtonUp += (s, e) =>
                {
                    if (!isDragging)
                    {
                        if (card.Tag is QuickLaunchItem selectedItem)
                            LaunchQuickLaunchItem(selectedItem);
                    }
                };

                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // Icons are looked up again on every rebuild, so a changed file shows its new icon
                // the next time the panel refreshes.
                var img = new System.Windows.Controls.Image
                {
                    Source = LoadItemIcon(item),
                    Width = 34, Height = 34,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                stack.Children.Add(img);
                // MaxWidth 64 inside a 70-wide tile, with ellipsis trimming, keeps long names on
                // one line.
                stack.Children.Add(new TextBlock
                {
                    Text = item.Name, FontSize = WidgetFontSize - 2,
                    Foreground = _textSecondary, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 64
                });
                card.Child = stack;

                // 悬停放大动画
                var scaleTransform = new ScaleTransform(1, 1);
                // Each tile gets its own transform, scaled around its centre, so hovering one tile
                // does not affect the others.
                card.RenderTransform = scaleTransform;
                card.RenderTransformOrigin = new Point(0.5, 0.5);

                card.MouseEnter += (s, e) =>
                {
                    // With no From value the animation starts from the current scale, so moving
                    // the pointer in and out quickly reverses smoothly without jumping.
                    var anim = new DoubleAnimation(1.12, TimeSpan.FromMilliseconds(150))
                    {
                        EasingFunction = new QuadraticEase()
                    };
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
                };
                card.MouseLeave += (s, e) =>
                {
                    var anim = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150))
                    {
                        EasingFunction = new QuadraticEase()
                    };
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
                };

                _quickLaunchGrid.Children.Add(card);
            }
        }

        /// <summary>
        /// Builds one 44-high row per item, with a 26 DIP icon and two trimmed lines: the name and
        /// the target path. Rows launch on left release and open the menu on right release. They
        /// have no drag-out or reordering; the Hand cursor still keeps the panel's drag handler off
        /// them.
        /// </summary>
        private void RenderListView()
        {
            if (_quickLaunchGrid == null || _quickLaunchPanel == null) return;
            // 列表项宽度跟随面板宽度，预留约 14px
            double listItemWidth = Math.Max(200, _quickLaunchPanel.Width - 14);
            // Row width follows the panel's set Width, the value resizing writes. For example, a
            // 420 panel gives rows of 406, while a 200 panel would give 186, which the Math.Max
            // lifts to 200.
            foreach (var item in QuickLaunchItems)
            {
                // Tag holds the item, matching the tiles in icon view.
                var card = new Border
                {
                    Width = listItemWidth,
                    Height = 44,
                    Margin = new Thickness(2, 2, 2, 2),
                    CornerRadius = new CornerRadius(8),
                    Cursor = Cursors.Hand,
                    Background = _bgCardInner,
                    BorderBrush = _borderCard,
                    BorderThickness = new Thickness(1),
                    Tag = item
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var img = new System.Windows.Controls.Image
                {
                    Source = LoadItemIcon(item),
                    Width = 26, Height = 26,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(img, 0);
                grid.Children.Add(img);

                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
                textStack.Children.Add(new TextBlock
                {
                    Text = item.Name,
                    FontSize = WidgetFontSize - 1,
                    Foreground = _textPrimary,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                textStack.Children.Add(new TextBlock
                {
                    Text = item.TargetPath,
                    FontSize = 10,
                    Foreground = _textMuted,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                Grid.SetColumn(textStack, 1);
                grid.Children.Add(textStack);

                card.Child = grid;

                // 右键 → 显示仿资源管理器样式的右键菜单
                card.MouseRightButtonUp += (s, e) => ShowShellMenuForItem(item);
                // Only the button release is handled here; no drag is detected in list view.
                card.MouseLeftButtonUp += (s, e) => LaunchQuickLaunchItem(item);

                _quickLaunchGrid.Children.Add(card);
            }
        }

        /// <summary>
        /// Flips the view, stores "List" or "Icon" in the config, relabels the button and rebuilds,
        /// so the change shows at once and is remembered for BuildUI.
        /// </summary>
        private void ToggleQuickLaunchView()
        {
            _isQuickLaunchList = !_isQuickLaunchList;
            // Only "List" is tested when the config is read back, so "Icon" simply means anything
            // other than list.
            _config.WidgetQuickLaunchView = _isQuickLaunchList ? "List" : "Icon";
            UpdateQuickLaunchViewButton();
            RefreshQuickLaunch();
        }

        /// <summary>
        /// The label names the view that the next click switches to.
        /// </summary>
        private void UpdateQuickLaunchViewButton()
        {
            if (_quickLaunchViewButton?.Child is TextBlock tb)
                tb.Text = _isQuickLaunchList ? "图标" : "列表";
        }

        /// <summary>
        /// Starts an item through the shell. An existing .lnk is preferred, so the shortcut's own
        /// arguments apply and the stored Arguments are ignored. Otherwise TargetPath starts with
        /// Arguments. The working directory is the link's folder, then the stored WorkingDirectory,
        /// then the target's folder. A path that is neither an existing file nor a folder, a URL
        /// included, stops with a message.
        /// </summary>
        private void LaunchQuickLaunchItem(QuickLaunchItem item)
        {
            // File.Exists gives false for an empty or missing LinkPath, so the target is used
            // instead.
            string path = File.Exists(item.LinkPath) ? item.LinkPath : item.TargetPath;
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                MessageBox.Show($"目标文件不存在：{item.TargetPath}");
                return;
            }

            try
            {
                // UseShellExecute lets documents and folders open in their associated programs,
                // not just executables.
                var psi = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = File.Exists(item.LinkPath) ? "" : (item.Arguments ?? ""),
                    UseShellExecute = true,
                    WorkingDirectory = File.Exists(item.LinkPath)
                        ? Path.GetDirectoryName(item.LinkPath)
                        : !string.IsNullOrWhiteSpace(item.WorkingDirectory)
                            ? item.WorkingDirectory
                            : ResolveLaunchWorkingDir(item.TargetPath, ""),
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles a drop onto a tile. An internal tile is moved into the target's slot: with A, B,
        /// C, D, dropping A on C calls Move(0, 2) and gives B, C, A, D. Dropped files instead
        /// replace the target item's fields in place with the first file, keeping its Id and
        /// position; other files in the same drop are ignored.
        /// </summary>
        private void OnQuickLaunchItemDrop(Border card, QuickLaunchItem item, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("QuickLaunchItem"))
            {
                // Dropping a tile onto itself does nothing.
                if (e.Data.GetData("QuickLaunchItem") is not QuickLaunchItem dragged || dragged == item) return;

                // Either index can be -1 if the list changed during the drag, and then nothing
                // moves.
                int oldIdx = QuickLaunchItems.IndexOf(dragged);
                int newIdx = QuickLaunchItems.IndexOf(item);
                if (oldIdx >= 0 && newIdx >= 0 && oldIdx != newIdx)
                {
                    QuickLaunchItems.Move(oldIdx, newIdx);
                    SaveData();
                    RefreshQuickLaunch();
                }
                return;
            }

            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files.Length == 0) return;

            // Only the first dropped file is used, because a tile holds a single item.
            string filePath = files[0];
            string args = "";
            string workDir = "";
            string extractedIconSource = "";
            string fileName = Path.GetFileNameWithoutExtension(filePath);

            if (filePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                // The shortcut is resolved into its target, arguments, working directory and icon
                // source, and LinkPath keeps the original .lnk so launching can use it.
                filePath = _dataManager.ResolveShortcut(filePath, out args, out workDir, out extractedIconSource);
                item.LinkPath = files[0];
            }
            else
            {
                item.LinkPath = "";
            }

            // Without an icon from the shortcut, the icon comes from the target file itself.
            if (string.IsNullOrEmpty(extractedIconSource))
                extractedIconSource = filePath;

            // Always returns an empty string, so the item's old IconPath is cleared below.
            var icon = ExtractAndSaveIcon(filePath, fileName, item.Id);

            item.Name = fileName;
            item.TargetPath = filePath;
            item.Arguments = args;
            item.IconPath = icon;
            item.IconSource = extractedIconSource;
            // A working directory taken from the shortcut wins; otherwise the target file's folder
            // is used.
            item.WorkingDirectory = ResolveLaunchWorkingDir(filePath, workDir);
            SaveData();
            RefreshQuickLaunch();
        }

        /// <summary>
        /// Handles drops on the quick-launch area outside any tile. An internal tile moves to the
        /// end: with A, B, C, dropping A gives Move(0, 2) and then B, C, A. Each dropped file
        /// becomes a new item added at the end, with a .lnk resolved as in OnQuickLaunchItemDrop,
        /// and the list is saved and rebuilt once after all the files are added.
        /// </summary>
        private void OnQuickLaunchAreaDrop(DragEventArgs e)
        {
            // Marked handled first, so the window-level Drop handler does not run for this drop
            // even on an early return.
            e.Handled = true;
            // Handle internal reorder: drop at end of list if not on another card
            if (e.Data.GetDataPresent("QuickLaunchItem"))
            {
                if (e.Data.GetData("QuickLaunchItem") is not QuickLaunchItem dragged) return;
                // An item already in last place, or not found (-1), is left where it is.
                int oldIdx = QuickLaunchItems.IndexOf(dragged);
                int lastIdx = QuickLaunchItems.Count - 1;
                if (oldIdx >= 0 && oldIdx != lastIdx)
                {
                    QuickLaunchItems.Move(oldIdx, lastIdx);
                    SaveData();
                    RefreshQuickLaunch();
                }
                return;
            }

            // Any data that is neither a tile nor a file list is ignored here.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Each file is handled on its own, so a mix of shortcuts and plain files can be
            // dropped together.
            foreach (var file in files)
            {
                string filePath = file;
                string args = "";
                string extractedIconSource = "";
                string workDir = "";
                string name = Path.GetFileNameWithoutExtension(file);

                if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    filePath = _dataManager.ResolveShortcut(file, out args, out workDir, out extractedIconSource);

                if (string.IsNullOrEmpty(extractedIconSource))
                    extractedIconSource = filePath;

                // The GUID string is only passed to the icon step; the new item's Id comes from
                // its own initialisation.
                var icon = ExtractAndSaveIcon(filePath, name, Guid.NewGuid().ToString("N"));

                QuickLaunchItems.Add(new QuickLaunchItem
                {
                    Name = name,
                    TargetPath = filePath,
                    Arguments = args,
                    IconPath = icon,
                    IconSource = extractedIconSource,
                    LinkPath = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? file : "",
                    WorkingDirectory = ResolveLaunchWorkingDir(filePath, workDir)
                });
            }
            // Saved and rebuilt once after the loop, not once per file.
            SaveData();
            RefreshQuickLaunch();
        }

        /// <summary>
        /// 启动工作目录：.lnk 的 WorkingDirectory；否则若 TargetPath 为 URL 则空（不设置）；否则为目标文件所在目录（与资源管理器双击 .lnk 一致）。
        /// </summary>
        private static string ResolveLaunchWorkingDir(string targetPath, string shortcutWorkingDir)
        {
            // A shortcut's own working directory wins, trimmed of spaces. Otherwise an absolute
            // file path gives its folder, so "C:\Tools\a.exe" gives "C:\Tools". A web address, or
            // a relative path that does not parse as an absolute URI, gives an empty string, and
            // the shell then picks the directory.
            if (!string.IsNullOrWhiteSpace(shortcutWorkingDir))
                return shortcutWorkingDir.Trim();
            // Windows paths parse as absolute file URIs, so uri.IsFile is true for both drive and
            // UNC paths and false for http or https addresses.
            if (Uri.TryCreate(targetPath, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                var dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir))
                    return dir;
            }
            return "";
        }

        /// <summary>
        /// Builds a one-entry WPF context menu whose item deletes the icon file, removes the item,
        /// saves and rebuilds the panel. Setting IsOpen shows it right away.
        /// </summary>
        private void ShowQuickLaunchContextMenu(Border card, QuickLaunchItem item)
        {
            var menu = new ContextMenu
            {
                Background = _bgPanel,
                BorderBrush = _borderPanel,
                BorderThickness = new Thickness(1)
            };
            var removeItem = new MenuItem
            {
                Foreground = _colorRed,
                Background = _bgPanel,
                Padding = new Thickness(8, 4, 16, 4)
            };
            var removeStack = new StackPanel { Orientation = Orientation.Horizontal };
            removeStack.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M19,6.41L17.59,5 12,10.59 6.41,5 5,6.41 10.59,12 5,17.59 6.41,19 12,13.41 17.59,19 19,17.59 13.41,12 19,6.41Z"),
                Fill = _colorRed, Width = 14, Height = 14, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 6, 0)
            });
            removeStack.Children.Add(new TextBlock { Text = "删除", Foreground = _colorRed, VerticalAlignment = VerticalAlignment.Center });
            removeItem.Header = removeStack;
            // The same removal sequence as the custom menu's remove row.
            removeItem.Click += (s, e) =>
            {
                DeleteIconFile(item.IconPath);
                QuickLaunchItems.Remove(item);
                SaveData();
                RefreshQuickLaunch();
            };
            menu.Items.Add(removeItem);
            menu.IsOpen = true;
        }

        /// <summary>
        /// 自绘的仿资源管理器右键菜单：圆角、1px 边框、阴影；
        /// 失去焦点或按 Esc 时关闭。
        /// </summary>
        private void ShowShellMenuForItem(QuickLaunchItem item)
        {
            // Shows a small borderless window styled as a context menu at the pointer. Because it
            // is its own Topmost window, it shows above other applications even though the widget
            // sits at the bottom of the Z order. It closes when it loses activation, when Escape
            // is pressed, or when a row is chosen.
            bool menuClosed = false;
            // SizeToContent fits the window to the rows; Manual start location lets Left and Top
            // below decide where it appears.
            var menu = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual
            };

            // The outer margin leaves room for the drop shadow inside the transparent window.
            var shell = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = _bgPanel,
                BorderBrush = _borderPanel,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Margin = new Thickness(6),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromArgb(60, 0, 0, 0),
                    BlurRadius = 16,
                    ShadowDepth = 3,
                    Opacity = 0.45
                }
            };

            // Closing the window also deactivates it, which calls CloseMenu again; the flag turns
            // that second call into a no-op, and any error from Close is ignored.
            void CloseMenu()
            {
                if (menuClosed) return;
                menuClosed = true;
                try { menu.Close(); } catch { }
            }

            // 菜单结构：打开 / 以管理员身份运行 / 打开文件位置 / 复制路径 / 属性 / ── / 从快捷启动移除
            var stack = new StackPanel();

            // Adds one clickable row; the hover colour follows the current theme.
            void AddRow(string text, Brush fg, Action action)
            {
                var row = new Border
                {
                    Padding = new Thickness(12, 7, 26, 7),
                    CornerRadius = new CornerRadius(6),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent
                };
                row.Child = new TextBlock
                {
                    Text = text,
                    Foreground = fg,
                    FontSize = 13
                };
                row.MouseEnter += (s2, e2) => { row.Background = _bgCardInnerHover; };
                row.MouseLeave += (s2, e2) => { row.Background = Brushes.Transparent; };
                // The menu closes before the action runs, so a message box or program started by
                // the action does not open beneath the Topmost menu.
                row.MouseLeftButtonUp += (s2, e2) => { e2.Handled = true; CloseMenu(); action(); };
                stack.Children.Add(row);
            }

            // Opens through the same LaunchQuickLaunchItem path as a left-click.
            AddRow("打开", _textPrimary, () => LaunchQuickLaunchItem(item));
            // The admin row appears only for targets ending in .exe or .bat, compared without
            // regard to case.
            if (Path.GetExtension(item.TargetPath).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(item.TargetPath).Equals(".bat", StringComparison.OrdinalIgnoreCase))
            {
                AddRow("以管理员身份运行", _textPrimary,
                    () => RunAsAdmin(File.Exists(item.LinkPath) ? item.LinkPath : item.TargetPath,
                                     File.Exists(item.LinkPath) ? "" : item.Arguments));
            }
            // Prefers the real target, falling back to the shortcut file when the target no longer
            // exists.
            AddRow("打开文件位置", _textPrimary,
                () => OpenFileLocation(File.Exists(item.TargetPath) ? item.TargetPath : item.LinkPath));
            // Copies TargetPath even when the item launches through its .lnk. Clipboard errors are
            // ignored.
            AddRow("复制路径", _textPrimary,
                () => { try { System.Windows.Clipboard.SetText(item.TargetPath); } catch { } });
            AddRow("属性", _textPrimary,
                () => ShowProperties(File.Exists(item.LinkPath) ? item.LinkPath : item.TargetPath));
            // A divider separates the remove row from the rest.
            stack.Children.Add(new Rectangle { Height = 1, Fill = _borderCard, Margin = new Thickness(8, 4, 8, 4) });
            // Removal deletes the icon file before the item leaves the list, then saves and
            // rebuilds.
            AddRow("从快捷启动移除", _colorRed, () =>
            {
                DeleteIconFile(item.IconPath);
                QuickLaunchItems.Remove(item);
                SaveData();
                RefreshQuickLaunch();
            });

            shell.Child = stack;
            menu.Content = shell;

            // 定位到鼠标右键处
            // PointToScreen gives device pixels; Left/Top are device-independent units.
            var pos = PointToScreen(Mouse.GetPosition(this));
            // Example: at 150% display scaling, a device point of (1500, 900) becomes (1000, 600)
            // in DIPs. Without a presentation source the device point is used as it is.
            pos = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.Transform(pos) ?? pos;
            menu.Left = pos.X;
            menu.Top = pos.Y;

            // Clicking anywhere else deactivates the menu window and closes it.
            menu.Deactivated += (s2, e2) => CloseMenu();
            // Show activates the window, so it receives key presses, including Escape.
            menu.KeyDown += (s2, e2) => { if (e2.Key == System.Windows.Input.Key.Escape) CloseMenu(); };

            // Not modal, so this method returns at once while the menu stays open.
            menu.Show();
        }

        /// <summary>
        /// Starts a file with the shell's "runas" verb, which brings up the elevation prompt and
        /// needs UseShellExecute. A missing file shows a message; if the prompt is declined or the
        /// start fails, the exception text is shown.
        /// </summary>
        private static void RunAsAdmin(string target, string args)
        {
            if (!File.Exists(target))
            {
                MessageBox.Show($"目标文件不存在：{target}");
                return;
            }
            try
            {
                // Null arguments are sent as an empty string.
                Process.Start(new ProcessStartInfo
                {
                    FileName = target,
                    Arguments = args ?? "",
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens Explorer from the Windows folder. An existing path opens its folder with that item
        /// selected; otherwise the parent folder opens if it exists, and failing that the
        /// application's own folder. Errors are ignored.
        /// </summary>
        private static void OpenFileLocation(string path)
        {
            try
            {
                // The full path to explorer.exe is built from the Windows folder, not left to a
                // PATH lookup.
                string explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                if (File.Exists(path) || Directory.Exists(path))
                {
                    // The /select switch opens the containing folder with the item highlighted;
                    // quotes keep paths with spaces in one piece.
                    Process.Start(explorerPath, $"/select,\"{path}\"");
                }
                else
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        Process.Start(explorerPath, $"\"{dir}\"");
                    else
                        Process.Start(explorerPath, $"\"{AppDomain.CurrentDomain.BaseDirectory}\"");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the shell's Properties dialog for a file or folder through the "properties" verb.
        /// A missing path shows a message; other failures are ignored.
        /// </summary>
        private static void ShowProperties(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                MessageBox.Show($"目标文件不存在：{path}");
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                    Verb = "properties"
                });
            }
            catch (Exception) { }
        }

        #endregion

        #region 待办

        /// <summary>
        /// Runs a modal dialog while the widget is temporarily topmost and active, so a dialog
        /// owned by this normally bottom-most window shows above other applications. The finally
        /// block restores the topmost flag even if the dialog throws, and sends the widget back to
        /// the bottom if it was not topmost before.
        /// </summary>
        private T RunWithTodoDialogOnTop<T>(Func<T> showDialog)
        {
            bool wasTopmost = Topmost;
            try
            {
                Topmost = true;
                Activate();
                // The dialog's result is returned unchanged, so any dialog type can be used: a
                // message box result or a WinForms DialogResult.
                return showDialog();
            }
            finally
            {
                // SendToBottom also rewrites the window style for the current editing state.
                Topmost = wasTopmost;
                if (!wasTopmost)
                    SendToBottom();
            }
        }

        /// <summary>
        /// Discards every card and rebuilds one per to-do item. Each card has a coloured hover bar,
        /// a checkbox that toggles completion, a single-line editable text box with the creation
        /// time and reminder below it, and colour, drag, reminder and delete buttons that appear on
        /// hover.
        /// </summary>
        private void RefreshTodoList()
        {
            if (_todoList == null) return;
            _todoList.Children.Clear();

            // Card i is built from item i, and the drop code relies on that match.
            for (int i = 0; i < ToDoItems.Count; i++)
            {
                var item = ToDoItems[i];
                var card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 5),
                    Padding = new Thickness(10, 7, 10, 7),
                    CornerRadius = new CornerRadius(8),
                    Background = _bgCardInner,
                    BorderBrush = _borderCard,
                    BorderThickness = new Thickness(1),
                    Tag = item,
                    AllowDrop = true
                };

                // Declared before the hover handlers capture it, and assigned later in the same
                // pass through the loop; the handlers read it only when they fire, by which time
                // it is set.
                StackPanel? actionPanel = null;
                var hoverBg = _bgCardInnerHover;
                // A per-card copy of the accent colour with its own Opacity, so hovering one card
                // fades its bar in without changing the shared theme brush.
                var accentBorder = new SolidColorBrush(_colorAccent.Color) { Opacity = 0 };
                // The shadow stays attached all the time and is hidden by opacity 0, so hovering
                // only changes one value.
                var hoverShadow = new DropShadowEffect
                {
                    Color = Color.FromArgb(30, _colorAccent.Color.R, _colorAccent.Color.G, _colorAccent.Color.B),
                    BlurRadius = 8,
                    ShadowDepth = 2,
                    Opacity = 0
                };
                card.Effect = hoverShadow;

                // On hover the card gets the hover background, its accent bar, its shadow and its
                // action buttons, and slides 3 DIPs to the right.
                card.MouseEnter += (s, e) =>
                {
                    card.Background = hoverBg;
                    accentBorder.Opacity = 1;
                    hoverShadow.Opacity = 1;
                    SetTodoActionButtonsVisible(actionPanel, true);
                    var translateUp = new DoubleAnimation(0, 3, TimeSpan.FromMilliseconds(120))
                    { EasingFunction = new QuadraticEase() };
                    // A new TranslateTransform replaces whatever RenderTransform the card had,
                    // including the scale left by a drag or drop animation.
                    var tx = new TranslateTransform();
                    card.RenderTransform = tx;
                    tx.BeginAnimation(TranslateTransform.XProperty, translateUp);
                };
                // Puts the card's normal look back and slides it from 3 to 0.
                card.MouseLeave += (s, e) =>
                {
                    card.Background = _bgCardInner;
                    accentBorder.Opacity = 0;
                    hoverShadow.Opacity = 0;
                    SetTodoActionButtonsVisible(actionPanel, false);
                    var translateDown = new DoubleAnimation(3, 0, TimeSpan.FromMilliseconds(120))
                    { EasingFunction = new QuadraticEase() };
                    // Reuses the transform from MouseEnter when it is still there, so the slide
                    // back starts from where the slide out ended.
                    var tx = card.RenderTransform as TranslateTransform ?? new TranslateTransform();
                    card.RenderTransform = tx;
                    tx.BeginAnimation(TranslateTransform.XProperty, translateDown);
                };

                // OnTodoItemDrop leaves the event unhandled, so the drop bubbles up to the list's
                // OnTodoListDrop.
                card.Drop += (s, e) => OnTodoItemDrop(card, item, e);
                // Only the to-do drag format gets a Move cursor over a card; quick-launch tiles
                // and files are refused.
                card.DragOver += (s, e) =>
                {
                    e.Effects = e.Data.GetDataPresent("ToDoItem") ? DragDropEffects.Move : DragDropEffects.None;
                    e.Handled = true;
                };

                // Columns: a 3 DIP accent bar, the checkbox at its natural width, and the text
                // taking the rest.
                var innerGrid = new Grid();
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Its background is the per-card brush whose opacity the hover handlers switch.
                var accentDot = new Border
                {
                    CornerRadius = new CornerRadius(2),
                    Background = accentBorder,
                    Margin = new Thickness(0, 2, 4, 2),
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                Grid.SetColumn(accentDot, 0);
                innerGrid.Children.Add(accentDot);

                // Checkbox — always visible (left of text)
                var chkBorder = new Border
                {
                    Width = 16, Height = 16,
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 1, 0, 0),
                    BorderBrush = CreateBrush("#4DA3FF"),
                    BorderThickness = new Thickness(1.5),
                    Background = item.IsCompleted ? CreateBrush("#4DA3FF") : CreateBrush("#F8FAFC"),
                    Cursor = Cursors.Hand,
                    Tag = item
                };
                // The tick shows only when the item is completed.
                var chkSymbol = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M2,6 L7,12 L18,2"),
                    Stroke = Brushes.White,
                    StrokeThickness = 2.5,
                    Fill = Brushes.Transparent,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Width = 9, Height = 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = item.IsCompleted ? Visibility.Visible : Visibility.Collapsed
                };
                chkBorder.Child = chkSymbol;
                // Toggles completion on press, saves, and rebuilds the list so the checkbox and
                // text are drawn again. Handled stops the press from bubbling any further.
                chkBorder.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    if (chkBorder.Tag is ToDoItem ti)
                    {
                        // The item comes from the Tag, which holds the same item that the card was
                        // built from.
                        ti.IsCompleted = !ti.IsCompleted;
                        SaveData();
                        RefreshTodoList();
                    }
                };
                Grid.SetColumn(chkBorder, 1);
                innerGrid.Children.Add(chkBorder);

                // Text content: single-line editable TextBox + date below
                var centerPanel = new Grid { Margin = new Thickness(8, 0, 0, 0) };
                centerPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                centerPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Editable content, click to edit
                var contentBox = new TextBox
                {
                    Text = item.Content,
                    Foreground = GetTodoContentBrush(item),
                    FontSize = WidgetFontSize,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    TextWrapping = TextWrapping.NoWrap,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    BorderBrush = Brushes.Transparent,
                    CaretBrush = _textPrimary
                };
                // Every keystroke is copied into the item straight away, but it is saved only when
                // focus leaves the box or Enter is pressed. The handler is attached after Text is
                // set, so setting the initial text does not call it.
                contentBox.TextChanged += (s, e) =>
                {
                    if (contentBox.Tag is ToDoItem ti)
                        ti.Content = contentBox.Text;
                };
                // A press in the box starts editing and asks for keyboard focus once the click is
                // processed, because the window itself is normally not active.
                contentBox.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    BeginTodoEditing(contentBox, requestKeyboardFocus: true);
                };
                // Focus that arrives by keyboard navigation also counts as editing, without asking
                // for focus again.
                contentBox.GotKeyboardFocus += (s, e) =>
                {
                    BeginTodoEditing(contentBox, requestKeyboardFocus: false);
                };
                // Losing focus saves all items and ends editing, which returns the window to the
                // bottom.
                contentBox.LostKeyboardFocus += (s, e) =>
                {
                    SaveData();
                    EndTodoEditing(contentBox);
                };
                // Submit on Enter (single-line: Enter = done editing)
                contentBox.KeyDown += (s, e) =>
                {
                    // A TextBox ignores Enter by default, so Enter is used to finish: focus moves
                    // to the next element, which raises LostKeyboardFocus and its save, and
                    // SaveData here then saves again.
                    if (e.Key == Key.Enter)
                    {
                        contentBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        SaveData();
                    }
                };
                // The text handler reads the item through Tag when it fires, so assigning Tag
                // after attaching the handlers is enough.
                contentBox.Tag = item;
                centerPanel.Children.Add(contentBox);

                var infoStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
                // The creation time appears as month-day and hour:minute.
                infoStack.Children.Add(new TextBlock { Text = item.CreatedAt.ToString("MM-dd HH:mm"), FontSize = 11, Foreground = _textMuted });
                // The reminder text appears only when a reminder time is set, which
                // GetReminderDisplayText requires.
                if (item.RemindTime.HasValue)
                {
                    infoStack.Children.Add(new TextBlock
                    {
                        Text = GetReminderDisplayText(item),
                        FontSize = 11, Foreground = _textGold
                    });
                }
                Grid.SetRow(infoStack, 1);
                centerPanel.Children.Add(infoStack);

                Grid.SetColumn(centerPanel, 2);
                innerGrid.Children.Add(centerPanel);

                // Right side: color + drag + reminder + delete buttons, shown on hover
                actionPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2, 0, 0, 0), Opacity = 0, IsHitTestVisible = false };

                // 颜色修改按钮（内容文字色）
                var colorBtn = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Cursor = Cursors.Hand, Background = Brushes.Transparent,
                    Margin = new Thickness(0, 0, 2, 0),
                    Child = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M12,3C8.13,3 5,6.13 5,10C5,13.87 8.13,17 12,17C15.87,17 19,13.87 19,10C19,6.13 15.87,3 12,3M12,5C14.76,5 17,7.24 17,10C17,12.76 14.76,15 12,15C9.24,15 7,12.76 7,10C7,7.24 9.24,5 12,5M4,19V21H20V19H4Z"),
                        Fill = GetTodoContentBrush(item),
                        Width = 11, Height = 11, Stretch = System.Windows.Media.Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // Hover colours follow the theme brush current when the card was built.
                colorBtn.MouseEnter += (s, e) => { colorBtn.Background = _btnHover; };
                colorBtn.MouseLeave += (s, e) => { colorBtn.Background = Brushes.Transparent; };
                // Opens the WinForms colour dialog, starting from the note's current text colour
                // with alpha dropped, and owned by this window's handle through NativeWindowOwner.
                // On OK the colour is saved as #RRGGBB and the list is rebuilt; for example, R
                // 255, G 128, B 0 is stored as "#FF8000".
                colorBtn.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    var cur = GetTodoContentBrush(item).Color;
                    var dialog = new System.Windows.Forms.ColorDialog
                    {
                        FullOpen = true,
                        Color = System.Drawing.Color.FromArgb(cur.R, cur.G, cur.B)
                    };
                    try
                    {
                        // The dialog is shown through RunWithTodoDialogOnTop so it appears above
                        // other windows.
                        if (RunWithTodoDialogOnTop(() => dialog.ShowDialog(new NativeWindowOwner(new System.Windows.Interop.WindowInteropHelper(this).Handle))) == System.Windows.Forms.DialogResult.OK)
                        {
                            item.ContentColor = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                            SaveData();
                            RefreshTodoList();
                        }
                    }
                    finally
                    {
                        // The dialog is disposed in finally, whatever the dialog result.
                        dialog?.Dispose();
                    }
                };
                ToolTipService.SetToolTip(colorBtn, "修改文字颜色");
                actionPanel.Children.Add(colorBtn);

                // 拖拽把手
                var dragBtn = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Cursor = Cursors.SizeNS, Background = Brushes.Transparent,
                    Margin = new Thickness(0, 0, 0, 0),
                    Child = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M3,15H21V13H3V15M3,19H21V17H3V19M3,9H21V7H3V9M3,5H21V3H3V5Z"),
                        Fill = _textIconMuted,
                        Width = 9, Height = 9, Stretch = System.Windows.Media.Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                dragBtn.MouseEnter += (s, e) => { dragBtn.Background = _btnHover; };
                dragBtn.MouseLeave += (s, e) => { dragBtn.Background = Brushes.Transparent; };
                // Starts a reorder drag for this card. The card fades to 40% and shrinks to 95%
                // while dragging, and both are restored once DoDragDrop returns. The SizeNS cursor
                // also makes the panel's drag handler ignore this button.
                dragBtn.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;

                    // 拖拽开始：卡片微缩 + 半透明
                    var dragAnim = new DoubleAnimation(0.4, TimeSpan.FromMilliseconds(100));
                    // The card's RenderTransform is replaced with a scale, so any hover slide on
                    // it ends here.
                    card.BeginAnimation(UIElement.OpacityProperty, dragAnim);
                    var dragScale = new ScaleTransform(1, 1);
                    card.RenderTransform = dragScale;
                    card.RenderTransformOrigin = new Point(0.5, 0.5);
                    var scaleDown = new DoubleAnimation(0.95, TimeSpan.FromMilliseconds(100));
                    dragScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
                    dragScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);

                    var data = new DataObject("ToDoItem", item);
                    // Blocks until the drop ends. A drop on the list has already reordered and
                    // rebuilt the cards by then, so the restore animations below run on this card
                    // object, which may no longer be in the list.
                    DragDrop.DoDragDrop(card, data, DragDropEffects.Move);

                    // 拖拽结束：恢复
                    var restoreAnim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
                    card.BeginAnimation(UIElement.OpacityProperty, restoreAnim);
                    var restoreScale = new DoubleAnimation(0.95, 1, TimeSpan.FromMilliseconds(200))
                    { EasingFunction = new QuadraticEase() };
                    dragScale.BeginAnimation(ScaleTransform.ScaleXProperty, restoreScale);
                    dragScale.BeginAnimation(ScaleTransform.ScaleYProperty, restoreScale);

                    // Clears the indicator however the drag ended, including a cancel or a drop
                    // outside the list.
                    RemoveDropIndicator();
                };
                ToolTipService.SetToolTip(dragBtn, "拖拽排序");
                actionPanel.Children.Add(dragBtn);

                // 闹钟按钮
                var reminderBtn = CreateSmallIconButton("M10,21H14V19H10M21,16.5C21,16.5 19,16.5 19,14.5C19,12.5 21,12.5 21,12.5C21,12.5 23,12.5 23,14.5C23,16.5 21,16.5 21,16.5M12,2C6.5,2 2,6.5 2,12C2,17.5 6.5,22 12,22C17.5,22 22,17.5 22,12C22,6.5 17.5,2 12,2M12,4C16.4,4 20,7.6 20,12C20,16.4 16.4,20 12,20C7.6,20 4,16.4 4,12C4,7.6 7.6,4 12,4Z",
                    _textGold, item, true);
                ToolTipService.SetToolTip(reminderBtn, "设置提醒");
                actionPanel.Children.Add(reminderBtn);

                // 删除按钮
                var deleteBtn = CreateSmallIconButton("M19,6.41L17.59,5 12,10.59 6.41,5 5,6.41 10.59,12 5,17.59 6.41,19 12,13.41 17.59,19 19,17.59 13.41,12 19,6.41Z",
                    _colorRed, item, false);
                ToolTipService.SetToolTip(deleteBtn, "删除");
                actionPanel.Children.Add(deleteBtn);

                // The buttons share the text column, aligned right, and ZIndex 1 puts them above
                // the TextBox. They stay hidden from clicks until the card is hovered, so until
                // then clicks reach the text.
                actionPanel.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(actionPanel, 2);
                Panel.SetZIndex(actionPanel, 1);
                innerGrid.Children.Add(actionPanel);

                card.Child = innerGrid;
                _todoList.Children.Add(card);
            }
        }

        /// <summary>
        /// Parses the note's stored colour. A blank or unparsable value gives the theme's primary
        /// text brush. A new brush is made on each call, so a valid colour is not affected by theme
        /// changes.
        /// </summary>
        private SolidColorBrush GetTodoContentBrush(ToDoItem item)
        {
            if (string.IsNullOrWhiteSpace(item.ContentColor))
                return _textPrimary;
            try
            {
                // ColorConverter accepts forms such as "#RRGGBB"; a bad string throws and is
                // caught.
                if (System.Windows.Media.ColorConverter.ConvertFromString(item.ContentColor) is System.Windows.Media.Color color)
                    return new SolidColorBrush(color);
            }
            catch { }
            return _textPrimary;
        }

        /// <summary>
        /// Enables clicks at once and fades opacity over 120 ms. A null panel is ignored, covering
        /// a hover that fires before the panel is assigned.
        /// </summary>
        private static void SetTodoActionButtonsVisible(StackPanel actionPanel, bool visible)
        {
            if (actionPanel == null)
                return;

            // Clicks are switched before the fade starts, so the buttons work as soon as the
            // pointer arrives.
            actionPanel.IsHitTestVisible = visible;
            actionPanel.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(visible ? 1 : 0, TimeSpan.FromMilliseconds(120)));
        }

        /// <summary>
        /// Builds a small round icon button bound to one to-do item through Tag. isReminder selects
        /// the behaviour: the reminder button opens the reminder dialog, and the other button
        /// deletes the item at once without asking.
        /// </summary>
        private Border CreateSmallIconButton(string pathData, SolidColorBrush fillColor, object tag, bool isReminder)
        {
            var btn = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Cursor = Cursors.Hand, Background = Brushes.Transparent,
                Margin = isReminder ? new Thickness(0, 0, 0, 0) : new Thickness(3, 0, 0, 0),
                Tag = tag,
                Child = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(pathData),
                    Fill = fillColor,
                    Width = 9, Height = 9, Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            btn.MouseEnter += (s, e) => { btn.Background = _btnHover; };
            btn.MouseLeave += (s, e) => { btn.Background = Brushes.Transparent; };
            // The reminder button has no left margin, while the delete button has a 3 DIP margin.
            if (isReminder)
            {
                btn.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    if (btn.Tag is ToDoItem ti)
                    {
                        // The dialog starts with every reminder field of the item, so cancelling
                        // leaves them untouched.
                        var win = new SetReminderWindow(ti.RemindTime, ti.ReminderType,
                            ti.RepeatInterval, ti.WeeklyDayOfWeek, ti.MonthlyDay, ti.YearlyMonth, ti.YearlyDay);
                        // With this window as Owner and Topmost set, the modal dialog shows above
                        // other applications.
                        win.Owner = this;
                        win.Topmost = true;
                        if (win.ShowDialog() == true)
                        {
                            ti.RemindTime = win.SelectedTime;
                            ti.ReminderType = win.ReminderType;
                            ti.RepeatInterval = win.RepeatInterval;
                            ti.WeeklyDayOfWeek = win.WeeklyDayOfWeek;
                            ti.MonthlyDay = win.MonthlyDay;
                            ti.YearlyMonth = win.YearlyMonth;
                            ti.YearlyDay = win.YearlyDay;
                            // Saving a reminder clears HasReminded and IsCompleted, so an item
                            // that had fired or been ticked off becomes due again.
                            ti.HasReminded = false; ti.IsCompleted = false;
                            SaveData(); RefreshTodoList();
                        }
                    }
                };
            }
            else
            {
                // The delete button removes the item, saves and rebuilds the list in one step,
                // with no confirmation.
                btn.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    // Removal uses the item from Tag, so it works whatever index the card has.
                    if (btn.Tag is ToDoItem ti) { ToDoItems.Remove(ti); SaveData(); RefreshTodoList(); }
                };
            }
            return btn;
        }

        /// <summary>
        /// Accepts only to-do drags. While one is over the list, the drop indicator is redrawn on
        /// each DragOver.
        /// </summary>
        private void OnTodoListDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ToDoItem"))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
                ShowDropIndicator(sender, e);
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Inserts a pulsing bar where the dragged note would land, using a midpoint rule: it walks
        /// the cards adding each one's height plus its margins, and chooses the first card whose
        /// midpoint is below the pointer. Example: cards 50 high with a 5 bottom margin count 55
        /// each; at Y = 70 the first card fails (70 ≥ 27.5), so acc becomes 55; the second matches
        /// (70 &lt; 82.5), so the bar goes before index 1.
        /// </summary>
        private void ShowDropIndicator(object sender, DragEventArgs e)
        {
            // The old indicator is removed first, so the measuring loop counts only the cards.
            RemoveDropIndicator();
            if (_todoList == null) return;

            // Measured relative to the StackPanel, not the ScrollViewer, so scrolling does not
            // change the result.
            var pos = e.GetPosition(_todoList);
            double acc = 0;
            int insertIdx = _todoList.Children.Count;

            for (int i = 0; i < _todoList.Children.Count; i++)
            {
                if (_todoList.Children[i] is not FrameworkElement fe) continue;
                double h = fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;
                // Below every card the index stays at Count and the bar goes at the end.
                if (pos.Y < acc + h / 2)
                {
                    insertIdx = i;
                    break;
                }
                acc += h;
            }

            // A new Border is made on each DragOver, so the pulse starts again each time.
            _dropIndicator = new Border
            {
                Height = 4,
                Background = _colorAccent,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(4, 3, 4, 3)
            };
            // Pulses between 60% and 100% opacity until the Border is removed.
            var pulse = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(250))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            _dropIndicator.BeginAnimation(UIElement.OpacityProperty, pulse);
            _todoList.Children.Insert(insertIdx, _dropIndicator);
        }

        /// <summary>
        /// Removes the indicator from whatever StackPanel holds it. After RefreshTodoList has
        /// cleared the list its Parent is null, and the ?. skips the removal.
        /// </summary>
        private void RemoveDropIndicator()
        {
            if (_dropIndicator != null)
            {
                (_dropIndicator.Parent as StackPanel)?.Children.Remove(_dropIndicator);
                _dropIndicator = null;
            }
        }

        /// <summary>
        /// Moves the dragged note to the slot under the pointer. The target is the first card whose
        /// bottom edge is below the pointer, or the last slot if the pointer is below every card.
        /// Example: with cards of 55 each and 4 items, Y = 120 passes the sums 55 and 110 and stops
        /// at 165, so the new index is 2, and dragging item 0 there calls Move(0, 2).
        /// </summary>
        private void OnTodoListDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // Removed before measuring, so child index i is again card i.
            RemoveDropIndicator();
            if (!e.Data.GetDataPresent("ToDoItem")) return;
            if (e.Data.GetData("ToDoItem") is not ToDoItem draggedItem) return;
            int oldIndex = ToDoItems.IndexOf(draggedItem);
            if (oldIndex < 0) return;

            // Without a list to measure, the note goes last.
            int newIndex = ToDoItems.Count - 1;
            if (_todoList != null)
            {
                var pos = e.GetPosition(_todoList);
                double acc = 0;
                for (int i = 0; i < _todoList.Children.Count; i++)
                {
                    if (_todoList.Children[i] is not FrameworkElement fe) continue;
                    acc += fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;
                    // This rule uses the whole card height, not the midpoint rule of
                    // ShowDropIndicator.
                    if (pos.Y < acc)
                    {
                        newIndex = i;
                        break;
                    }
                }
            }

            // Dropping a note back in its own slot changes nothing and plays no animation.
            if (oldIndex != newIndex)
            {
                ToDoItems.Move(oldIndex, newIndex);
                SaveData();
                RefreshTodoList();

                // 放下弹跳动画
                if (_todoList != null && newIndex < _todoList.Children.Count)
                {
                    // Card newIndex is the rebuilt card of the moved note, so that card plays the
                    // landing animation.
                    if (_todoList.Children[newIndex] is Border targetCard)
                    {
                        // The animations run on the new card from the rebuild, not on the card
                        // that was dragged.
                        var targetScale = new ScaleTransform(1, 1);
                        targetCard.RenderTransform = targetScale;
                        targetCard.RenderTransformOrigin = new Point(0.5, 0.5);
                        var bounce = new DoubleAnimation(1.08, TimeSpan.FromMilliseconds(120))
                        { EasingFunction = new QuadraticEase() };
                        var scaleBack = new DoubleAnimation(1.08, 1, TimeSpan.FromMilliseconds(250))
                        { EasingFunction = new CubicEase() };
                        // Chaining through Completed grows the card to 1.08 and then shrinks it
                        // back to 1.
                        bounce.Completed += (s, ev) =>
                        {
                            targetScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleBack);
                            targetScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleBack);
                        };
                        targetScale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
                        targetScale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);

                        // 闪光效果 — 用当前 accent 翻转
                        var origBorder = targetCard.BorderBrush;
                        // Sets the accent border at once; the keyframes below then switch back to
                        // the original brush after 400 ms.
                        targetCard.BorderBrush = _colorAccent;
                        var flashAnim = new ObjectAnimationUsingKeyFrames();
                        flashAnim.KeyFrames.Add(new DiscreteObjectKeyFrame(_colorAccent, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                        flashAnim.KeyFrames.Add(new DiscreteObjectKeyFrame(origBorder, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));
                        // Completed sets the original brush as the local value as well, matching
                        // the animation's final frame.
                        flashAnim.Completed += (s, ev) => { targetCard.BorderBrush = origBorder; };
                        targetCard.BeginAnimation(Border.BorderBrushProperty, flashAnim);
                    }
                }
            }
        }

        private void OnTodoItemDrop(Border card, ToDoItem item, DragEventArgs e)
        {
            // Card-specific drop handled by parent _todoList handler with position awareness
        }

        /// <summary>
        /// DragLeave also fires when the pointer crosses between child elements. The next DragOver
        /// draws the indicator again.
        /// </summary>
        private void OnTodoListDragLeave(object sender, RoutedEventArgs e)
        {
            RemoveDropIndicator();
        }

        #endregion

        #region 提醒

        /// <summary>
        /// Fires every due reminder: unfinished items with a RemindTime at or before now. Each one
        /// optionally speaks, shows a bubble, and is then either marked complete for a one-time
        /// reminder or moved to its next time. Every fired item is saved and the list rebuilt.
        /// Because the next time is worked out from now, a daily reminder missed for several days
        /// fires once and then moves to the next future time. Any exception ends the pass silently.
        /// </summary>
        private async void CheckReminders(object sender, EventArgs e)
        {
            // A tick that arrives while an earlier pass still awaits speech is skipped, so the
            // same reminder is not fired twice.
            if (_checkingReminders) return;
            // Set before the first await, so the 5-second ticks that arrive during speech return
            // at once.
            _checkingReminders = true;
            try
            {
                DateTime now = DateTime.Now;
                var itemsToCheck = ToDoItems.ToList();
                foreach (var item in itemsToCheck)
                {
                    // Completed items and items without a time are skipped; items whose time has
                    // not come wait for a later tick.
                    if (item.IsCompleted) continue;
                    if (!item.RemindTime.HasValue) continue;
                    if (now < item.RemindTime.Value) continue;

                    // Trigger reminder
                    if (_config.WidgetVoiceReminder && _voiceService != null)
                    {
                        // Spoken only when voice reminders are on and a voice service exists. The
                        // await means the bubble appears after speech finishes.
                        await _voiceService.SpeakAsync("您有一条待办事项已到期：" + item.Content, "zh-CN-XiaoxiaoNeural");
                    }
                    ShowBubbleNotification("待办事项已到期：" + item.Content);

                    // A one-time reminder completes its item, so it cannot fire again on the next
                    // tick.
                    if (item.ReminderType == ReminderType.Once)
                    {
                        item.IsCompleted = true;
                    }
                    else
                    {
                        // Recurring items get a RemindTime after now, so the next tick skips them.
                        item.RemindTime = GetNextOccurrence(item, now);
                    }
                    // Saved per fired item, so a failure later in the loop does not lose earlier
                    // updates.
                    SaveData();

                    // 强制刷新提醒时间显示
                    int idx = ToDoItems.IndexOf(item);
                    // Removing and reinserting at the same index raises collection-change
                    // notifications without changing the order.
                    if (idx >= 0)
                    {
                        ToDoItems.RemoveAt(idx);
                        ToDoItems.Insert(idx, item);
                    }
                    // The cards are built by hand from ToDoItems, so the list is rebuilt as well.
                    RefreshTodoList();
                }
            }
            catch (Exception) { }
            finally { _checkingReminders = false; }
        }

        /// <summary>
        /// Works out the next time after now from the stored RemindTime's time of day and the
        /// reminder type. Day numbers past the end of a month are clamped to the month's last day.
        /// Once and any other type return the stored time unchanged.
        /// </summary>
        private static DateTime GetNextOccurrence(ToDoItem item, DateTime now)
        {
            DateTime fixedTime = item.RemindTime!.Value;
            // Only the time of day is kept from the stored value; the date comes from now and the
            // repeat settings.
            TimeSpan tod = fixedTime.TimeOfDay;

            switch (item.ReminderType)
            {
                case ReminderType.Daily:
                    // Example: now 10:00 and time of day 09:00; today at 09:00 is not after now,
                    // so the result is tomorrow at 09:00.
                    DateTime next = now.Date + tod;
                    return next > now ? next : next.AddDays(1);

                case ReminderType.Weekly:
                    int targetDow = item.WeeklyDayOfWeek ?? (int)fixedTime.DayOfWeek;
                    // .NET numbers days with Sunday as 0. Example: target Monday (1), now
                    // Wednesday (3): ((1 - 3) + 7) % 7 = 5, so the result is the Monday five days
                    // later. On the target day after the time has passed, 0 days plus the 7-day
                    // step gives next week.
                    int daysAhead = ((targetDow - (int)now.DayOfWeek) + 7) % 7;
                    DateTime nextWeekly = now.Date.AddDays(daysAhead) + tod;
                    return nextWeekly > now ? nextWeekly : nextWeekly.AddDays(7);

                case ReminderType.Monthly:
                    // The configured day wins, then the stored date's day.
                    int day = item.MonthlyDay ?? fixedTime.Day;
                    int y = now.Year;
                    int m = now.Month;
                    // Example: day 31 in a 30-day month gives the 30th.
                    int actualDay = Math.Min(day, DateTime.DaysInMonth(y, m));
                    DateTime nextMonthly = new DateTime(y, m, actualDay) + tod;
                    // If this month's occurrence has passed, the following month is used, clamped
                    // again to that month's length.
                    if (nextMonthly <= now)
                    {
                        m += 1;
                        // December rolls over into January of the next year.
                        if (m > 12) { m = 1; y += 1; }
                        actualDay = Math.Min(day, DateTime.DaysInMonth(y, m));
                        nextMonthly = new DateTime(y, m, actualDay) + tod;
                    }
                    return nextMonthly;

                case ReminderType.Yearly:
                    // Month and day come from the yearly settings, falling back to the stored
                    // date.
                    int month = item.YearlyMonth ?? fixedTime.Month;
                    int yday = item.YearlyDay ?? fixedTime.Day;
                    int cy = now.Year;
                    // A day beyond the month's end is clamped, so 29 February becomes the 28th in
                    // a non-leap year.
                    int actualYearlyDay = Math.Min(yday, DateTime.DaysInMonth(cy, month));
                    // This year's occurrence is tried first; if it has passed, the same month and
                    // day in the next year are used.
                    DateTime nextYearly = new DateTime(cy, month, actualYearlyDay) + tod;
                    if (nextYearly <= now)
                    {
                        cy += 1;
                        actualYearlyDay = Math.Min(yday, DateTime.DaysInMonth(cy, month));
                        nextYearly = new DateTime(cy, month, actualYearlyDay) + tod;
                    }
                    return nextYearly;

                // Once and any unrecognised type return the stored time unchanged.
                default:
                    return fixedTime;
            }
        }

        /// <summary>
        /// Builds the reminder label shown under a note: the rule and the time for repeating types,
        /// or the full month-day and time for one-time reminders. Callers call it only when
        /// RemindTime has a value.
        /// </summary>
        private static string GetReminderDisplayText(ToDoItem item)
        {
            DateTime t = item.RemindTime!.Value;
            // Repeating types show only the time of day, because the date part depends on the
            // rule.
            string timeStr = t.ToString("HH:mm:ss");
            switch (item.ReminderType)
            {
                case ReminderType.Daily:
                    return $"  🔔 每天 {timeStr}";
                case ReminderType.Weekly:
                    // Weekday falls back to the stored date's day, numbered from Sunday as 0.
                    return $"  🔔 每周{WeekdayName(item.WeeklyDayOfWeek ?? (int)t.DayOfWeek)} {timeStr}";
                case ReminderType.Monthly:
                    return $"  🔔 每月{item.MonthlyDay ?? t.Day}日 {timeStr}";
                case ReminderType.Yearly:
                    return $"  🔔 每年{item.YearlyMonth ?? t.Month}月{item.YearlyDay ?? t.Day}日 {timeStr}";
                default:
                    // The default label covers one-time reminders and shows the full month, day
                    // and time.
                    return $"  🔔 {t:MM-dd HH:mm:ss}";
            }
        }

        /// <summary>
        /// Maps a .NET day number (Sunday = 0) to its character. Out-of-range values are clamped,
        /// so 9 gives Saturday's entry and -1 gives Sunday's.
        /// </summary>
        private static string WeekdayName(int d) =>
            new[] { "日", "一", "二", "三", "四", "五", "六" }[Math.Clamp(d, 0, 6)];

        /// <summary>
        /// Shows a reminder bubble near the bottom-right of the widget Canvas. It fades in while
        /// sliding up 20 DIPs over 300 ms, stays for 5 seconds, then fades and slides out over 400
        /// ms and is removed. Its colours are fixed and do not follow the theme. Nothing happens if
        /// Content is not the Canvas that BuildUI created.
        /// </summary>
        private void ShowBubbleNotification(string message)
        {
            // Content is the Canvas from BuildUI, which also holds the panels.
            var canvas = Content as Canvas;
            if (canvas == null) return;

            var bubble = new Border
            {
                MaxWidth = 360,
                CornerRadius = new CornerRadius(12),
                Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#E8FFFFFF"),
                BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#4DA3FF"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromArgb(40, 77, 163, 255),
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.4
                },
                Opacity = 0
            };

            var stack = new StackPanel();

            var titleStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            titleStack.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M12,22c1.1,0 2-.9 2-2h-4c0,1.1.89,2 2,2zm6-6v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.63,5.36 6,7.92 6,11v5l-2,2v1h16v-1l-2-2z"),
                Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#4DA3FF"),
                Width = 16, Height = 16, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "待办提醒",
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#1A1A2E"),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(titleStack);

            stack.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#334155"),
                FontSize = 12, TextWrapping = TextWrapping.Wrap
            });

            bubble.Child = stack;

            // Example: a work area whose right edge is 1920 and bottom edge is 1040 puts the
            // bubble at left 1540 and top 920.
            double screenW = SystemParameters.WorkArea.Right;
            double screenH = SystemParameters.WorkArea.Bottom;
            // Allows 380 DIPs for the bubble's width of at most 360, plus a small gap.
            double left = screenW - 380;
            double top = screenH - 120;
            Canvas.SetLeft(bubble, left);
            Canvas.SetTop(bubble, top);
            canvas.Children.Add(bubble);

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            { EasingFunction = new QuadraticEase() };
            // Slides in from 20 DIPs below its final place.
            var slideUp = new DoubleAnimation(top + 20, top, TimeSpan.FromMilliseconds(300))
            { EasingFunction = new QuadraticEase() };
            bubble.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            bubble.BeginAnimation(Canvas.TopProperty, slideUp);

            // 5 秒后淡出
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Each bubble has its own one-shot timer, which stops itself on the first tick.
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
                // Starts from the current Canvas.Top, which the slide-in animation holds at the
                // final position.
                var slideOut = new DoubleAnimation(Canvas.GetTop(bubble), Canvas.GetTop(bubble) + 20, TimeSpan.FromMilliseconds(400));
                // The bubble leaves the Canvas only after the fade has finished.
                fadeOut.Completed += (s2, e2) => canvas.Children.Remove(bubble);
                bubble.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                bubble.BeginAnimation(Canvas.TopProperty, slideOut);
            };
            timer.Start();
        }

        #endregion

        #region 快捷方式

        /// <summary>
        /// Creates a desktop shortcut through the WScript.Shell COM object, with a name that does
        /// not overwrite an existing file. Its working directory is the target's folder. Any error
        /// is ignored.
        /// </summary>
        private void CreateDesktopShortcut(string name, string targetPath, string arguments = "")
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = Path.Combine(desktop, name + ".lnk");
                // Avoid overwriting existing desktop shortcuts
                int counter = 1;
                // Adds a counter until the name is free: if "Tool.lnk" exists, "Tool (1).lnk" is
                // tried, then "Tool (2).lnk".
                while (File.Exists(shortcutPath))
                    shortcutPath = Path.Combine(desktop, $"{name} ({counter++}).lnk");

                // A null type means the COM class is not available, and no shortcut is made.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType);
                    if (shell != null)
                    {
                        dynamic shortcut = shell.CreateShortcut(shortcutPath);
                        if (shortcut != null)
                        {
                            shortcut.TargetPath = targetPath;
                            shortcut.Arguments = arguments ?? "";
                            // A target with no folder part gives an empty working directory.
                            shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath) ?? "";
                            shortcut.Save();
                        }
                    }
                }
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// P/Invoke for the shell's icon lookup used by TryShellIcon. CharSet.Auto chooses the
        /// wide-character version on current Windows, which matches the string fields of the
        /// struct.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Mirrors the native SHFILEINFO layout. The fixed-length strings of 260 and 80 characters
        /// must match it, because the struct's size is passed to the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// 260 is the classic Windows MAX_PATH length.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }
        /// <summary>
        /// SHGFI_ICON asks SHGetFileInfo to fill hIcon with an icon handle that the caller must
        /// destroy.
        /// </summary>
        private const uint SHGFI_ICON = 0x000000100;

        /// <summary>
        /// SetWindowPos is used only with the bottom position and the no-move, no-size, no-activate
        /// flags.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        /// <summary>
        /// Index of the extended window style for GetWindowLong and SetWindowLong.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Tool windows are left out of the taskbar and the Alt+Tab list.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Lets a WinForms dialog use this WPF window's native handle as its owner, so the dialog
        /// stays above the widget and is modal to it.
        /// </summary>
        private sealed class NativeWindowOwner : System.Windows.Forms.IWin32Window
        {
            public NativeWindowOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        // 面板没有日志区域：写入 RuntimeDiagnostics 同一 Logs 目录下的 widget.log
        public void AddLog(string content) => RuntimeDiagnostics.AppendLog("widget.log", content);
    }
}
