/*
 * History page for one exam bank, with a practice tab and a paper tab, backed by the
 * `PracticeHistoryService` that `AppController` exposes. Loading, paging, opening a record and
 * deleting all set `_busy` while they await. After the await, each updates the UI only if the view
 * is still loaded, `_version` is unchanged and the captured context is still current. Every reload
 * ends in `Render`, which rebuilds all rows and then restores that tab's saved scroll offset
 * through the dispatcher. In edit mode a row click toggles the row's id in `_selected`. Deleting
 * goes through a confirmation overlay whose backdrop mask is recomputed on layout, size and theme
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;
using IxmeVel.Windows.Styling;
using Brushes = System.Windows.Media.Brushes;
using Path = System.Windows.Shapes.Path;

namespace IxmeVel.Windows.Views;

/// <summary>
/// 练习历史页：
/// 顶栏（返回 / 标题 / 刷新 / 编辑）+ 练习/试卷 tab + 列表 + 底部编辑条 + 删除弹框。
/// 编辑态下点行只切换选中，完成后点行开始/继续/查看。
/// </summary>
public partial class PracticeHistoryView : UserControl, IStudyThemeAware
{
    private PracticeHistoryService History => _controller.History;
    private readonly AppController _controller;
    private readonly ExamBank _bank;
    /// <summary>
    /// Captured once for this bank. `IsCurrent(_context)` later tells whether the service still
    /// serves this page, and loads are skipped or ignored when it does not.
    /// </summary>
    private readonly PracticeHistoryService.Context _context;
    /// <summary>
    /// Last vertical scroll offset per tab. A tab with no entry restores to 0.
    /// </summary>
    private readonly Dictionary<PracticeHistoryTab, double> _offsets = new();
    /// <summary>
    /// Record ids ticked in edit mode. The set is cleared on tab switch, edit toggle and unload, so
    /// it only holds ids from the current tab.
    /// </summary>
    private readonly HashSet<string> _selected = new();
    private bool _editing;
    private bool _busy;
    /// <summary>
    /// True from the start of `Render` until the queued restore runs. It blocks `SaveOffset` and
    /// scroll paging, so the scroll position of the freshly rebuilt list is not recorded or
    /// mistaken for reaching the bottom.
    /// </summary>
    private bool _restoringOffset;
    /// <summary>
    /// Bumped on load and unload. Async work snapshots it, and a mismatch afterwards means the page
    /// was reloaded or left, so results are dropped.
    /// </summary>
    private int _version;
    private PracticeHistoryTab Tab => History.SelectedTab;
    private PracticeHistoryService.Page Page => History.GetPage(Tab);

    public PracticeHistoryView(AppController controller, ExamBank bank)
    {
        InitializeComponent();
        _controller = controller;
        _bank = bank;
        _context = History.Capture(bank.Id);
        TitleText.Text = "练习历史 · " + bank.Name;
        LayoutUpdated += (_, _) => UpdateMask();
        SizeChanged += (_, _) => UpdateMask();
    }

    async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // A new version makes continuations from an earlier visit ignore their results.
        _version++;
        await LoadAsync(refresh: true);
    }

    void OnUnloaded(object sender, RoutedEventArgs args)
    {
        // The offset is saved before the version bump, and the edit state and dialog are reset, so
        // a later visit starts clean.
        SaveOffset();
        _version++;
        _editing = false;
        _selected.Clear();
        CloseDialog();
    }

    void SaveOffset()
    {
        if (!_restoringOffset)
        {
            _offsets[Tab] = HistoryScroll.VerticalOffset;
        }
    }

    void RestoreOffset()
    {
        // Queued at `Loaded` priority so it runs after the new rows are laid out and the scroll
        // extent is known. The flag is cleared even when the view has unloaded, so saving is never
        // left blocked.
        Dispatcher.InvokeAsync(() =>
        {
            if (IsLoaded)
            {
                HistoryScroll.ScrollToVerticalOffset(_offsets.GetValueOrDefault(Tab));
            }
            _restoringOffset = false;
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void OnBackClick(object sender, RoutedEventArgs args) => _controller.ShowHome();

    async void OnPracticeTabClick(object sender, RoutedEventArgs args) =>
        await SelectTab(PracticeHistoryTab.Practice);

    async void OnPaperTabClick(object sender, RoutedEventArgs args) =>
        await SelectTab(PracticeHistoryTab.Paper);

    async Task SelectTab(PracticeHistoryTab tab)
    {
        // Switching is refused while editing, so a selection never spans both tabs.
        if (_busy || _editing || Tab == tab)
        {
            return;
        }
        SaveOffset();
        History.SelectedTab = tab;
        _selected.Clear();
        await LoadAsync(refresh: true);
    }

    async void OnRefreshClick(object sender, RoutedEventArgs args)
    {
        _offsets[Tab] = 0;
        await LoadAsync(refresh: true);
    }

    async void OnLoadMoreClick(object sender, RoutedEventArgs args)
        => await LoadAsync(loadNext: Page.HasLoaded);

    async void OnScrollChanged(object sender, ScrollChangedEventArgs args)
    {
        if (!IsLoaded || _restoringOffset || _busy || _editing || Page.Error != null ||
            !Page.HasLoaded || !Page.HasMore)
        {
            return;
        }
        // Pages forward when within 80 px of the bottom. With extent 1000, offset 500 and viewport
        // 430, the gap is 70, so the next page loads.
        if (HistoryScroll.ExtentHeight - HistoryScroll.VerticalOffset - HistoryScroll.ViewportHeight < 80)
        {
            await LoadAsync(loadNext: true);
        }
    }

    async Task LoadAsync(bool refresh = false, bool loadNext = false)
    {
        if (_busy || !History.IsCurrent(_context))
        {
            return;
        }
        // Snapshots taken before awaiting, so later checks compare against the state this load
        // started with.
        var version = _version;
        var tab = Tab;
        if (loadNext)
        {
            // Saving before appending a page lets `Render` put the list back where the user was
            // scrolled.
            SaveOffset();
        }
        if (refresh)
        {
            // A refresh resets the offset, empties the rows and restyles the tabs right away, so
            // the chosen tab shows as selected while its data loads.
            _offsets[tab] = 0;
            RowsHost.Children.Clear();
            LoadMoreButton.Visibility = Visibility.Collapsed;
            StyleTab(PracticeTabButton, tab == PracticeHistoryTab.Practice);
            StyleTab(PaperTabButton, tab == PracticeHistoryTab.Paper);
        }
        SetBusy(true);
        MessageText.Text = "正在加载…";
        try
        {
            await History.LoadAsync(tab, refresh, loadNext);
        }
        catch (Exception error)
        {
            // Errors are reported only if this page is still the one the load was started for.
            if (IsLoaded && version == _version && History.IsCurrent(_context))
            {
                _controller.CollectionError(error);
            }
        }
        finally
        {
            // `_busy` is cleared before `Render`, because `Render` reapplies the current busy
            // state to the controls.
            SetBusy(false);
            if (IsLoaded && version == _version && History.IsCurrent(_context))
            {
                Render();
            }
        }
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        BackButton.IsEnabled = RefreshButton.IsEnabled = EditButton.IsEnabled = !busy;
        // Tabs and "load more" also stay disabled in edit mode.
        PracticeTabButton.IsEnabled = PaperTabButton.IsEnabled = !busy && !_editing;
        RowsHost.IsEnabled = !busy;
        LoadMoreButton.IsEnabled = !busy && !_editing;
        // Delete needs a selection and no load running in the service.
        DeleteButton.IsEnabled = !busy && !History.IsLoading && _selected.Count > 0;
    }

    void Render()
    {
        // Raised here and cleared in `RestoreOffset`, so clearing and re-adding rows does not
        // overwrite the saved offset.
        _restoringOffset = true;
        RowsHost.Children.Clear();
        foreach (var record in Page.Records)
        {
            RowsHost.Children.Add(CreateRow(record));
        }
        // Precedence: error text first, then an empty-tab message, then blank while more pages
        // remain, otherwise an end-of-list note.
        MessageText.Text = Page.Error != null
            ? "加载失败：" + Page.Error
            : Page.Records.Count == 0
                ? $"暂无{(Tab == PracticeHistoryTab.Practice ? "练习" : "试卷")}历史"
                : Page.HasMore ? "" : "已经到底了";
        LoadMoreButton.Visibility = Page.Error != null || (Page.HasMore && Page.HasLoaded)
            ? Visibility.Visible : Visibility.Collapsed;
        LoadMoreButton.Content = Page.Error == null ? "加载更多" : "重试";
        StyleTab(PracticeTabButton, Tab == PracticeHistoryTab.Practice);
        StyleTab(PaperTabButton, Tab == PracticeHistoryTab.Paper);
        EditButton.Content = _editing ? "完成" : "编辑";
        HintText.Text = _editing ? "选择需要删除的记录" : "未完成可继续答题，已完成可查看报告";
        DeleteBar.Visibility = _editing ? Visibility.Visible : Visibility.Collapsed;
        SelectedText.Text = $"已选择 {_selected.Count} 项";
        // "取消全选" only when every loaded record is ticked and there is at least one record.
        SelectAllButton.Content = _selected.Count == Page.Records.Count && _selected.Count > 0
            ? "取消全选" : "全选已加载记录";
        SetBusy(_busy);
        RestoreOffset();
    }

    static void StyleTab(Button button, bool selected)
    {
        button.SetResourceReference(BackgroundProperty,
            selected ? "HistoryTabSelectedBackgroundBrush" : "HitTestSurfaceBrush");
        button.SetResourceReference(BorderBrushProperty,
            selected ? "HistoryTabSelectedBorderBrush" : "HitTestSurfaceBrush");
        button.SetResourceReference(ForegroundProperty,
            selected ? "PrimaryBrush" : "SecondaryBrush");
    }

    TextBlock Text(string value, double size, string brush, bool bold = false)
    {
        var text = new TextBlock
        {
            Text = value,
            FontFamily = FontFamily,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }

    Button CreateRow(PracticeHistoryRecord record)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (_editing)
        {
            // Selected rows draw a circle with a tick, unselected rows an empty circle.
            var selected = _selected.Contains(record.Id);
            var icon = new Path
            {
                Width = 22, Height = 22, Stretch = Stretch.Uniform,
                Data = Geometry.Parse(selected
                    ? "M11,1 A10,10 0 1 1 10.99,1 M5,11 L9,15 L17,7"
                    : "M11,1 A10,10 0 1 1 10.99,1"),
                StrokeThickness = 1.5,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.SetResourceReference(Path.StrokeProperty,
                selected ? "PrimaryBrush" : "SecondaryBrush");
            grid.Children.Add(icon);
        }

        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        var title = Text(record.ExamName, 16, "TitleBrush", true);
        title.TextWrapping = TextWrapping.Wrap;
        // Caps the wrapped title at 48 px. The full name stays available in the tooltip.
        title.MaxHeight = 48;
        title.ToolTip = record.ExamName;
        content.Children.Add(title);
        var date = Text(record.FormattedDate, 12, "SecondaryBrush");
        date.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(date);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        var state = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        state.Children.Add(Text(record.IsCompleted ? $"共 {record.TotalCount} 题，答对 {record.RightNum} 道" : "未完成 · 继续答题", 12, "PrimaryBrush"));
        if (!_editing)
        {
            var arrow = new Path
            {
                Data = Geometry.Parse("M0,0 L6,5.5 L0,11"),
                Width = 7, Height = 12, StrokeThickness = 1.5,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            arrow.SetResourceReference(Path.StrokeProperty, "PrimaryBrush");
            state.Children.Add(arrow);
        }
        Grid.SetColumn(state, 2);
        grid.Children.Add(state);

        var border = new Border
        {
            Padding = new Thickness(20, 15, 20, 15),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Child = grid,
        };
        border.SetResourceReference(Border.BackgroundProperty, "CardSurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");

        var button = new Button
        {
            Content = border,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            FontFamily = FontFamily,
            FontSize = 12,
        };
        button.Click += async (_, _) =>
        {
            // In edit mode the click only toggles selection. `Add` returns false for an id already
            // present, which then gets removed.
            if (_editing)
            {
                SaveOffset();
                if (!_selected.Add(record.Id))
                {
                    _selected.Remove(record.Id);
                }
                Render();
                return;
            }
            if (_busy)
            {
                return;
            }
            // The version snapshot keeps an error from a stale open off the page, and the message
            // box shows the text returned by `CollectionError`.
            var version = _version;
            SetBusy(true);
            MessageText.Text = "正在加载题目…";
            try
            {
                await _controller.OpenHistoryAsync(record, _bank);
            }
            catch (Exception error)
            {
                if (IsLoaded && version == _version && History.IsCurrent(_context))
                {
                    MessageText.Text = _controller.CollectionError(error);
                }
            }
            finally
            {
                SetBusy(false);
            }
        };
        return button;
    }

    void OnEditClick(object sender, RoutedEventArgs args)
    {
        SaveOffset();
        _editing = !_editing;
        _selected.Clear();
        Render();
    }

    void OnSelectAllClick(object sender, RoutedEventArgs args)
    {
        SaveOffset();
        // When everything is ticked this clears the selection. A partial or empty selection
        // becomes a full one.
        if (_selected.Count == Page.Records.Count)
        {
            _selected.Clear();
        }
        else
        {
            foreach (var record in Page.Records)
            {
                _selected.Add(record.Id);
            }
        }
        Render();
    }

    void OnDeleteClick(object sender, RoutedEventArgs args)
    {
        if (_selected.Count == 0 || _busy)
        {
            return;
        }
        DeleteMessage.Text = $"将删除选中的 {_selected.Count} 条记录，删除后无法恢复。";
        DeleteOverlay.Visibility = Visibility.Visible;
        // Masked once now and again after the overlay is laid out, when the dialog has its final
        // size.
        UpdateMask();
        Dispatcher.InvokeAsync(UpdateMask, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void OnCancelDeleteClick(object sender, RoutedEventArgs args) => CloseDialog();

    void OnOverlayMouseDown(object sender, MouseButtonEventArgs args)
    {
        // Only a press on the overlay's own background closes it, not a press inside the dialog.
        if (ReferenceEquals(args.OriginalSource, DeleteOverlay))
        {
            CloseDialog();
        }
    }

    async void OnConfirmDeleteClick(object sender, RoutedEventArgs args)
    {
        if (_busy)
        {
            return;
        }
        // Ids are copied before the dialog closes and the awaits begin.
        var ids = _selected.ToArray();
        var version = _version;
        CloseDialog();
        SetBusy(true);
        try
        {
            // If the service reports no deletion, the method returns early, but `finally` still
            // re-enables the controls and renders.
            if (!await History.DeleteAsync(ids))
            {
                return;
            }
            if (!IsLoaded || version != _version || !History.IsCurrent(_context))
            {
                return;
            }
            // After a successful delete, edit mode ends, the offset resets and the first page
            // reloads before the toast is shown.
            _selected.Clear();
            _editing = false;
            _offsets[Tab] = 0;
            await History.LoadAsync(Tab, refresh: true);
            _controller.ShowToast("删除成功", false);
        }
        catch (Exception error)
        {
            if (IsLoaded && version == _version && History.IsCurrent(_context))
            {
                _controller.ShowToast(_controller.CollectionError(error), true);
            }
        }
        finally
        {
            SetBusy(false);
            if (IsLoaded && version == _version && History.IsCurrent(_context))
            {
                Render();
            }
        }
    }

    void CloseDialog()
    {
        DeleteOverlay.Visibility = Visibility.Collapsed;
        DialogBackdropMask.Clear(PageLayer);
    }

    void UpdateMask()
    {
        // The mask is applied only in the transparent theme while the overlay is visible.
        // Otherwise it is cleared.
        if (AppTheme.IsTransparent && DeleteOverlay.Visibility == Visibility.Visible)
        {
            DialogBackdropMask.Apply(PageLayer, DeleteDialog, DeleteDialog.CornerRadius.TopLeft);
        }
        else
        {
            DialogBackdropMask.Clear(PageLayer);
        }
    }

    public void OnStudyThemeChanged() => UpdateMask();
}
