/*
 * Shows whether one question in a bank is collected and toggles that state through the
 * controller's Collections service. Bind sets the controller, bank and question. While the button
 * is loaded it listens to Collections.Changed, and Refresh redraws the label, star fill, tooltip,
 * accessible name and enabled state from IsCollected and IsPending. _bindingVersion changes on
 * rebinding to another question or bank and on unload, so a click still awaiting its toggle shows
 * no toast once the button has moved on.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Views;

public sealed class CollectionButton : Button
{
    public const string StarData = "M 10,1 L 12.8,6.7 L 19,7.6 L 14.5,12 L 15.6,18.2 L 10,15.3 L 4.4,18.2 L 5.5,12 L 1,7.6 L 7.2,6.7 Z";
    private readonly Path _star;
    private readonly TextBlock _label;
    private AppController? _controller;
    private Question? _question;
    /// <summary>
    /// Compared against a snapshot taken in OnClick before the await; if it differs afterwards, the
    /// toast is no longer shown.
    /// </summary>
    private long _bindingVersion;
    private string _bank = "";

    public CollectionButton()
    {
        Width = 86;
        MinWidth = 86;
        Height = 32;
        Padding = new Thickness(0);
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 12;
        FontWeight = FontWeights.SemiBold;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        // Implicit styles keyed by typeof(Button) do not reach a subclass on their own, so the
        // application's Button style is set explicitly.
        Style = (Style)Application.Current.FindResource(typeof(Button));
        SetResourceReference(ForegroundProperty, "PrimaryBrush");

        _star = new Path
        {
            Data = Geometry.Parse(StarData),
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        _star.SetResourceReference(Shape.StrokeProperty, "PrimaryBrush");
        _label = new TextBlock
        {
            Text = "收藏",
            Margin = new Thickness(5, 0, 0, 0),
            FontFamily = FontFamily,
            FontSize = FontSize,
            FontWeight = FontWeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_star);
        panel.Children.Add(_label);
        Content = panel;
        // Stays disabled until Refresh finds a bound question with a non-blank Id and no pending
        // toggle.
        IsEnabled = false;
        Loaded += (_, _) =>
        {
            Subscribe();
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            Unsubscribe();
            // A click still awaiting ToggleAsync will see a changed version and drop its toast.
            _bindingVersion++;
        };
        Click += OnClick;
    }

    public void Bind(AppController controller, string bank, Question question)
    {
        // Runs before _controller is replaced, so the handler is removed from the old Collections
        // and not from the new one.
        Unsubscribe();
        // Rebinding the same question Id in the same bank keeps the version, so a toggle already
        // running still shows its toast.
        if (_question?.Id != question.Id || _bank != bank) _bindingVersion++;
        _controller = controller;
        _bank = bank;
        _question = question;
        controller.Collections.Capture(bank);
        // When the button is not yet loaded, the Loaded handler subscribes later.
        if (IsLoaded) Subscribe();
        Refresh();
    }

    private void Subscribe()
    {
        // Repeated Loaded events would otherwise attach OnChanged more than once.
        Unsubscribe();
        if (_controller is not null) _controller.Collections.Changed += OnChanged;
    }

    private void Unsubscribe()
    {
        if (_controller is not null) _controller.Collections.Changed -= OnChanged;
    }

    private void OnChanged(object? sender, EventArgs args) => Refresh();

    private void Refresh()
    {
        if (_controller is null || _question is null) return;
        var collected = _controller.Collections.IsCollected(_bank, _question);
        var pending = _controller.Collections.IsPending(_bank, _question.Id);
        // A pending toggle takes priority over the collected state on the label.
        _label.Text = pending ? "处理中" : collected ? "已收藏" : "收藏";
        if (collected) _star.SetResourceReference(Shape.FillProperty, "PrimaryBrush");
        else _star.Fill = Brushes.Transparent;
        ToolTip = collected ? "取消收藏这道题" : "收藏这道题";
        AutomationProperties.SetName(this, _label.Text);
        IsEnabled = !pending && !string.IsNullOrWhiteSpace(_question.Id);
    }

    private async void OnClick(object sender, RoutedEventArgs args)
    {
        if (_controller is null || _question is null) return;
        var controller = _controller;
        var context = controller.Collections.Capture(_bank);
        var version = _bindingVersion;
        try
        {
            var notice = await controller.Collections.ToggleAsync(_bank, _question);
            if (notice is not null && IsLoaded && version == _bindingVersion) controller.ShowToast(notice, false);
        }
        catch (Exception error)
        {
            // An error whose captured context is no longer current is dropped without a toast.
            if (!controller.Collections.IsCurrent(context)) return;
            var message = controller.CollectionError(error);
            if (IsLoaded && version == _bindingVersion) controller.ShowToast(message, true);
        }
    }
}
