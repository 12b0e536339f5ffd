/*
 * Lists one exam bank's collection menus as a tree of buttons inside cards, and opens a menu's
 * collected questions. LoadAsync runs on Loaded and on refresh, and OpenAsync runs on a menu
 * click. Both share _busy through SetBusy, so only one of them runs at a time. Each takes a
 * Collections context and a _pageVersion snapshot before awaiting, and throws the result away if
 * the page unloaded, the version moved or the context is no longer current. AddMenu draws nested
 * menus recursively, indenting them by depth.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Views;

public partial class CollectionsView : UserControl, IStudyThemeAware
{
    private readonly AppController _controller;
    private readonly ExamBank _bank;
    /// <summary>
    /// Checked at the start of LoadAsync and OpenAsync; a request that arrives while it is set is
    /// dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Incremented on unload so results of loads started before leave are thrown away; the unload
    /// also frees _busy, so a load on the next Loaded is not skipped for a discarded one.
    /// </summary>
    private int _pageVersion;

    public CollectionsView(AppController controller, ExamBank bank)
    {
        InitializeComponent();
        _controller = controller;
        _bank = bank;
        TitleText.Text = "我的收藏 · " + bank.Name;
        TitleText.ToolTip = TitleText.Text;
    }

    private async void OnLoaded(object sender, RoutedEventArgs args) => await LoadAsync();
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        _pageVersion++;
        _busy = false;
    }
    private void OnBackClick(object sender, RoutedEventArgs args) => _controller.ShowHome();
    private async void OnRefreshClick(object sender, RoutedEventArgs args) => await LoadAsync();

    /// <summary>
    /// Disabling MenusPanel disables every menu button inside it, so no second open can start
    /// during a load.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshButton.IsEnabled = !busy;
        MenusPanel.IsEnabled = !busy;
    }

    private async Task LoadAsync()
    {
        if (_busy) return;
        var context = _controller.Collections.Capture(_bank.Id);
        var version = _pageVersion;
        SetBusy(true);
        // Old cards are cleared before the await, so a failed load leaves an empty panel with only
        // the error message.
        MenusPanel.Children.Clear();
        EmptyPanel.Visibility = Visibility.Collapsed;
        MessageText.Text = "正在加载收藏目录…";
        try
        {
            var menus = await _controller.Collections.LoadMenusAsync(_bank.Id);
            // A result is applied only if the page is still shown, no unload happened since the
            // load began, and the collections context captured before the await is still current.
            if (!IsLoaded || version != _pageVersion || !_controller.Collections.IsCurrent(context)) return;
            foreach (var menu in menus)
            {
                var tree = new StackPanel();
                AddMenu(tree, menu, 0);
                var card = new Border
                {
                    Child = tree,
                    Padding = new Thickness(18),
                    Margin = new Thickness(0, 0, 0, 14),
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(1)
                };
                // Resource references make the card follow theme brush changes without being
                // rebuilt.
                card.SetResourceReference(Control.BackgroundProperty, "CardSurfaceBrush");
                card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
                MenusPanel.Children.Add(card);
            }
            MessageText.Text = "";
            // The empty state depends only on the number of top-level menus; a menu with zero
            // count still gets a card.
            EmptyPanel.Visibility = menus.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception error)
        {
            if (IsLoaded && version == _pageVersion && _controller.Collections.IsCurrent(context)) MessageText.Text = _controller.CollectionError(error);
        }
        finally
        {
            // A stale result leaves the busy state to the load that the next Loaded started.
            if (version == _pageVersion) SetBusy(false);
        }
    }

    /// <summary>
    /// Adds a row for the menu and then recurses into its children, all into the same flat panel;
    /// nesting shows only through a left margin of depth × 18, e.g. depth 2 gives 36.
    /// </summary>
    private void AddMenu(Panel panel, CardMenu menu, int depth)
    {
        var grid = new Grid { MinHeight = 38 };
        // The name takes the remaining width, the count sizes to its text and the chevron gets a
        // fixed 18.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        var name = new TextBlock
        {
            Text = menu.Name,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 44,
            LineHeight = 22,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 15,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = menu.Name
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TitleBrush");
        var count = new TextBlock
        {
            Text = menu.Count.ToString(),
            Margin = new Thickness(10, 0, 10, 0),
            FontFamily = name.FontFamily,
            FontSize = 15,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        count.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryBrush");
        var chevron = new Path
        {
            Data = Geometry.Parse("M0,0 L6,5.5 L0,11"),
            Width = 7,
            Height = 12,
            StrokeThickness = 1.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.SetResourceReference(Shape.StrokeProperty, "SecondaryBrush");
        Grid.SetColumn(count, 1);
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(name);
        grid.Children.Add(count);
        grid.Children.Add(chevron);
        var button = new Button
        {
            Content = grid,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(depth * 18, 0, 0, 10),
            Padding = new Thickness(0),
            FontFamily = name.FontFamily,
            FontSize = 15
        };
        // Each button keeps its own menu; the click still goes through OpenAsync's busy and
        // version checks.
        button.Click += async (_, _) => await OpenAsync(menu);
        panel.Children.Add(button);
        foreach (var child in menu.Children) AddMenu(panel, child, depth + 1);
    }

    private async Task OpenAsync(CardMenu menu)
    {
        if (_busy) return;
        var context = _controller.Collections.Capture(_bank.Id);
        var version = _pageVersion;
        SetBusy(true);
        MessageText.Text = "正在加载收藏题目…";
        try
        {
            // The callback lets the service check, while it works, whether this page is still
            // loaded at the same version.
            var model = await _controller.Collections.LoadQuestionsAsync(_bank.Id, menu, () => IsLoaded && version == _pageVersion);
            if (!IsLoaded || version != _pageVersion || !_controller.Collections.IsCurrent(context)) return;
            // An empty result stays on this page with a message; otherwise the view navigates and
            // passes the menu's count along.
            if (model.QuestionList.Count == 0) MessageText.Text = "该目录暂无收藏题目";
            else _controller.ShowCollectionQuestions(_bank, model, menu.Count);
        }
        catch (Exception error)
        {
            if (IsLoaded && version == _pageVersion && _controller.Collections.IsCurrent(context)) MessageText.Text = _controller.CollectionError(error);
        }
        finally
        {
            // A stale open leaves the busy state alone, because unloading already cleared it and a
            // newer load may own it.
            if (version == _pageVersion) SetBusy(false);
        }
    }

    public void OnStudyThemeChanged()
    {
    }
}
