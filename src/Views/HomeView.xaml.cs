/*
 * Drives the home screen: it loads exam banks and the practice menu tree from the API, and lets
 * the user pick a bank, a practice type, a past exam paper or a menu entry to start a session
 * through AppController. It also edits practice settings and keyboard shortcuts in overlay
 * dialogs. A full refresh first fetches banks, saves them to SessionStore and fills the combo box,
 * then loads menus for the selected bank and effective practice type and regroups them into
 * MenuSections. Overlay dialogs, the bank drop-down and the past-exam menu all drive one
 * DialogBackdropMask, whose region follows whichever of them is open. Practice settings stay in
 * pending fields until the user confirms them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;
using IxmeVel.Windows.Windowing;

namespace IxmeVel.Windows.Views;

public partial class HomeView : UserControl, IStudyThemeAware
{
    /// <summary>
    /// All API calls, navigation, session data and persistence go through this controller; the view
    /// keeps only UI state of its own.
    /// </summary>
    private readonly AppController _controller;
    /// <summary>
    /// True while the window-toggle shortcut is being recorded; OnWindowShortcutKeyDown ignores
    /// keys unless this is set.
    /// </summary>
    private bool _capturingWindowShortcut;
    /// <summary>
    /// Set on Loaded and cleared on Unloaded so that the PreviewKeyDown subscription on the host
    /// window is added and removed in pairs.
    /// </summary>
    private MainWindow? _shortcutWindow;

    /// <summary>
    /// Distinguishes the first Loaded, which triggers a network refresh, from later Loaded events,
    /// which only restore the scroll position.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Captured on Unloaded so that returning to this view scrolls back to where the user left off.
    /// </summary>
    private double _savedScrollOffset;
    /// <summary>
    /// Set while ApplyExamBanks repopulates the combo box, so that the SelectionChanged it raises
    /// is not treated as a user choice.
    /// </summary>
    private bool _updatingBankSelection;
    private bool _bankPopupOpen;
    /// <summary>
    /// The past-exam context menu that is currently open, or null; it is used both to size the
    /// backdrop and to ignore events from older menus.
    /// </summary>
    private ContextMenu? _realExamMenu;
    private bool _hasRealExamVip;
    /// <summary>
    /// Re-entrancy guard for StartPracticeAsync, so that several triggers while one open is in
    /// flight start only one session.
    /// </summary>
    private bool _startingPractice;
    /// <summary>
    /// The dialog border that the backdrop mask should cut around; null when no overlay dialog is
    /// open.
    /// </summary>
    private Border? _activeDialog;
    /// <summary>
    /// Exam mode chosen in the settings dialog (0 or 1), written to SessionStore only on confirm.
    /// </summary>
    private int _pendingExamMode;
    /// <summary>
    /// Working copy of the question shortcuts edited in the dialog; it is keyed by the action name
    /// and is replaced with a copy of the saved bindings each time the dialog opens.
    /// </summary>
    private Dictionary<string, string> _pendingShortcutBindings = QuestionKeyboardShortcuts.CreateDefaults();
    /// <summary>
    /// The question action whose key is being recorded, or null when no capture is in progress.
    /// </summary>
    private QuestionShortcutAction? _capturingShortcutAction;
    public ObservableCollection<ExamBank> ExamBanks { get; } = new();
    public ObservableCollection<CardMenu> Menus { get; } = new();
    public ObservableCollection<HomeMenuSection> MenuSections { get; } = new();
    public ObservableCollection<RealExamSummary> RealExams { get; } = new();

    public HomeView(AppController controller)
    {
        // DataContext is the view itself, so XAML bindings resolve directly against the public
        // collections below.
        InitializeComponent();
        _controller = controller;
        DataContext = this;
        // The window is only reachable once the view is in the visual tree, so the window-level
        // key hook is attached here rather than in the constructor.
        Loaded += (_, _) =>
        {
            _shortcutWindow = Window.GetWindow(this) as MainWindow;
            if (_shortcutWindow is not null) _shortcutWindow.PreviewKeyDown += OnWindowShortcutKeyDown;
        };
        Unloaded += (_, _) =>
        {
            // Cancelling the capture before detaching ensures the window's shortcut controller is
            // not left with IsRecording set after this view goes away.
            _savedScrollOffset = HomeScrollViewer.VerticalOffset;
            CancelWindowShortcutCapture();
            if (_shortcutWindow is not null) _shortcutWindow.PreviewKeyDown -= OnWindowShortcutKeyDown;
            _shortcutWindow = null;
        };
        EnvironmentButton.Visibility = _controller.SessionStore.CanSwitchEnvironment ? Visibility.Visible : Visibility.Collapsed;
        BankComboBox.ItemsSource = ExamBanks;
        // Shows the cached bank list and selection straight away; OnLoaded later replaces it with
        // the server's list.
        ApplyExamBanks(_controller.SessionStore.CurrentExamBankList, _controller.SessionStore.CurrentExamBankId);
        UpdatePracticeSettingsText();
        UpdateTypeButtons();
    }

    /// <summary>
    /// Only the first Loaded performs the network refresh; later ones (for example after navigating
    /// back) keep the existing menus and just restore the scroll offset.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        if (_initialized)
        {
            RestoreScrollPosition();
            return;
        }

        _initialized = true;
        await RefreshExamBanksAndMenusAsync();
    }

    private void RestoreScrollPosition()
    {
        // Deferred to Loaded priority so that the scroll viewer has measured its content;
        // scrolling earlier could clamp the offset to a smaller extent.
        _ = Dispatcher.BeginInvoke(() => HomeScrollViewer.ScrollToVerticalOffset(_savedScrollOffset), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Prefers the combo box selection and falls back to the stored id, so it has a value even
    /// before any bank is selected.
    /// </summary>
    private string CurrentExamBankId => (BankComboBox.SelectedItem as ExamBank)?.Id ?? _controller.SessionStore.CurrentExamBankId;

    /// <summary>
    /// Falls back from the combo selection to the cached bank list and finally to a placeholder
    /// whose Name equals the id, so callers always get a non-null bank.
    /// </summary>
    private ExamBank CurrentBank =>
        (BankComboBox.SelectedItem as ExamBank) ??
        _controller.SessionStore.CurrentExamBankList.FirstOrDefault(bank => bank.Id == CurrentExamBankId) ??
        new ExamBank { Id = CurrentExamBankId, Name = CurrentExamBankId };

    /// <summary>
    /// Ordinal substring check on the bank name against two literal markers; a match locks the
    /// practice type and hides the type switch.
    /// </summary>
    private bool IsXingCeBank => CurrentBank.Name.Contains("行测", System.StringComparison.Ordinal) || CurrentBank.Name.Contains("行政职业能力", System.StringComparison.Ordinal);
    /// <summary>
    /// Matching banks always use type 2; every other bank uses the stored PracticeType.
    /// </summary>
    private int EffectivePracticeType => IsXingCeBank ? 2 : _controller.SessionStore.Data.PracticeType;

    private void OnOpenPracticeHistoryClick(object sender, RoutedEventArgs eventArgs)
    {
        _controller.ShowHistory(CurrentBank);
    }

    private void OnOpenCollectionsClick(object sender, MouseButtonEventArgs eventArgs)
    {
        _controller.ShowCollections(CurrentBank);
    }

    /// <summary>
    /// Bank failures are downgraded to a warning so that menus can still load for the current
    /// (cached) bank id; menu failures are reported on their own or appended after the warning.
    /// </summary>
    private async Task RefreshExamBanksAndMenusAsync(bool clearMenus = false)
    {
        SetBusy(true);
        MessageText.Text = "";
        if (clearMenus)
        {
            ClearMenus();
        }

        string? configWarning = null;
        try
        {
            // Passing the current id lets the server keep the user's selection when it still
            // exists in the returned list.
            await RefreshExamBanksAsync(CurrentExamBankId);
        }
        catch (Exception exception)
        {
            // An unauthorized error is handed to the controller and ends the refresh at once,
            // before menus are requested.
            if (_controller.HandleUnauthorized(exception)) return;
            configWarning = $"考试类型加载失败，已使用本地缓存：{exception.Message}";
        }

        try
        {
            await LoadMenusCoreAsync();
            if (configWarning is not null)
            {
                MessageText.Text = configWarning;
            }
        }
        catch (Exception exception)
        {
            if (_controller.HandleUnauthorized(exception)) return;
            MessageText.Text = configWarning is null
                ? $"题型加载失败：{exception.Message}"
                : $"{configWarning}\n题型加载失败：{exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Blank ids or names are dropped and duplicate ids keep their first entry (ordinal
    /// comparison). For example, banks [A, A', B] with A and A' sharing an id become [A, B].
    /// </summary>
    private async Task RefreshExamBanksAsync(string requestedExamBankId)
    {
        var request = new System.Text.Json.Nodes.JsonObject { ["examBankId"] = requestedExamBankId };
        var config = await _controller.ApiClient.PostAsync<InitConfigResponse>("/common/getInitConfig", request, requestedExamBankId);
        var banks = (config.ExamBankList ?? [])
            .Where(bank => !string.IsNullOrWhiteSpace(bank.Id) && !string.IsNullOrWhiteSpace(bank.Name))
            .GroupBy(bank => bank.Id, System.StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        if (banks.Count == 0)
        {
            // An empty list counts as a failure, so the caller falls back to the cached banks
            // rather than showing an empty combo box.
            throw new ApiException("服务器没有返回可用的考试类型");
        }

        // The requested id is kept only if the server still lists it; otherwise the first bank
        // becomes selected and is persisted.
        var selectedBankId = banks.Any(bank => bank.Id == requestedExamBankId) ? requestedExamBankId : banks[0].Id;
        _controller.SessionStore.SaveExamBankConfiguration(banks, selectedBankId);
        ApplyExamBanks(banks, selectedBankId);
    }

    /// <summary>
    /// Reloads menus only, keeping the bank list; used when the practice type changes.
    /// </summary>
    private async Task LoadMenusAsync(bool clearMenus = false)
    {
        SetBusy(true);
        MessageText.Text = "";
        if (clearMenus)
        {
            ClearMenus();
        }

        try
        {
            await LoadMenusCoreAsync();
        }
        catch (Exception exception)
        {
            if (_controller.HandleUnauthorized(exception)) return;
            MessageText.Text = $"题型加载失败：{exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The bank id is read once, so the request and its routing argument stay consistent even if
    /// the selection changes while the call is awaited.
    /// </summary>
    private async Task LoadMenusCoreAsync()
    {
        var requestExamBankId = CurrentExamBankId;
        var request = new System.Text.Json.Nodes.JsonObject
        {
            ["examBankId"] = requestExamBankId,
            ["questionBanksType"] = EffectivePracticeType
        };
        var list = await _controller.ApiClient.PostAsync<List<CardMenu>>("/common/getCardMenu", request, requestExamBankId);
        // The collection is cleared only after the request succeeds, so a failed load leaves the
        // previous menus visible unless the caller cleared them beforehand.
        Menus.Clear();
        foreach (var item in list)
        {
            Menus.Add(item);
        }

        RebuildMenuSections();
    }

    private async void OnBankSelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        // Skips changes made before the first load and those raised by ApplyExamBanks, so only
        // real user picks trigger a save and a reload.
        if (!_initialized || _updatingBankSelection || BankComboBox.SelectedItem is not ExamBank bank)
        {
            return;
        }

        _controller.SessionStore.SaveExamBankSelection(bank.Id);
        // Past-exam results and VIP state belong to the previous bank, so they are discarded
        // before reloading.
        ClearRealExamState();
        await RefreshExamBanksAndMenusAsync(true);
    }

    private void OnBankDropDownOpened(object? sender, System.EventArgs eventArgs)
    {
        _bankPopupOpen = true;
        // Deferred so that the popup has been laid out and has a non-zero size before the mask is
        // computed.
        _ = Dispatcher.BeginInvoke(UpdateBankPopupBackdropMask);
    }

    private void OnBankDropDownClosed(object? sender, System.EventArgs eventArgs)
    {
        _bankPopupOpen = false;
        // The mask stays in place while an overlay dialog owns it.
        if (_activeDialog is null)
        {
            DialogBackdropMask.Clear(HomePageContent);
        }
    }

    private void OnBankPopupBorderSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        if (_bankPopupOpen)
        {
            _ = Dispatcher.BeginInvoke(UpdateBankPopupBackdropMask);
        }
    }

    /// <summary>
    /// The popup border lives in the combo box template, so it is looked up by name; a zero size
    /// means it has not been measured yet and is skipped until SizeChanged arrives.
    /// </summary>
    private void UpdateBankPopupBackdropMask()
    {
        if (!_bankPopupOpen ||
            BankComboBox.Template.FindName("BankPopupBorder", BankComboBox) is not Border popupBorder ||
            popupBorder.ActualWidth <= 0 ||
            popupBorder.ActualHeight <= 0)
        {
            return;
        }

        try
        {
            // The popup is hosted outside the view's visual tree, so its corner is mapped through
            // screen coordinates into HomePageContent space before being passed to
            // DialogBackdropMask.Apply.
            var topLeft = popupBorder.PointToScreen(new Point(0, 0));
            var local = HomePageContent.PointFromScreen(topLeft);
            DialogBackdropMask.Apply(
                HomePageContent,
                new Rect(local.X, local.Y, popupBorder.ActualWidth, popupBorder.ActualHeight),
                popupBorder.CornerRadius.TopLeft);
        }
        catch (InvalidOperationException)
        {
            // The popup source became invisible while Windows was reporting its final bounds.
        }
    }

    /// <summary>
    /// Exams are reloaded on every click and a new ContextMenu is built each time; if loading fails
    /// the menu is not shown at all.
    /// </summary>
    private async void OnOpenRealExamClick(object sender, RoutedEventArgs eventArgs)
    {
        if (!await LoadRealExamsAsync())
        {
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = RealExamButton,
            Placement = PlacementMode.Bottom,
            MinWidth = System.Math.Max(RealExamButton.ActualWidth, 360),
            Style = (Style)FindResource("RealExamContextMenu")
        };
        menu.Opened += OnRealExamMenuOpened;
        menu.Closed += OnRealExamMenuClosed;
        menu.SizeChanged += OnRealExamMenuSizeChanged;
        if (RealExams.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "暂无历年真题", IsEnabled = false });
        }
        else
        {
            foreach (var exam in RealExams)
            {
                var item = new MenuItem
                {
                    Header = CreateRealExamMenuHeader(exam, _hasRealExamVip)
                };
                // Each item's lambda captures its own exam from the foreach variable, so clicks
                // open the matching paper.
                item.Click += async (_, _) => await OpenRealExamAsync(exam);
                menu.Items.Add(item);
            }
        }

        menu.IsOpen = true;
    }

    private void OnRealExamMenuOpened(object sender, RoutedEventArgs eventArgs)
    {
        // Remembers the open instance so that size and close events from any previously built menu
        // can be told apart.
        _realExamMenu = (ContextMenu)sender;
        _ = Dispatcher.BeginInvoke(UpdateRealExamMenuBackdropMask);
    }

    private void OnRealExamMenuClosed(object sender, RoutedEventArgs eventArgs)
    {
        // A menu closing after a newer one has opened must not clear the newer reference.
        if (ReferenceEquals(_realExamMenu, sender))
        {
            _realExamMenu = null;
        }

        // The mask is cleared only when neither a dialog nor the bank drop-down still needs it.
        if (_activeDialog is null && !_bankPopupOpen)
        {
            DialogBackdropMask.Clear(HomePageContent);
        }
    }

    private void OnRealExamMenuSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        if (ReferenceEquals(_realExamMenu, sender))
        {
            _ = Dispatcher.BeginInvoke(UpdateRealExamMenuBackdropMask);
        }
    }

    private void UpdateRealExamMenuBackdropMask()
    {
        // The pattern also rejects a closed menu, and a zero size means layout has not yet run.
        if (_realExamMenu is not { IsOpen: true } menu || menu.ActualWidth <= 0 || menu.ActualHeight <= 0)
        {
            return;
        }

        try
        {
            var topLeft = menu.PointToScreen(new Point(0, 0));
            var local = HomePageContent.PointFromScreen(topLeft);
            DialogBackdropMask.Apply(
                HomePageContent,
                new Rect(local.X, local.Y, menu.ActualWidth, menu.ActualHeight),
                12);
        }
        catch (InvalidOperationException)
        {
            // The context menu source may become invisible while Windows is reporting its final bounds.
        }
    }

    /// <summary>
    /// Returns false when loading fails, after reporting the error or handing an unauthorized error
    /// to the controller; the button stays disabled during the load and is re-enabled in finally.
    /// </summary>
    private async Task<bool> LoadRealExamsAsync()
    {
        ClearRealExamState();
        RealExamButton.IsEnabled = false;
        try
        {
            // Pages of 10 are requested until a short page arrives, with at most 50 pages. For
            // example, 23 exams come back as pages of 10, 10 and 3, and the loop stops after page
            // 3.
            for (var page = 1; page <= 50; page++)
            {
                var request = new System.Text.Json.Nodes.JsonObject
                {
                    ["examBankId"] = CurrentExamBankId,
                    ["page"] = page,
                    ["pageSize"] = 10
                };
                var exams = await _controller.ApiClient.PostAsync<List<RealExamSummary>>(
                    "/exam/getRealExamList", request, CurrentExamBankId);
                // Entries with a blank id or name are skipped, and an id already collected on an
                // earlier page is not added again.
                foreach (var exam in exams.Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Name) && RealExams.All(existing => existing.Id != item.Id)))
                {
                    RealExams.Add(exam);
                }

                if (exams.Count < 10)
                {
                    break;
                }
            }

            // The VIP check is made only when at least one exam requires VIP.
            if (RealExams.Any(exam => exam.RequiresVip))
            {
                try
                {
                    _hasRealExamVip = await _controller.HasCurrentVipAsync(CurrentExamBankId);
                }
                catch (ApiException exception) when (exception.IsUnauthorized)
                {
                    throw;
                }
                catch
                {
                    _hasRealExamVip = false;
                }
            }

            return true;
        }
        catch (Exception exception)
        {
            if (_controller.HandleUnauthorized(exception)) return false;
            MessageText.Text = $"试卷加载失败：{exception.Message}";
            return false;
        }
        finally
        {
            RealExamButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the item content: a lock icon when the exam needs VIP and the user lacks it, then the
    /// exam name.
    /// </summary>
    private static UIElement CreateRealExamMenuHeader(RealExamSummary exam, bool hasVip)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (exam.RequiresVip && !hasVip)
        {
            var lockIcon = new Path
            {
                Width = 13,
                Height = 15,
                Margin = new Thickness(0, 0, 8, 0),
                Data = Geometry.Parse("M4,6 L4,4.5 A3,3 0 0 1 10,4.5 L10,6 M2.5,6 L11.5,6 L11.5,13.5 L2.5,13.5 Z"),
                Fill = Brushes.Transparent,
                StrokeThickness = 1.4,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform
            };
            // A resource reference rather than a fixed brush, so the icon stroke follows
            // PrimaryBrush when the theme resources change.
            lockIcon.SetResourceReference(Shape.StrokeProperty, "PrimaryBrush");
            panel.Children.Add(lockIcon);
        }

        panel.Children.Add(new TextBlock
        {
            Text = exam.Name,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    private async Task OpenRealExamAsync(RealExamSummary exam)
    {
        SetBusy(true);
        try
        {
            var session = await _controller.OpenRealExamAsync(exam, CurrentBank);
            _controller.ShowQuestions(session);
        }
        catch (Exception exception)
        {
            if (_controller.HandleUnauthorized(exception)) return;
            // A membership denial opens the purchase page instead of showing an error message.
            if (exception is ApiException apiException && apiException.IsMembershipDenied)
            {
                _controller.ShowPurchase();
                return;
            }

            MessageText.Text = $"试卷详情加载失败：{exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ClearRealExamState()
    {
        RealExams.Clear();
        _hasRealExamVip = false;
    }

    private async void OnTypeOneClick(object sender, RoutedEventArgs eventArgs) => await SelectTypeAsync(1);
    private async void OnTypeTwoClick(object sender, RoutedEventArgs eventArgs) => await SelectTypeAsync(2);

    private async Task SelectTypeAsync(int type)
    {
        // Ignored when the bank locks the type or when the type is already selected, so repeated
        // clicks do not trigger a reload.
        if (IsXingCeBank || _controller.SessionStore.Data.PracticeType == type)
        {
            return;
        }

        // The choice is saved before the menus reload, so LoadMenusCoreAsync reads the new type
        // through EffectivePracticeType.
        _controller.SessionStore.Data.PracticeType = type;
        _controller.SessionStore.Save();
        UpdateTypeButtons();
        await LoadMenusAsync();
    }

    private void UpdateTypeButtons()
    {
        // Any stored value other than 2 is displayed as type 1.
        var type = EffectivePracticeType == 2 ? 2 : 1;
        PracticeTypeSwitch.Visibility = IsXingCeBank ? Visibility.Collapsed : Visibility.Visible;
        PracticeTitle.Text = type == 1 ? "按题型刷题" : "按知识点刷题";
        StyleTypeButton(TypeButton1, type == 1);
        StyleTypeButton(TypeButton2, type == 2);
    }

    private static void StyleTypeButton(Button button, bool selected)
    {
        StyleSelectionButton(button, selected);
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium;
    }

    /// <summary>
    /// Clearing the selection on the container lets the same item raise SelectedItemChanged again
    /// when it is clicked a second time.
    /// </summary>
    private async void OnMenuSelected(object sender, RoutedPropertyChangedEventArgs<object> eventArgs)
    {
        if (eventArgs.NewValue is not CardMenu menu) return;
        if (sender is TreeView tree) FindMenuContainer(tree, menu)?.SetCurrentValue(TreeViewItem.IsSelectedProperty, false);
        await StartPracticeAsync(menu);
    }

    private async void OnMenuNameClick(object sender, RoutedEventArgs eventArgs)
    {
        // Marked handled so the click does not also bubble up to the row handler.
        eventArgs.Handled = true;
        if (sender is FrameworkElement { DataContext: CardMenu menu })
        {
            await StartPracticeAsync(menu);
        }
    }

    private async void OnMenuRowMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (sender is not FrameworkElement { DataContext: CardMenu menu })
        {
            return;
        }

        eventArgs.Handled = true;
        await StartPracticeAsync(menu);
    }

    /// <summary>
    /// Depth-first search through generated containers; items whose container does not exist (for
    /// example under a collapsed node) and their descendants are not searched.
    /// </summary>
    private static TreeViewItem? FindMenuContainer(ItemsControl parent, CardMenu menu)
    {
        foreach (var item in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem container)
            {
                continue;
            }

            if (item == menu)
            {
                return container;
            }

            if (FindMenuContainer(container, menu) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Forwards the wheel to the outer scroll viewer so the inner menu tree does not swallow
    /// scrolling. For example, offset 300 with a Delta of 120 scrolls to 180.
    /// </summary>
    private void OnMenuMouseWheel(object sender, MouseWheelEventArgs eventArgs)
    {
        HomeScrollViewer.ScrollToVerticalOffset(HomeScrollViewer.VerticalOffset - eventArgs.Delta);
        eventArgs.Handled = true;
    }

    private async Task StartPracticeAsync(CardMenu menu)
    {
        if (_startingPractice)
        {
            return;
        }

        _startingPractice = true;
        SetBusy(true);
        MessageText.Text = "";
        try
        {
            var session = await _controller.OpenQuestionsAsync(menu, CurrentBank);
            _controller.ShowQuestions(session);
        }
        catch (Exception exception)
        {
            // Unlike the other error paths, an unauthorized error also shows its message as a
            // toast here.
            if (_controller.HandleUnauthorized(exception))
            {
                _controller.ShowToast(exception.Message, true);
                return;
            }

            if (exception is ApiException apiException && apiException.IsMembershipDenied)
            {
                _controller.ShowPurchase();
                return;
            }

            MessageText.Text = exception.Message;
            _controller.ShowToast(exception.Message, true);
        }
        finally
        {
            // The guard is reset in finally, so a failed open does not block later attempts.
            SetBusy(false);
            _startingPractice = false;
        }
    }

    private void OnCloseMembershipClick(object sender, RoutedEventArgs eventArgs)
    {
        CloseDialog(MembershipOverlay);
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs eventArgs)
    {
        await RefreshExamBanksAndMenusAsync(true);
    }

    private void OnLogoutClick(object sender, RoutedEventArgs eventArgs)
    {
        OpenDialog(LogoutConfirmOverlay, LogoutConfirmDialog);
    }

    private void OnCancelLogoutClick(object sender, RoutedEventArgs eventArgs)
    {
        CloseDialog(LogoutConfirmOverlay);
    }

    private void OnConfirmLogoutClick(object sender, RoutedEventArgs eventArgs)
    {
        CloseDialog(LogoutConfirmOverlay);
        // The dialog is closed first so that its overlay and backdrop are cleared before the
        // controller logs out.
        _controller.Logout();
    }

    private void OnOpenEnvironmentClick(object sender, RoutedEventArgs eventArgs)
    {
        // The button is collapsed in the constructor when switching is not allowed; this check
        // guards the click as well.
        if (!_controller.SessionStore.CanSwitchEnvironment)
        {
            return;
        }

        StyleEnvironmentButtons();
        OpenDialog(EnvironmentOverlay, EnvironmentDialog);
    }

    private void OnCloseEnvironmentClick(object sender, RoutedEventArgs eventArgs)
    {
        CloseDialog(EnvironmentOverlay);
    }

    private void OnOnlineEnvironmentClick(object sender, RoutedEventArgs eventArgs)
    {
        SwitchEnvironment("online");
    }

    private void OnTestEnvironmentClick(object sender, RoutedEventArgs eventArgs)
    {
        SwitchEnvironment("test");
    }

    private void SwitchEnvironment(string environment)
    {
        // Choosing the current environment just closes the dialog, without calling the controller.
        if (_controller.SessionStore.CurrentEnvironment == environment)
        {
            CloseDialog(EnvironmentOverlay);
            return;
        }

        _controller.SwitchEnvironment(environment);
    }

    private void StyleEnvironmentButtons()
    {
        var environment = _controller.SessionStore.CurrentEnvironment;
        StyleSelectionButton(OnlineEnvironmentButton, environment == "online");
        StyleSelectionButton(TestEnvironmentButton, environment == "test");
    }

    private void OnOpenPracticeSettingsClick(object sender, RoutedEventArgs eventArgs)
    {
        // Opening the dialog resets both capture modes and copies the stored settings into pending
        // state, so edits made and then abandoned earlier do not carry over.
        CancelWindowShortcutCapture();
        UpdateWindowShortcutControls();
        // Any stored mode other than 1 is shown as mode 0.
        _pendingExamMode = _controller.SessionStore.Data.ExamMode == 1 ? 1 : 0;
        _pendingShortcutBindings = QuestionKeyboardShortcuts.CopyOrDefault(_controller.SessionStore.Data.QuestionShortcutBindings);
        _capturingShortcutAction = null;
        KeyboardAnswerToggle.IsChecked = _controller.SessionStore.Data.KeyboardAnswerEnabled;
        ShortcutBindingErrorText.Text = "";
        // Maps the count to a combo index at 5 per step, clamped to the range 0 to 7. For example,
        // 20 gives 20/5-1 = 3, 3 gives 0, and 100 gives 19, which is clamped to 7.
        DialogCountComboBox.SelectedIndex = Math.Clamp(_controller.SessionStore.Data.QuestionCount / 5 - 1, 0, 7);
        StyleDialogModeButtons();
        UpdateShortcutBindingButtons();
        OpenDialog(PracticeSettingsOverlay, PracticeSettingsDialog);
    }

    private void OnClosePracticeSettingsClick(object sender, RoutedEventArgs eventArgs)
    {
        CloseDialog(PracticeSettingsOverlay);
    }

    private void OnPracticeSettingsOverlayMouseDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // Only a click on the overlay itself (outside the dialog) closes it; clicks inside the
        // dialog come from other sources.
        if (ReferenceEquals(eventArgs.OriginalSource, PracticeSettingsOverlay))
        {
            CloseDialog(PracticeSettingsOverlay);
        }
    }

    private void OnDialogPracticeModeClick(object sender, RoutedEventArgs eventArgs)
    {
        _pendingExamMode = 0;
        StyleDialogModeButtons();
    }

    private void OnDialogReviewModeClick(object sender, RoutedEventArgs eventArgs)
    {
        _pendingExamMode = 1;
        StyleDialogModeButtons();
    }

    /// <summary>
    /// Nothing is saved unless the selected item's Tag parses as an int and the bindings pass
    /// IsCompleteAndUnique; in either failing case the dialog stays open.
    /// </summary>
    private void OnConfirmPracticeSettingsClick(object sender, RoutedEventArgs eventArgs)
    {
        if (DialogCountComboBox.SelectedItem is not ComboBoxItem item ||
            !int.TryParse(item.Tag?.ToString(), out var count))
        {
            return;
        }

        if (!QuestionKeyboardShortcuts.IsCompleteAndUnique(_pendingShortcutBindings))
        {
            ShortcutBindingErrorText.Text = "快捷键配置不完整或存在冲突";
            return;
        }

        _controller.SessionStore.Data.ExamMode = _pendingExamMode;
        _controller.SessionStore.Data.QuestionCount = count;
        _controller.SessionStore.Data.KeyboardAnswerEnabled = KeyboardAnswerToggle.IsChecked == true;
        // A new ordinal dictionary is stored, so later edits to the pending bindings cannot change
        // the saved settings.
        _controller.SessionStore.Data.QuestionShortcutBindings = new Dictionary<string, string>(
            _pendingShortcutBindings,
            System.StringComparer.Ordinal);
        _controller.SessionStore.Save();
        UpdatePracticeSettingsText();
        CloseDialog(PracticeSettingsOverlay);
    }

    private void OnShortcutBindingClick(object sender, RoutedEventArgs eventArgs)
    {
        // The button's Tag must hold the name of a QuestionShortcutAction; other buttons are
        // ignored.
        if (sender is not Button button || button.Tag is not string tag ||
            !Enum.TryParse<QuestionShortcutAction>(tag, out var action))
        {
            return;
        }

        // Only one kind of capture runs at a time: starting a question-key capture stops any
        // window-shortcut capture.
        CancelWindowShortcutCapture();
        _capturingShortcutAction = action;
        ShortcutBindingErrorText.Text = "";
        UpdateShortcutBindingButtons();
        button.Focus();
    }

    private void OnResetShortcutBindingsClick(object sender, RoutedEventArgs eventArgs)
    {
        _pendingShortcutBindings = QuestionKeyboardShortcuts.CreateDefaults();
        _capturingShortcutAction = null;
        ShortcutBindingErrorText.Text = "";
        UpdateShortcutBindingButtons();
    }

    private void OnWindowShortcutBindingClick(object sender, RoutedEventArgs eventArgs)
    {
        // Likewise, starting a window-shortcut capture ends any question-key capture.
        _capturingShortcutAction = null;
        UpdateShortcutBindingButtons();
        _capturingWindowShortcut = true;
        if (_shortcutWindow?.WindowShortcut is { } controller)
        {
            controller.IsRecording = true;
        }

        UpdateWindowShortcutControls();
        WindowShortcutButton.Focus();
    }

    private void CancelWindowShortcutCapture()
    {
        _capturingWindowShortcut = false;
        if (_shortcutWindow?.WindowShortcut is { } controller)
        {
            controller.IsRecording = false;
        }

        UpdateWindowShortcutControls();
    }

    private void UpdateWindowShortcutControls()
    {
        // While not recording, the label comes from the window's shortcut controller, or from the
        // saved setting when no controller is available.
        WindowShortcutButton.Content = _capturingWindowShortcut
            ? "请按组合键…"
            : (_shortcutWindow?.WindowShortcut?.Current ?? _controller.SessionStore.Data.WindowToggleShortcut).Label;
        WindowShortcutErrorText.Text = _shortcutWindow?.WindowShortcut?.Error ?? "";
    }

    private void OnResetWindowShortcutClick(object sender, RoutedEventArgs eventArgs)
    {
        CancelWindowShortcutCapture();
        // A default WindowShortcut is passed to TrySet to restore the standard binding; the label
        // and error are then refreshed.
        _shortcutWindow?.WindowShortcut?.TrySet(new WindowShortcut());
        UpdateWindowShortcutControls();
    }

    /// <summary>
    /// Attached to the host window's PreviewKeyDown, so it sees keys before any focused control
    /// within the view.
    /// </summary>
    private void OnWindowShortcutKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (!_capturingWindowShortcut || PracticeSettingsOverlay.Visibility != Visibility.Visible) return;
        // The key is marked handled before the repeat check, so auto-repeats are swallowed as
        // well.
        eventArgs.Handled = true;
        if (eventArgs.IsRepeat) return;
        // When Alt is held, WPF reports Key.System and the real key is in SystemKey.
        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        if (key == Key.Escape) { CancelWindowShortcutCapture(); return; }
        // A modifier pressed on its own is not accepted; capture waits for a non-modifier key and
        // reads the held modifiers then.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        // Capture ends only when TrySet accepts the shortcut; if it is rejected, recording
        // continues and the controller's error is displayed.
        if (_shortcutWindow?.WindowShortcut?.TrySet(WindowShortcut.FromKey(key, Keyboard.Modifiers)) == true) CancelWindowShortcutCapture();
        UpdateWindowShortcutControls();
    }

    private void OnHomePreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (_capturingShortcutAction is not { } action || PracticeSettingsOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        eventArgs.Handled = true;
        // Alt combinations arrive as Key.System, so SystemKey gives the actual key.
        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        // Escape cancels the capture and leaves the existing binding unchanged.
        if (key == Key.Escape)
        {
            _capturingShortcutAction = null;
            ShortcutBindingErrorText.Text = "";
            UpdateShortcutBindingButtons();
            return;
        }

        if (eventArgs.IsRepeat)
        {
            return;
        }

        // The key and modifiers are normalized to the stored string form; keys that cannot be
        // normalized produce an error message and keep the capture open.
        if (!QuestionKeyboardShortcuts.TryGetPersistentKey(key, Keyboard.Modifiers, out var normalized))
        {
            ShortcutBindingErrorText.Text = "该按键不支持，请使用字母、数字、Enter、空格或方向键";
            return;
        }

        QuestionShortcutAction? conflictingAction = null;
        // The comparison ignores case and skips the action being edited, so re-entering an
        // action's current key is accepted.
        foreach (var item in QuestionKeyboardShortcuts.Actions)
        {
            if (item != action &&
                _pendingShortcutBindings.TryGetValue(item.ToString(), out var itemKey) &&
                string.Equals(itemKey, normalized, System.StringComparison.OrdinalIgnoreCase))
            {
                conflictingAction = item;
                break;
            }
        }

        if (conflictingAction is { } conflicted)
        {
            ShortcutBindingErrorText.Text = $"该按键已用于{QuestionKeyboardShortcuts.DisplayAction(conflicted)}";
            return;
        }

        // The pending binding updates only after it passes both checks; nothing is saved until the
        // dialog is confirmed.
        _pendingShortcutBindings[action.ToString()] = normalized;
        _capturingShortcutAction = null;
        ShortcutBindingErrorText.Text = "";
        UpdateShortcutBindingButtons();
    }

    private void UpdateShortcutBindingButtons()
    {
        foreach (var action in QuestionKeyboardShortcuts.Actions)
        {
            var button = GetShortcutBindingButton(action);
            var recording = _capturingShortcutAction == action;
            // An action without a pending binding shows the display form of an empty key.
            var key = _pendingShortcutBindings.GetValueOrDefault(action.ToString(), "");
            button.Content = recording ? "请按键" : QuestionKeyboardShortcuts.DisplayKey(key);
            button.SetResourceReference(
                BorderBrushProperty,
                recording ? "PrimaryBrush" : "DialogMutedBorderBrush");
            // The accessible name states whether the button is recording or gives its current key,
            // matching the visible content.
            AutomationProperties.SetName(
                button,
                recording
                    ? $"正在修改{QuestionKeyboardShortcuts.DisplayAction(action)}快捷键，请按新按键"
                    : $"修改{QuestionKeyboardShortcuts.DisplayAction(action)}快捷键，当前{QuestionKeyboardShortcuts.DisplayKey(key)}");
        }
    }

    private Button GetShortcutBindingButton(QuestionShortcutAction action)
    {
        // Only these five actions have buttons; any other action throws, so every value yielded by
        // QuestionKeyboardShortcuts.Actions must be one of them.
        return action switch
        {
            QuestionShortcutAction.OptionA => ShortcutOptionAButton,
            QuestionShortcutAction.OptionB => ShortcutOptionBButton,
            QuestionShortcutAction.OptionC => ShortcutOptionCButton,
            QuestionShortcutAction.OptionD => ShortcutOptionDButton,
            QuestionShortcutAction.Confirm => ShortcutConfirmButton,
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
        };
    }

    private void OpenDialog(Grid overlay, Border dialog)
    {
        overlay.Visibility = Visibility.Visible;
        _activeDialog = dialog;
        // Forcing layout gives the dialog real bounds so that the mask can be applied at once; the
        // deferred call reapplies it once the dispatcher has caught up.
        overlay.UpdateLayout();
        UpdateDialogBackdropMask();
        _ = Dispatcher.BeginInvoke(UpdateDialogBackdropMask);
    }

    private void CloseDialog(Grid overlay)
    {
        overlay.Visibility = Visibility.Collapsed;
        // Closing the settings dialog also stops both capture modes, so no key hook stays active
        // behind a hidden overlay.
        if (overlay == PracticeSettingsOverlay)
        {
            CancelWindowShortcutCapture();
            _capturingShortcutAction = null;
            ShortcutBindingErrorText.Text = "";
        }
        _activeDialog = null;
        DialogBackdropMask.Clear(HomePageContent);
    }

    /// <summary>
    /// Recomputes the backdrop for whichever element owns it, in priority order: dialog, then bank
    /// drop-down, then past-exam menu.
    /// </summary>
    private void OnHomeViewSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        if (_activeDialog is not null)
        {
            UpdateDialogBackdropMask();
            return;
        }

        if (_bankPopupOpen)
        {
            _ = Dispatcher.BeginInvoke(UpdateBankPopupBackdropMask);
            return;
        }

        if (_realExamMenu is { IsOpen: true })
        {
            _ = Dispatcher.BeginInvoke(UpdateRealExamMenuBackdropMask);
        }
    }

    private void OnDialogOverlaySizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        if (_activeDialog is not null)
        {
            _ = Dispatcher.BeginInvoke(UpdateDialogBackdropMask);
        }
    }

    private void UpdateDialogBackdropMask()
    {
        if (_activeDialog is not null)
        {
            DialogBackdropMask.Apply(HomePageContent, _activeDialog, _activeDialog.CornerRadius.TopLeft);
        }
    }

    private void UpdatePracticeSettingsText()
    {
        var mode = _controller.SessionStore.Data.ExamMode == 1 ? "背题模式" : "做题模式";
        PracticeSettingsText.Text = $"{mode} · {_controller.SessionStore.Data.QuestionCount}题";
    }

    private void StyleDialogModeButtons()
    {
        StyleSelectionButton(DialogPracticeModeButton, _pendingExamMode == 0);
        StyleSelectionButton(DialogReviewModeButton, _pendingExamMode == 1);
    }

    private static void StyleSelectionButton(Button button, bool selected)
    {
        button.SetResourceReference(BackgroundProperty, selected ? "PrimaryLightBrush" : "CardSurfaceBrush");
        button.SetResourceReference(ForegroundProperty, selected ? "PrimaryBrush" : "DialogMutedForegroundBrush");
        button.SetResourceReference(BorderBrushProperty, selected ? "PrimaryBrush" : "DialogMutedBorderBrush");
        button.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// The guard flag stays set through the Clear and the SelectedItem assignment, both of which
    /// raise SelectionChanged, and finally resets it even if repopulating throws.
    /// </summary>
    private void ApplyExamBanks(System.Collections.Generic.IEnumerable<ExamBank> examBanks, string selectedExamBankId)
    {
        _updatingBankSelection = true;
        try
        {
            ExamBanks.Clear();
            foreach (var bank in examBanks)
            {
                ExamBanks.Add(bank);
            }

            BankComboBox.SelectedItem = ExamBanks.FirstOrDefault(bank => bank.Id == selectedExamBankId)
                ?? ExamBanks.FirstOrDefault();
        }
        finally
        {
            _updatingBankSelection = false;
        }

        // The selected bank decides IsXingCeBank, so the type switch and title are refreshed after
        // every change of selection.
        UpdateTypeButtons();
    }

    private void ClearMenus()
    {
        Menus.Clear();
        MenuSections.Clear();
    }

    /// <summary>
    /// The past-exam button is also toggled on its own by LoadRealExamsAsync.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BankComboBox.IsEnabled = !busy;
        TypeButton1.IsEnabled = !busy;
        TypeButton2.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        PracticeSettingsButton.IsEnabled = !busy;
        RealExamButton.IsEnabled = !busy;
        EnvironmentButton.IsEnabled = !busy;
    }

    private void RebuildMenuSections()
    {
        MenuSections.Clear();
        // Expansion state is assigned to the whole tree first, because the sections below reuse
        // the roots' Expansion objects.
        foreach (var menu in Menus) InitializeMenuExpansion(menu, "");
        // For type 2, each root with children becomes its own section, and all leaf roots are
        // gathered into one trailing section.
        if (EffectivePracticeType == 2)
        {
            var flatMenus = new List<CardMenu>();
            foreach (var menu in Menus)
            {
                if (menu.Children.Count > 0) MenuSections.Add(new HomeMenuSection(menu.Name, menu.Children, menu.RequiresVip, menu.Expansion));
                else flatMenus.Add(menu);
            }
            if (flatMenus.Count > 0) MenuSections.Add(new HomeMenuSection("知识点", flatMenus, false, CreateExpansion("", 0, "section:knowledge", true)));
            return;
        }

        // Otherwise, sections follow QuestionType in ascending order. For example, a type-1 group
        // holding a root with 3 children whose name matches the title, plus one leaf, yields a
        // single section with those 3 children and the leaf; the root's VIP flag applies, and
        // since it is the only root its Expansion is reused.
        foreach (var group in Menus.GroupBy(menu => menu.QuestionType).OrderBy(group => group.Key))
        {
            var title = QuestionTypeTitle(group.Key);
            var all = group.ToList();
            var roots = all.Where(menu => IsSectionRoot(menu, title)).ToList();
            var children = all.SelectMany(menu => IsSectionRoot(menu, title) ? menu.Children : [menu]).ToList();
            MenuSections.Add(new HomeMenuSection(title, children, roots.Any(menu => menu.RequiresVip), roots.Count == 1 ? roots[0].Expansion : CreateExpansion("", group.Key, "section:question-type", true)));
        }
    }

    /// <summary>
    /// Each state receives the session store, the current bank id, the effective practice type, the
    /// parent key, the question type, the id and the initial expanded flag.
    /// </summary>
    private MenuExpansionState CreateExpansion(string parent, int questionType, string id, bool initial) => new(_controller.SessionStore, CurrentExamBankId, EffectivePracticeType, parent, questionType, id, initial);

    private void InitializeMenuExpansion(CardMenu menu, string parent)
    {
        // Only top-level nodes with children start expanded, and only when they act as section
        // roots or the practice type is 2; children get their parent's Expansion.Key as parent.
        menu.Expansion = CreateExpansion(parent, menu.QuestionType, menu.Id, parent.Length == 0 && menu.Children.Count > 0 && (EffectivePracticeType == 2 || IsSectionRoot(menu, QuestionTypeTitle(menu.QuestionType))));
        foreach (var child in menu.Children) InitializeMenuExpansion(child, menu.Expansion.Key);
    }

    /// <summary>
    /// A section root must have children and a name that contains the type title (ignoring case) or
    /// ends with the literal suffix.
    /// </summary>
    private static bool IsSectionRoot(CardMenu menu, string title) =>
        menu.Children.Count > 0 && (menu.Name.Contains(title, System.StringComparison.OrdinalIgnoreCase) || menu.Name.EndsWith("题", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any unknown question type falls back to the type-1 title.
    /// </summary>
    private static string QuestionTypeTitle(int questionType) => questionType switch
    {
        1 => "单选",
        2 => "多选",
        3 => "简答",
        4 => "材料",
        _ => "单选"
    };

    /// <summary>
    /// Reapplies the type buttons' styling and font weights after a theme change.
    /// </summary>
    public void OnStudyThemeChanged()
    {
        UpdateTypeButtons();
    }
}
