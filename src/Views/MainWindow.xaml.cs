/*
 * Hosts one view at a time in ContentHost, keeps the app in the system tray when the window is
 * closed, and scales the whole UI through WindowScaleTransform using Ctrl shortcuts and a zoom
 * panel. All persisted state is in _appController.SessionStore: UI scale, window size without
 * scale, the hover auto-hide flag, the transparency flag, and ink colour and opacity. Colour edits
 * are saved through a 250 ms debounce; other changes call Save at once. A native message hook and
 * the hover controller work together so that hover auto-hide is paused whenever the window is
 * shown, restored or minimized, and resumes only on the next mouse entry. The constructor creates
 * AppController before sizing the window, OnSourceInitialized builds the helpers that need the
 * window handle, and OnLoaded then starts the controller.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Controllers;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Native;
using IxmeVel.Windows.Services;
using IxmeVel.Windows.Styling;
using IxmeVel.Windows.Views.Controls;
using IxmeVel.Windows.Windowing;

namespace IxmeVel.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The base sizes are unscaled units that ApplyUiScale multiplies by the current UI scale. For
    /// example, at scale 1.2 the minimum width becomes 450 × 1.2 = 540.
    /// </summary>
    private const double BaseWindowWidth = 1060;
    private const double BaseWindowHeight = 740;
    private const double BaseMinWidth = 450;
    private const double BaseMinHeight = 600;
    /// <summary>
    /// Each Ctrl+Plus or Ctrl+Minus step, and each zoom panel button press, changes the scale by
    /// this amount before NormalizeUiScale clamps it.
    /// </summary>
    private const double UiScaleStep = 0.05;
    /// <summary>
    /// HideToTray sets this and RestoreFromTray clears it. While it is set, OnWindowMouseEnter will
    /// not turn hover auto-hide back on.
    /// </summary>
    private bool _manuallyHidden;
    private HwndSource? _source;
    private WindowGeometryManager? _geometry;
    private HoverVisibilityController? _hoverController;
    private AppController? _appController;
    private UserControl? _currentView;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private System.Windows.Forms.ContextMenuStrip? _trayMenu;
    private System.Drawing.Icon? _trayImage;
    /// <summary>
    /// Only ExitFromTray sets this. Until then, OnClosing cancels every close request and hides the
    /// window to the tray.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Marks a hover auto-hide that is waiting to resume. SuspendHoverUntilPointerEntry only ever
    /// ORs it to true, and only OnWindowMouseEnter clears it.
    /// </summary>
    private bool _resumeHoverOnPointerEntry;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _zoomFeedbackTimer;
    private readonly DispatcherTimer _transparentColorSaveTimer;
    /// <summary>
    /// Tells FlushTransparentColorSave that there are unsaved colour or opacity edits. This way a
    /// flush with nothing pending does not write the session again.
    /// </summary>
    private bool _transparentColorSavePending;
    /// <summary>
    /// Re-entrancy guard. It is true while code writes into the wheel, slider or hex box, so their
    /// change handlers ignore those writes instead of feeding the values back into the store.
    /// </summary>
    private bool _updatingTransparentColorControls;

    public WindowShortcutController? WindowShortcut { get; private set; }

    public MainWindow()
    {
        // The toast timer has no fixed interval because ShowToast sets it for each message.
        InitializeComponent();
        _toastTimer = new DispatcherTimer();
        _toastTimer.Tick += (_, _) => HideToast();
        _zoomFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _zoomFeedbackTimer.Tick += (_, _) => HideZoomFeedback();
        _transparentColorSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _transparentColorSaveTimer.Tick += OnTransparentColorSaveTimerTick;
        Topmost = HoverSettings.Default.AlwaysOnTop;
        // AppController must exist before RestoreWindowSize, which returns early when it is null.
        // The tray icon is created here, before the window is first shown.
        _appController = new AppController(this);

        RestoreWindowSize();
        InitializeTrayIcon();
    }

    /// <summary>
    /// Blank or whitespace messages are ignored. Stopping and restarting the timer gives the newest
    /// message its full time on screen: 4 seconds for errors and 2 seconds for everything else.
    /// </summary>
    public void ShowToast(string message, bool isError = false)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        _toastTimer.Stop();
        ToastText.Text = message;
        ToastBorder.Visibility = Visibility.Visible;
        ToastBorder.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
        _toastTimer.Interval = TimeSpan.FromSeconds(isError ? 4 : 2);
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        // Passing null removes the fade-in animation from Opacity, so the next ShowToast starts
        // from a clean property.
        ToastBorder.BeginAnimation(OpacityProperty, null);
        ToastBorder.Visibility = Visibility.Collapsed;
        ToastText.Text = "";
    }

    /// <summary>
    /// Swaps in the new view. Before the swap it closes any open colour settings, which also
    /// flushes a pending colour save. Afterwards it reapplies the theme, because the title-bar
    /// buttons and the transparency depend on the type of view.
    /// </summary>
    public void Navigate(UserControl view)
    {
        HideToast();
        // Only an outgoing PurchaseView is disposed here, and only when the new view is a
        // different instance. Other view types are not disposed by this method.
        var oldView = _currentView as PurchaseView;
        _currentView = view;
        CloseColorSettings();
        ContentHost.Content = view;
        if (!ReferenceEquals(view, oldView))
        {
            oldView?.Dispose();
        }
        ApplyStudyTheme();
    }

    /// <summary>
    /// The window handle first exists here. The hook, shortcut controller, geometry manager and
    /// hover controller all depend on it. The hover controller is created here but only enabled in
    /// OnLoaded. The null-forgiving access works because the constructor has already set
    /// _appController.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs eventArgs)
    {
        var handle = new WindowInteropHelper(this).Handle;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WindowMessageHook);
        WindowShortcut = new WindowShortcutController(handle, _appController!.SessionStore, ToggleWindow);
        var hoverSettings = HoverSettings.Default;
        _geometry = new WindowGeometryManager(handle, hoverSettings.ExitTolerance);
        _hoverController = new HoverVisibilityController(_geometry, new FocusPolicyController(handle), hoverSettings);
    }

    private void OnLoaded(object? sender, RoutedEventArgs eventArgs)
    {
        // The window region is refreshed before the hover controller is enabled, so hover starts
        // from the current window bounds.
        _geometry?.RefreshWindowRegion();
        InitializeTransparentColorControls();
        _appController?.Start();
        _hoverController?.SetEnabled(_appController?.SessionStore.Data.HoverAutoHideEnabled ?? false);
        UpdateHoverHideButton();
    }

    /// <summary>
    /// Teardown. A pending colour save is flushed before SaveWindowSize. The tray icon is hidden
    /// before it is disposed so it leaves the notification area. The hook is removed after the
    /// hover controller is stopped.
    /// </summary>
    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        HideZoomFeedback();
        HideToast();
        (_currentView as PurchaseView)?.Dispose();
        FlushTransparentColorSave();
        SaveWindowSize();
        WindowShortcut?.Dispose();
        _hoverController?.Stop();
        _source?.RemoveHook(WindowMessageHook);
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        _trayMenu?.Dispose();
        _trayImage?.Dispose();
    }

    /// <summary>
    /// Builds the notify-area icon and its menu. Menu and click events arrive as WinForms events
    /// and are queued onto the WPF dispatcher with BeginInvoke. Each time the menu opens, the first
    /// item's text is switched using the same visibility test that ToggleWindow uses.
    /// </summary>
    private void InitializeTrayIcon()
    {
        _trayMenu = new System.Windows.Forms.ContextMenuStrip
        {
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9)
        };
        var showItem = new System.Windows.Forms.ToolStripMenuItem("显示窗口");
        showItem.Click += (_, _) => Dispatcher.BeginInvoke(ToggleWindow);
        _trayMenu.Opening += (_, _) => showItem.Text = IsVisible && WindowState != WindowState.Minimized && _hoverController?.IsHidden != true
            ? "隐藏窗口"
            : "显示窗口";
        var exitItem = new System.Windows.Forms.ToolStripMenuItem("退出应用");
        exitItem.Click += (_, _) => Dispatcher.BeginInvoke(ExitFromTray);
        _trayMenu.Items.Add(showItem);
        _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _trayMenu.Items.Add(exitItem);

        _trayImage = LoadTrayIcon();
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            ContextMenuStrip = _trayMenu,
            Icon = _trayImage,
            Text = "码上成公",
            Visible = true
        };
        // Only a left click restores the window. A right click is left to the NotifyIcon, which
        // shows the ContextMenuStrip.
        _trayIcon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Dispatcher.BeginInvoke(RestoreFromTray);
            }
        };
    }

    /// <summary>
    /// Returns an icon that the caller owns and disposes in OnClosed. If the resource stream is
    /// missing, it returns a clone of the system application icon, so disposing it never touches
    /// the shared instance. Otherwise it returns a clone of the loaded icon, because the using
    /// blocks dispose both the icon and its stream.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/AppIcon.ico", UriKind.Absolute));
        if (resource?.Stream == null)
        {
            return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
        }

        using (resource.Stream)
        using (var icon = new System.Drawing.Icon(resource.Stream))
        {
            return (System.Drawing.Icon)icon.Clone();
        }
    }

    /// <summary>
    /// Unless ExitFromTray allowed the close, every close request, including the title-bar close
    /// path, is cancelled and turned into a hide to the tray.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs eventArgs)
    {
        if (_allowClose)
        {
            return;
        }

        eventArgs.Cancel = true;
        HideToTray();
    }

    /// <summary>
    /// The window counts as shown only when it is visible, not minimized, and not hidden by the
    /// hover controller. In any other state, the toggle restores it.
    /// </summary>
    private void ToggleWindow()
    {
        if (IsVisible && WindowState != WindowState.Minimized && _hoverController?.IsHidden != true)
        {
            HideToTray();
            return;
        }

        RestoreFromTray();
    }

    /// <summary>
    /// Size is saved while the window is still visible. The window is then removed from the taskbar
    /// and hidden. Hover is suspended so it resumes only after the pointer re-enters the restored
    /// window.
    /// </summary>
    private void HideToTray()
    {
        _manuallyHidden = true;
        SaveWindowSize();
        CloseColorSettings();
        SuspendHoverUntilPointerEntry();
        ShowInTaskbar = false;
        Hide();
    }

    /// <summary>
    /// This is the only restore path that clears _manuallyHidden. That re-allows hover to resume on
    /// mouse entry.
    /// </summary>
    private void RestoreFromTray()
    {
        _manuallyHidden = false;
        SuspendHoverUntilPointerEntry();
        ShowInTaskbar = true;

        if (!IsVisible)
        {
            Show();
        }

        WindowState = WindowState.Normal;
        RestoreVisibleWindow();
    }

    /// <summary>
    /// Used by every restore path. It does a native restore if the window is still minimized,
    /// disables hover (a resume stays pending through _resumeHoverOnPointerEntry), and refreshes
    /// the region. If the system refuses to bring the window to the foreground, it flashes the
    /// taskbar button instead.
    /// </summary>
    private void RestoreVisibleWindow()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (WindowState == WindowState.Minimized)
        {
            NativeMethods.ShowWindow(handle, NativeMethods.SwRestore);
        }

        _hoverController?.SetEnabled(false);
        _geometry?.RefreshWindowRegion();
        Activate();
        if (!NativeMethods.SetForegroundWindow(handle))
        {
            NativeMethods.FlashWindow(handle, true);
        }
    }

    /// <summary>
    /// Same as RestoreFromTray except that it leaves _manuallyHidden unchanged. It is reached from
    /// the taskbar system commands in WindowMessageHook.
    /// </summary>
    private void RestoreFromTaskbar()
    {
        SuspendHoverUntilPointerEntry();
        ShowInTaskbar = true;

        if (!IsVisible)
        {
            Show();
        }

        WindowState = WindowState.Normal;
        RestoreVisibleWindow();
    }

    private void SuspendHoverUntilPointerEntry()
    {
        // The flag is set only when hover auto-hide is enabled in the session and is never cleared
        // here. Once pending, it stays pending until a mouse entry consumes it.
        _resumeHoverOnPointerEntry |= _appController?.SessionStore.Data.HoverAutoHideEnabled == true;
        _hoverController?.SetEnabled(false);
    }

    /// <summary>
    /// Resumes hover auto-hide at most once per suspension. It does nothing while the window is
    /// hidden to the tray or invisible. The region is refreshed first so hover uses the current
    /// bounds.
    /// </summary>
    private void OnWindowMouseEnter(object sender, MouseEventArgs eventArgs)
    {
        if (_manuallyHidden || !IsVisible || !_resumeHoverOnPointerEntry)
        {
            return;
        }

        _resumeHoverOnPointerEntry = false;
        _geometry?.RefreshWindowRegion();
        _hoverController?.SetEnabled(true);
    }

    private void OnWindowStateChanged(object? sender, EventArgs eventArgs)
    {
        var isMaximized = WindowState == WindowState.Maximized;
        MaximizeButton.ToolTip = isMaximized ? "还原" : "最大化";
        AutomationProperties.SetName(MaximizeButton, isMaximized ? "还原" : "最大化");
        // Switches the button glyph between the restore shape and the maximize shape.
        MaximizeIcon.Data = Geometry.Parse(isMaximized
            ? "M 3,1 L 11,1 11,9 M 1,3 L 9,3 9,11 1,11 Z"
            : "M 1,1 L 11,1 11,11 1,11 Z");
        // Corners are square when maximized and rounded otherwise. The resize grip is hidden
        // because resizing only works in the normal state.
        WindowSurface.CornerRadius = new CornerRadius(isMaximized ? 0 : 18);
        WindowResizeGrip.Visibility = isMaximized ? Visibility.Collapsed : Visibility.Visible;

        // Minimizing only suspends hover. Returning to normal or maximized while visible also runs
        // the full restore sequence, which refreshes the region and activates the window.
        if (WindowState == WindowState.Minimized)
        {
            SuspendHoverUntilPointerEntry();
        }
        else if (IsVisible)
        {
            SuspendHoverUntilPointerEntry();
            RestoreVisibleWindow();
        }
    }

    /// <summary>
    /// Only acts when the window is activated while the hover controller has it hidden. In that
    /// case hover is suspended and the window is shown again.
    /// </summary>
    private void OnWindowActivated(object? sender, EventArgs eventArgs)
    {
        if (_hoverController?.IsHidden != true)
        {
            return;
        }

        SuspendHoverUntilPointerEntry();
        RestoreVisibleWindow();
    }

    private void ExitFromTray()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Applies the saved scale and the saved unscaled size. keepWindowPosition is false because
    /// this runs from the constructor, before the window has a placement of its own.
    /// </summary>
    private void RestoreWindowSize()
    {
        if (_appController == null)
        {
            return;
        }

        var scale = SessionStore.NormalizeUiScale(_appController.SessionStore.Data.UiScale);
        ApplyUiScale(scale, _appController.SessionStore.Data.WindowWidth, _appController.SessionStore.Data.WindowHeight, keepWindowPosition: false);
    }

    /// <summary>
    /// Stores the size divided by the UI scale, so the saved value does not depend on zoom. For
    /// example, 1272 × 888 at scale 1.2 is stored as 1060 × 740. When the window is maximized or
    /// minimized, RestoreBounds is used so that the normal size is kept.
    /// </summary>
    private void SaveWindowSize()
    {
        if (_appController == null)
        {
            return;
        }

        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;

        // Non-finite bounds, or bounds below the current minimums, are not saved. This keeps a bad
        // size out of the session.
        if (!double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) || bounds.Width < MinWidth || bounds.Height < MinHeight)
        {
            return;
        }

        var scale = CurrentUiScale;
        var unscaledWidth = Math.Round(bounds.Width / scale, 1);
        var unscaledHeight = Math.Round(bounds.Height / scale, 1);
        
        // A change under 0.1 in both dimensions is treated as unchanged, so Save is skipped.
        if (Math.Abs(_appController.SessionStore.Data.WindowWidth - unscaledWidth) < 0.1 &&
            Math.Abs(_appController.SessionStore.Data.WindowHeight - unscaledHeight) < 0.1)
        {
            return;
        }
        
        _appController.SessionStore.Data.WindowWidth = unscaledWidth;
        _appController.SessionStore.Data.WindowHeight = unscaledHeight;
        _appController.SessionStore.Save();
    }

    /// <summary>
    /// The live transform is the source of truth for the current scale. It is passed through
    /// NormalizeUiScale so the value always lies in the clamped range.
    /// </summary>
    private double CurrentUiScale => SessionStore.NormalizeUiScale(WindowScaleTransform.ScaleX);

    /// <summary>
    /// Handles Ctrl+0, Ctrl+Plus and Ctrl+Minus, including the numpad keys. Shift may be held, but
    /// Alt or Win cancel the shortcut. Marking the event handled keeps the focused control from
    /// also getting the key.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        var forbiddenModifiers = ModifierKeys.Alt | ModifierKeys.Windows;
        if ((Keyboard.Modifiers & forbiddenModifiers) != 0)
        {
            return;
        }

        // When Alt-like system handling is involved, WPF reports Key.System and puts the real key
        // in SystemKey.
        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        if (key is Key.D0 or Key.NumPad0)
        {
            SetUiScale(SessionStore.NeutralUiScale);
            eventArgs.Handled = true;
            return;
        }

        if (key is Key.OemPlus or Key.Add)
        {
            ChangeUiScale(UiScaleStep);
            eventArgs.Handled = true;
            return;
        }

        if (key is Key.OemMinus or Key.Subtract)
        {
            ChangeUiScale(-UiScaleStep);
            eventArgs.Handled = true;
        }
    }

    private void ChangeUiScale(double delta)
    {
        SetUiScale(CurrentUiScale + delta);
    }

    /// <summary>
    /// The zoom panel is shown even when the scale does not change, for example when already at a
    /// limit. The current size is divided by the old scale to get the unscaled size, then scaled
    /// again. For example, width 1060 at 1.0 stepped by 0.05 gives 1060 × 1.05 = 1113. Math.Max
    /// prevents division by a zero scale.
    /// </summary>
    private void SetUiScale(double scale)
    {
        if (_appController == null)
        {
            return;
        }

        var oldScale = CurrentUiScale;
        var normalized = SessionStore.NormalizeUiScale(scale);
        ShowZoomFeedback(normalized);
        if (Math.Abs(normalized - oldScale) < 0.0001)
        {
            return;
        }

        var unscaledSize = WindowState == WindowState.Normal
            ? new Size(Width, Height)
            : RestoreBounds.Size;
        var unscaledWidth = unscaledSize.Width / Math.Max(oldScale, 0.01);
        var unscaledHeight = unscaledSize.Height / Math.Max(oldScale, 0.01);

        ApplyUiScale(normalized, unscaledWidth, unscaledHeight, keepWindowPosition: true);
        // Scale and unscaled size are saved together, so RestoreWindowSize rebuilds the same
        // window on the next start.
        _appController.SessionStore.Data.UiScale = normalized;
        _appController.SessionStore.Data.WindowWidth = Math.Round(unscaledWidth, 1);
        _appController.SessionStore.Data.WindowHeight = Math.Round(unscaledHeight, 1);
        _appController.SessionStore.Save();
    }

    private void ShowZoomFeedback(double scale)
    {
        // For example, scale 1.05 shows as "105%".
        ZoomPercentText.Text = $"{Math.Round(scale * 100):0}%";
        // The buttons are disabled at the limits of the clamp range NormalizeUiScale applies.
        ZoomOutButton.IsEnabled = scale > SessionStore.MinimumUiScale;
        ZoomInButton.IsEnabled = scale < SessionStore.MaximumUiScale;
        ZoomFeedbackOverlay.Visibility = Visibility.Visible;
        // The mask update is deferred so it runs after the now-visible overlay has been laid out
        // and the dialog has a size.
        Dispatcher.BeginInvoke(UpdateZoomFeedbackMask);
        RestartZoomFeedbackTimer();
    }

    /// <summary>
    /// The auto-hide countdown runs only while the panel is visible and the pointer is not over the
    /// dialog. This stops the panel from vanishing under the cursor. Mouse leave restarts the
    /// countdown.
    /// </summary>
    private void RestartZoomFeedbackTimer()
    {
        _zoomFeedbackTimer.Stop();
        if (ZoomFeedbackOverlay.Visibility == Visibility.Visible && !ZoomFeedbackDialog.IsMouseOver)
        {
            _zoomFeedbackTimer.Start();
        }
    }

    private void HideZoomFeedback()
    {
        _zoomFeedbackTimer.Stop();
        ZoomFeedbackOverlay.Visibility = Visibility.Collapsed;
        DialogBackdropMask.Clear(ZoomPageLayer);
    }

    /// <summary>
    /// The backdrop mask is applied only in the transparent theme. In every other case it is
    /// cleared, including when the panel has been hidden.
    /// </summary>
    private void UpdateZoomFeedbackMask()
    {
        if (ZoomFeedbackOverlay.Visibility == Visibility.Visible && AppTheme.IsTransparent)
        {
            DialogBackdropMask.Apply(ZoomPageLayer, ZoomFeedbackDialog, 18);
        }
        else
        {
            DialogBackdropMask.Clear(ZoomPageLayer);
        }
    }

    private void OnZoomFeedbackSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        UpdateZoomFeedbackMask();
    }

    private void OnZoomFeedbackMouseEnter(object sender, MouseEventArgs eventArgs)
    {
        _zoomFeedbackTimer.Stop();
    }

    private void OnZoomFeedbackMouseLeave(object sender, MouseEventArgs eventArgs)
    {
        RestartZoomFeedbackTimer();
    }

    private void OnZoomOutClick(object sender, RoutedEventArgs eventArgs)
    {
        ChangeUiScale(-UiScaleStep);
    }

    private void OnZoomInClick(object sender, RoutedEventArgs eventArgs)
    {
        ChangeUiScale(UiScaleStep);
    }

    private void OnZoomResetClick(object sender, RoutedEventArgs eventArgs)
    {
        SetUiScale(SessionStore.NeutralUiScale);
    }

    private void OnZoomFeedbackMouseDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // Only a press on the overlay backdrop itself closes the panel. Presses on the dialog or
        // its children have a different OriginalSource.
        if (ReferenceEquals(eventArgs.OriginalSource, ZoomFeedbackOverlay))
        {
            HideZoomFeedback();
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// The transform and minimum sizes are always updated. While maximized or minimized, Width and
    /// Height are left alone so the restore size is not overwritten. Each dimension is clamped to
    /// the work area, and a non-finite value falls back to the base size times the scale. The old
    /// position is captured first so it can be put back after the resize.
    /// </summary>
    private void ApplyUiScale(double scale, double unscaledWidth, double unscaledHeight, bool keepWindowPosition)
    {
        var oldLeft = Left;
        var oldTop = Top;

        WindowScaleTransform.ScaleX = scale;
        WindowScaleTransform.ScaleY = scale;
        MinWidth = BaseMinWidth * scale;
        MinHeight = BaseMinHeight * scale;

        if (WindowState != WindowState.Normal)
        {
            _hoverController?.RefreshWindowRegion();
            return;
        }

        var workArea = GetCurrentMonitorWorkArea();
        // Math.Max keeps the maximum at least equal to the minimum. Math.Clamp throws when minimum
        // exceeds maximum, which would happen on a work area smaller than the scaled minimum size.
        Width = NormalizeWindowDimension(unscaledWidth * scale, MinWidth, Math.Max(MinWidth, workArea.Width), BaseWindowWidth * scale);
        Height = NormalizeWindowDimension(unscaledHeight * scale, MinHeight, Math.Max(MinHeight, workArea.Height), BaseWindowHeight * scale);

        if (keepWindowPosition && double.IsFinite(oldLeft) && double.IsFinite(oldTop))
        {
            Left = oldLeft;
            Top = oldTop;
            ClampWindowToWorkArea(workArea);
        }

        _hoverController?.RefreshWindowRegion();
    }

    /// <summary>
    /// First shrinks the window to fit the work area. It then shifts the window left or up until
    /// its right and bottom edges fit, and finally pins the top-left corner inside. For example,
    /// with a work area spanning 0–1920, Left 1500 and Width 600, Left becomes 1320.
    /// </summary>
    private void ClampWindowToWorkArea(Rect workArea)
    {
        if (!double.IsFinite(Left) || !double.IsFinite(Top))
        {
            return;
        }

        if (Width > workArea.Width)
        {
            Width = workArea.Width;
        }

        if (Height > workArea.Height)
        {
            Height = workArea.Height;
        }

        if (Left + Width > workArea.Right)
        {
            Left = Math.Max(workArea.Left, workArea.Right - Width);
        }

        if (Top + Height > workArea.Bottom)
        {
            Top = Math.Max(workArea.Top, workArea.Bottom - Height);
        }

        if (Left < workArea.Left)
        {
            Left = workArea.Left;
        }

        if (Top < workArea.Top)
        {
            Top = workArea.Top;
        }
    }

    /// <summary>
    /// Falls back to the primary work area when there is no handle yet, as during the call from the
    /// constructor, or when a native call fails.
    /// </summary>
    private Rect GetCurrentMonitorWorkArea()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return SystemParameters.WorkArea;
        }

        var monitor = NativeMethods.MonitorFromWindow(handle, NativeMethods.MonitorDefaultToNearest);
        if (monitor == IntPtr.Zero)
        {
            return SystemParameters.WorkArea;
        }

        var info = NativeMonitorInfo.Create();
        if (!NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return SystemParameters.WorkArea;
        }

        // Monitor rectangles are physical pixels, while WPF uses device-independent units.
        var dpiScale = GetDpiScale();
        var work = info.Work;
        return new Rect(work.Left / dpiScale.X, work.Top / dpiScale.Y, work.Width / dpiScale.X, work.Height / dpiScale.Y);
    }

    /// <summary>
    /// Reads the device transform's diagonal (M11, M22) and falls back to the visual's DPI, then to
    /// 1 if that is zero. For example, 144 DPI gives 1.5, so 2880 physical pixels become 1920
    /// units.
    /// </summary>
    private Point GetDpiScale()
    {
        var source = PresentationSource.FromVisual(this);
        var compositionTarget = source?.CompositionTarget;
        if (compositionTarget != null)
        {
            var scaleX = compositionTarget.TransformToDevice.M11;
            var scaleY = compositionTarget.TransformToDevice.M22;
            if (scaleX > 0 && scaleY > 0)
            {
                return new Point(scaleX, scaleY);
            }
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        return new Point(dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1, dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1);
    }

    /// <summary>
    /// A non-finite size uses the fallback. Both paths are clamped into [minimum, maximum].
    /// </summary>
    private static double NormalizeWindowDimension(double value, double minimum, double maximum, double fallback)
    {
        if (!double.IsFinite(value))
        {
            return Math.Clamp(fallback, minimum, maximum);
        }

        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// The shortcut controller sees each message first. Apart from that, only the taskbar system
    /// commands below can be marked handled. All other messages continue to default processing.
    /// </summary>
    private IntPtr WindowMessageHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (WindowShortcut?.HandleMessage(message, wParam) == true)
        {
            handled = true;
            return IntPtr.Zero;
        }

        switch (message)
        {
            case NativeMethods.WmGetMinMaxInfo:
            {
                // Writes the MINMAXINFO maximized size (offsets 8 and 12) and maximized position
                // (offsets 16 and 20). The position is given relative to the monitor's origin, so
                // a maximized window fills the working area and leaves the taskbar uncovered.
                // These are physical pixel values.
                var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
                Marshal.WriteInt32(lParam, 8, screen.WorkingArea.Width);
                Marshal.WriteInt32(lParam, 12, screen.WorkingArea.Height);
                Marshal.WriteInt32(lParam, 16, screen.WorkingArea.Left - screen.Bounds.Left);
                Marshal.WriteInt32(lParam, 20, screen.WorkingArea.Top - screen.Bounds.Top);
                // Left unhandled so the window's own handler still applies MinWidth and MinHeight
                // as the minimum track size.
                break;
            }
            case NativeMethods.WmSysCommand:
            {
                // Masks wParam down to the system command code before comparing it.
                var command = (int)(wParam.ToInt64() & NativeConstants.SystemCommandMask);
                // While hover has the window hidden, taskbar minimize or restore clicks are
                // handled as a restore instead. The restore is deferred, so it runs after the hook
                // returns.
                if (_hoverController?.IsHidden == true &&
                    (command == NativeMethods.ScMinimize || command == NativeMethods.ScRestore))
                {
                    Dispatcher.BeginInvoke(RestoreFromTaskbar);
                    handled = true;
                }
                break;
            }
            // Hover is suspended for the whole move or resize. When the move or resize ends, the
            // region is refreshed before hover resumes, and the new size is saved.
            case NativeMethods.WmEnterSizeMove:
                _hoverController?.BeginInteraction(SuspensionReason.WindowMoving);
                break;
            case NativeMethods.WmExitSizeMove:
                _hoverController?.RefreshWindowRegion();
                _hoverController?.EndInteraction(SuspensionReason.WindowMoving);
                SaveWindowSize();
                break;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Presses on buttons, sliders or thumbs are left to those controls. A double click is
    /// swallowed without maximizing, and dragging works only in the normal state.
    /// </summary>
    private void OnDragAreaMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.LeftButton != MouseButtonState.Pressed ||
            IsInteractiveTitleBarControl(eventArgs.OriginalSource as DependencyObject))
        {
            return;
        }

        if (eventArgs.ClickCount == 2)
        {
            eventArgs.Handled = true;
            return;
        }

        if (WindowState == WindowState.Normal)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Walks up the visual tree from the element that was pressed, so a press on content inside a
    /// button still counts as pressing the button.
    /// </summary>
    private static bool IsInteractiveTitleBarControl(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is ButtonBase or Slider or Thumb)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// Suspends hover before minimizing, so auto-hide does not act on the minimize and resumes only
    /// on a later mouse entry.
    /// </summary>
    private void OnMinimizeClick(object sender, RoutedEventArgs eventArgs)
    {
        SuspendHoverUntilPointerEntry();
        WindowState = WindowState.Minimized;
    }

    private void OnCloseClick(object sender, RoutedEventArgs eventArgs)
    {
        HideToTray();
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs eventArgs)
    {
        ToggleMaximize();
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        _geometry?.RefreshWindowRegion();
    }

    private void OnResizeGripMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.ChangedButton != MouseButton.Left || WindowState != WindowState.Normal)
        {
            return;
        }

        var handle = new WindowInteropHelper(this).Handle;
        NativeMethods.ReleaseCapture();
        // HitTestBottomRight is the HTBOTTOMRIGHT hit-test code. Sending it as a non-client press
        // lets the system run a native resize from the grip. The mouse capture is released first,
        // or the system would not take over the drag.
        NativeMethods.SendMessage(handle, NativeMethods.WmNcLButtonDown, NativeConstants.HitTestBottomRight, 0);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Each border element's Tag holds a decimal hit-test code, which is sent as a non-client press
    /// so the system runs the resize for that edge. int.Parse throws if a Tag is not a number.
    /// </summary>
    private void OnResizeBorderMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.ChangedButton != MouseButton.Left || WindowState != WindowState.Normal)
        {
            return;
        }

        if (sender is not FrameworkElement { Tag: string tag })
        {
            return;
        }

        eventArgs.Handled = true;
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(new WindowInteropHelper(this).Handle, NativeMethods.WmNcLButtonDown, int.Parse(tag), 0);
    }

    /// <summary>
    /// Ignored on LoginView. Turning transparency off closes the colour settings first, which
    /// flushes any pending colour save, before the flag is saved and the theme reapplied.
    /// </summary>
    private void OnTransparencyClick(object sender, RoutedEventArgs eventArgs)
    {
        if (_appController == null || _currentView is LoginView)
        {
            return;
        }

        _appController.SessionStore.Data.StudyTransparencyEnabled = !_appController.SessionStore.Data.StudyTransparencyEnabled;
        if (!_appController.SessionStore.Data.StudyTransparencyEnabled)
        {
            CloseColorSettings();
        }
        _appController.SessionStore.Save();
        ApplyStudyTheme();
    }

    private void InitializeTransparentColorControls()
    {
        if (_appController == null)
        {
            return;
        }

        // The normalized colour string is written back into the session but not saved here. A
        // later Save persists it.
        var normalized = AppTheme.NormalizeTransparentInkColor(_appController.SessionStore.Data.TransparentInkColor);
        _appController.SessionStore.Data.TransparentInkColor = normalized;
        AppTheme.TryParseTransparentInkColor(normalized, out Color color);
        SynchronizeTransparentColorControls(color);
    }

    /// <summary>
    /// Opens only when transparency is on. The controls are resynced from the store each time the
    /// panel opens, and the mask is deferred until after layout.
    /// </summary>
    private void OnOpenColorSettingsClick(object sender, RoutedEventArgs eventArgs)
    {
        if (_appController?.SessionStore.Data.StudyTransparencyEnabled != true)
        {
            return;
        }

        InitializeTransparentColorControls();
        ColorSettingsOverlay.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(UpdateColorSettingsBackdropMask);
    }

    private void OnCloseColorSettingsClick(object sender, RoutedEventArgs eventArgs)
    {
        CloseColorSettings();
    }

    private void OnColorSettingsOverlayMouseDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (ReferenceEquals(eventArgs.OriginalSource, ColorSettingsOverlay))
        {
            CloseColorSettings();
        }
    }

    private void OnColorSettingsOverlaySizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        if (ColorSettingsOverlay.Visibility == Visibility.Visible)
        {
            UpdateColorSettingsBackdropMask();
        }
    }

    private void UpdateColorSettingsBackdropMask()
    {
        // The mask is applied to ContentHost around the colour dialog. CloseColorSettings clears
        // it again.
        DialogBackdropMask.Apply(ContentHost, ColorSettingsDialog, 18);
    }

    private void OnTransparentColorWheelChanged(object sender, RoutedPropertyChangedEventArgs<Color> eventArgs)
    {
        if (_updatingTransparentColorControls || _appController == null)
        {
            return;
        }

        ApplyTransparentInkColor(eventArgs.NewValue);
    }

    /// <summary>
    /// Stores the normalized opacity and updates only the text, preview and theme. It does not go
    /// through ApplyTransparentInkColor, so the stored colour is unchanged. The save is debounced.
    /// </summary>
    private void OnColorOpacitySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> eventArgs)
    {
        if (_updatingTransparentColorControls || _appController == null)
        {
            return;
        }

        var opacity = AppTheme.NormalizeTransparentInkOpacity(eventArgs.NewValue);
        _appController.SessionStore.Data.TransparentInkOpacity = opacity;
        UpdateColorOpacityTextAndPreview(TransparentColorWheel.SelectedColor, opacity);
        ApplyStudyTheme();
        ScheduleTransparentColorSave();
    }

    private void OnColorHexInputChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (_updatingTransparentColorControls || _appController == null)
        {
            return;
        }

        // Rewrites the text in uppercase under the guard, keeping the caret where it was. Without
        // the guard, the rewrite would re-enter this handler.
        var uppercase = ColorHexInput.Text.ToUpperInvariant();
        if (!string.Equals(ColorHexInput.Text, uppercase, StringComparison.Ordinal))
        {
            var caret = ColorHexInput.CaretIndex;
            _updatingTransparentColorControls = true;
            try
            {
                ColorHexInput.Text = uppercase;
                ColorHexInput.CaretIndex = Math.Min(caret, uppercase.Length);
            }
            finally
            {
                _updatingTransparentColorControls = false;
            }
        }

        // Invalid input shows the error and a red border but leaves the stored colour unchanged.
        // Valid input clears the error and applies the colour.
        if (!AppTheme.TryParseTransparentInkColor(ColorHexInput.Text, out Color color))
        {
            ColorHexErrorText.Visibility = Visibility.Visible;
            ColorHexInput.SetResourceReference(Control.BorderBrushProperty, "RedBrush");
            return;
        }

        ColorHexErrorText.Visibility = Visibility.Collapsed;
        ColorHexInput.SetResourceReference(Control.BorderBrushProperty, "CardBorderBrush");
        ApplyTransparentInkColor(color);
    }

    /// <summary>
    /// Resets opacity to 1 and the colour to the default, then saves immediately instead of waiting
    /// for the debounce.
    /// </summary>
    private void OnResetTransparentColorClick(object sender, RoutedEventArgs eventArgs)
    {
        AppTheme.TryParseTransparentInkColor(AppTheme.DefaultTransparentInkColor, out Color defaultColor);
        if (_appController != null)
        {
            _appController.SessionStore.Data.TransparentInkOpacity = 1;
        }

        ApplyTransparentInkColor(defaultColor, saveImmediately: true);
    }

    /// <summary>
    /// Stores the colour as #RRGGBB and drops alpha, since opacity is kept separately. For example,
    /// R 255, G 128, B 0 becomes "#FF8000". The resync also rewrites the hex box, which the guard
    /// keeps from looping back here.
    /// </summary>
    private void ApplyTransparentInkColor(Color color, bool saveImmediately = false)
    {
        if (_appController == null)
        {
            return;
        }

        _appController.SessionStore.Data.TransparentInkColor = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        SynchronizeTransparentColorControls(color);
        ApplyStudyTheme();
        if (saveImmediately)
        {
            // The pending flag is set first because FlushTransparentColorSave only saves when it
            // is set.
            _transparentColorSavePending = true;
            FlushTransparentColorSave();
        }
        else
        {
            ScheduleTransparentColorSave();
        }
    }

    /// <summary>
    /// The guard is reset in finally, so an exception while writing the controls cannot leave every
    /// colour handler disabled.
    /// </summary>
    private void SynchronizeTransparentColorControls(Color color)
    {
        _updatingTransparentColorControls = true;
        try
        {
            TransparentColorWheel.SelectedColor = color;
            var opacity = AppTheme.NormalizeTransparentInkOpacity(_appController?.SessionStore.Data.TransparentInkOpacity ?? 1);
            ColorOpacitySlider.Value = opacity;
            ColorHexInput.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            UpdateColorOpacityTextAndPreview(color, opacity);
            ColorHexErrorText.Visibility = Visibility.Collapsed;
            ColorHexInput.SetResourceReference(Control.BorderBrushProperty, "CardBorderBrush");
        }
        finally
        {
            _updatingTransparentColorControls = false;
        }
    }

    private void UpdateColorOpacityTextAndPreview(Color color, double opacity)
    {
        var normalized = AppTheme.NormalizeTransparentInkOpacity(opacity);
        // Alpha is the normalized opacity scaled to 0–255. For example, 0.5 gives 50% and alpha
        // 128.
        ColorOpacityPercentText.Text = $"{(int)Math.Round(normalized * 100)}%";
        ColorPreviewSwatch.Background = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Round(normalized * 255),
            color.R,
            color.G,
            color.B));
    }

    /// <summary>
    /// Each call restarts the 250 ms timer, so a burst of slider or wheel changes produces one
    /// Save, 250 ms after the last change.
    /// </summary>
    private void ScheduleTransparentColorSave()
    {
        _transparentColorSavePending = true;
        _transparentColorSaveTimer.Stop();
        _transparentColorSaveTimer.Start();
    }

    private void OnTransparentColorSaveTimerTick(object? sender, EventArgs eventArgs)
    {
        FlushTransparentColorSave();
    }

    /// <summary>
    /// Stops the timer in every case, then saves only if edits are pending and the controller
    /// exists.
    /// </summary>
    private void FlushTransparentColorSave()
    {
        _transparentColorSaveTimer.Stop();
        if (!_transparentColorSavePending || _appController == null)
        {
            return;
        }

        _transparentColorSavePending = false;
        _appController.SessionStore.Save();
    }

    /// <summary>
    /// Always clears the mask and flushes, even when the overlay was already collapsed. Navigate
    /// and HideToTray rely on this to persist pending edits.
    /// </summary>
    private void CloseColorSettings()
    {
        if (ColorSettingsOverlay.Visibility == Visibility.Visible)
        {
            ColorSettingsOverlay.Visibility = Visibility.Collapsed;
        }

        DialogBackdropMask.Clear(ContentHost);
        FlushTransparentColorSave();
    }

    /// <summary>
    /// Reads IsChecked after the toggle has flipped it, so enabled is the new state. That state is
    /// saved, pushed to the hover controller, and reflected in the tooltip.
    /// </summary>
    private void OnHoverHideClick(object sender, RoutedEventArgs eventArgs)
    {
        if (_appController == null || _currentView is LoginView)
        {
            return;
        }

        var enabled = HoverHideButton.IsChecked == true;
        _appController.SessionStore.Data.HoverAutoHideEnabled = enabled;
        _appController.SessionStore.Save();

        _hoverController?.SetEnabled(enabled);
        UpdateHoverHideButton();
    }

    private void UpdateHoverHideButton()
    {
        var enabled = _appController?.SessionStore.Data.HoverAutoHideEnabled == true;
        HoverHideButton.IsChecked = enabled;
        HoverHideButton.ToolTip = enabled ? "已开启：鼠标移出窗口后隐藏" : "已关闭：窗口保持显示";
    }

    /// <summary>
    /// Public entry point for other code to reapply the theme after changing theme-related session
    /// data.
    /// </summary>
    public void RefreshStudyTheme()
    {
        ApplyStudyTheme();
    }

    /// <summary>
    /// Study views show the transparency and hover buttons. Transparency applies only when the
    /// current view is a study view and the session flag is set, and the colour button appears only
    /// while transparency is active. If transparency ends while the colour panel is open, the panel
    /// is closed. The zoom mask is refreshed last because it depends on AppTheme.IsTransparent.
    /// </summary>
    private void ApplyStudyTheme()
    {
        var hasTheme = _currentView is HomeView or QuestionView or ReportView or AnalysisView or CollectionsView or PracticeHistoryView;
        var transparent = hasTheme && _appController?.SessionStore.Data.StudyTransparencyEnabled == true;
        TransparencyButton.Visibility = hasTheme ? Visibility.Visible : Visibility.Collapsed;
        ColorSettingsButton.Visibility = transparent ? Visibility.Visible : Visibility.Collapsed;
        HoverHideButton.Visibility = hasTheme ? Visibility.Visible : Visibility.Collapsed;
        UpdateHoverHideButton();

        var transparentInkColor = _appController?.SessionStore.Data.TransparentInkColor
            ?? AppTheme.DefaultTransparentInkColor;
        var transparentInkOpacity = _appController?.SessionStore.Data.TransparentInkOpacity
            ?? 1;
        AppTheme.Apply(
            transparent,
            _currentView is HomeView,
            transparentInkColor,
            transparentInkOpacity);
        if (!transparent && ColorSettingsOverlay.Visibility == Visibility.Visible)
        {
            CloseColorSettings();
        }
        (_currentView as IStudyThemeAware)?.OnStudyThemeChanged();
        UpdateZoomFeedbackMask();
    }
}
