/*
 * Hosts a purchase web page in an embedded WebView2 browser under a header with two return
 * buttons, and shows a success overlay with a countdown when the page reports a finished order. On
 * first load the view turns on web messages and navigates to the fixed purchase address. If the
 * user had no membership when the view opened, it also asks the controller every five seconds
 * until membership is reported. A message is acted on only when both its sender and the browser's
 * current address pass IsPurchaseOrigin: an auth request gets the session token injected by
 * script, and a new order id starts a three-second countdown that ends in a return home. The
 * _refreshing flag is shared by polling, messages and returns so only one return runs at a time,
 * and Dispose (also run on Unloaded) stops the timers and detaches handlers before disposing the
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Services;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace IxmeVel.Windows.Views;

public sealed class PurchaseView : UserControl, IDisposable
{
    /// <summary>
    /// Path "/" and the desktop_client=windows query matter: IsPurchaseOrigin requires the path
    /// "/", and the injected token script checks desktop_client again inside the page.
    /// </summary>
    private static readonly Uri PurchaseUrl = new("https://h5.course-shop.example/?utm_source=official&utm_medium=website&desktop_client=windows");

    private readonly AppController _controller;
    private readonly WebView2CompositionControl _browser = new();
    /// <summary>
    /// Order ids already acted on, compared ordinally and never cleared, so a repeated
    /// purchase.success for the same id starts the overlay only once.
    /// </summary>
    private readonly HashSet<string> _handledOrders = new(StringComparer.Ordinal);
    /// <summary>
    /// Started only in OnLoaded when the user had no membership on opening, and stopped on
    /// membership, success or return.
    /// </summary>
    private readonly DispatcherTimer _membershipTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    private readonly DispatcherTimer _successReturnTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private readonly Grid _successOverlay = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _successCountdownText = new();
    private readonly bool _hadMembershipWhenOpened;
    /// <summary>
    /// Seconds still shown on the overlay; set to 3 when a success message is accepted and lowered
    /// once per success timer tick.
    /// </summary>
    private int _successSecondsRemaining;
    /// <summary>
    /// Set when the post-success return starts and never cleared, so the final tick, "return now"
    /// and a header click cannot call ReturnFromPurchaseAsync(true) twice.
    /// </summary>
    private bool _returning;
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// True while a return or the success flow is under way; it blocks polling ticks, further
    /// success messages and a second manual return.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// A DispatcherTimer keeps ticking while an awaited check is pending, so this flag stops checks
    /// from overlapping.
    /// </summary>
    private bool _checkingMembership;

    public PurchaseView(AppController controller, bool hadMembershipWhenOpened)
    {
        _controller = controller;
        _hadMembershipWhenOpened = hadMembershipWhenOpened;
        _membershipTimer.Tick += OnMembershipTimerTick;
        _successReturnTimer.Tick += OnSuccessReturnTimerTick;
        Background = Brushes.White;
        // Row 0 is the 58-pixel header; the browser fills the star-sized row 1.
        Grid root = new()
        {
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(58) },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
            }
        };

        // The auto-width columns hold the two buttons and the star column centres the title
        // between them.
        Grid header = new()
        {
            Margin = new Thickness(20, 0, 20, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        Button back = CreateHeaderButton("返回首页", showBackIcon: true);
        back.Click += OnReturnClick;
        header.Children.Add(back);

        TextBlock title = new()
        {
            Text = "会员与课程购买",
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TitleBrush");
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        // Both header buttons use OnReturnClick, which takes the success path only while the
        // overlay is visible.
        Button done = CreateHeaderButton("完成并返回首页");
        done.Click += OnReturnClick;
        Grid.SetColumn(done, 2);
        header.Children.Add(done);
        root.Children.Add(header);

        Grid.SetRow(_browser, 1);
        root.Children.Add(_browser);

        // The overlay spans both rows with z-index 100, and its background makes it hit-testable,
        // so while visible it covers both header and browser.
        BuildSuccessOverlay();
        Grid.SetRowSpan(_successOverlay, 2);
        Panel.SetZIndex(_successOverlay, 100);
        root.Children.Add(_successOverlay);

        Content = root;
        Loaded += OnLoaded;
        // After Unloaded the view is disposed, and a later Loaded returns early because _disposed
        // is set.
        Unloaded += (_, _) => Dispose();
    }

    /// <summary>
    /// When showBackIcon is set, the plain string content is replaced by a resource-styled icon
    /// plus a TextBlock that copies the button's font.
    /// </summary>
    private static Button CreateHeaderButton(string label, bool showBackIcon = false)
    {
        Button button = new()
        {
            Content = label,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 14,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand
        };
        button.SetResourceReference(Control.ForegroundProperty, "TitleBrush");
        if (showBackIcon)
        {
            StackPanel content = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Path icon = new();
            icon.SetResourceReference(StyleProperty, "BackNavigationIcon");
            content.Children.Add(icon);
            content.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = button.FontFamily,
                FontSize = button.FontSize,
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            button.Content = content;
        }

        return button;
    }

    private void BuildSuccessOverlay()
    {
        Border badge = new()
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = new SolidColorBrush(Color.FromRgb(34, 167, 107)),
            Child = new Path
            {
                Data = Geometry.Parse("M 9,19 L 15,25 L 27,12"),
                Stroke = Brushes.White,
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = 28,
                Height = 25,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        StackPanel content = new() { HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(badge);
        content.Children.Add(new TextBlock
        {
            Text = "支付成功",
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 23,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(28, 46, 78)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        });
        content.Children.Add(new TextBlock
        {
            Text = "会员权益已开通",
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(99, 116, 143)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 7, 0, 0)
        });
        _successCountdownText.FontFamily = new FontFamily("Microsoft YaHei UI");
        _successCountdownText.FontSize = 13;
        _successCountdownText.Foreground = new SolidColorBrush(Color.FromRgb(99, 116, 143));
        _successCountdownText.HorizontalAlignment = HorizontalAlignment.Center;
        _successCountdownText.Margin = new Thickness(0, 18, 0, 0);
        content.Children.Add(_successCountdownText);

        Button returnNow = new()
        {
            Content = "立即返回",
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(50, 102, 235)),
            BorderThickness = new Thickness(0),
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 22, 0, 0),
            Cursor = Cursors.Hand
        };
        returnNow.Click += async (_, _) => await ReturnAfterSuccessAsync();
        content.Children.Add(returnNow);

        Border card = new()
        {
            Width = 380,
            Padding = new Thickness(30),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(22),
            Child = content
        };

        // Alpha 130 of 255 gives a partly see-through dark backdrop over the page.
        _successOverlay.Background = new SolidColorBrush(Color.FromArgb(130, 13, 27, 51));
        _successOverlay.Children.Add(card);
    }

    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // Loaded can fire more than once, and _initialized keeps setup to a single run.
        if (_initialized || _disposed)
        {
            return;
        }
        _initialized = true;

        if (!_hadMembershipWhenOpened)
        {
            _membershipTimer.Start();
        }
        try
        {
            // The view may be disposed while the browser starts, so state is checked again after
            // the await.
            await _browser.EnsureCoreWebView2Async();
            if (_disposed || _browser.CoreWebView2 is null)
            {
                return;
            }
            _browser.CoreWebView2.Settings.IsWebMessageEnabled = true;
            // The handler is attached before Source is set so that messages from the first page
            // load are not missed.
            _browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            _browser.Source = PurchaseUrl;
        }
        catch (Exception error)
        {
            if (!_disposed)
            {
                // The second argument true is passed with the error text; nothing is shown if the
                // view was disposed meanwhile.
                _controller.ShowToast("购买页加载失败：" + error.Message, true);
            }
        }
    }

    private async void OnMembershipTimerTick(object? sender, EventArgs eventArgs)
    {
        if (_disposed || _refreshing || _checkingMembership)
        {
            return;
        }
        _checkingMembership = true;
        try
        {
            // Polling stops only when the check returns true and no return is under way; otherwise
            // the next tick checks again.
            if (await _controller.CheckPurchaseMembershipAsync() && !_disposed && !_refreshing)
            {
                _membershipTimer.Stop();
            }
        }
        finally
        {
            _checkingMembership = false;
        }
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
    {
        // A missing browser Source becomes an empty string, which fails Uri.TryCreate and so drops
        // the message.
        if (_disposed || !IsPurchaseOrigin(eventArgs.Source) || !IsPurchaseOrigin(_browser.Source?.ToString() ?? ""))
        {
            return;
        }

        try
        {
            using JsonDocument message = JsonDocument.Parse(eventArgs.TryGetWebMessageAsString());
            JsonElement root = message.RootElement;
            // Only version 1 messages that carry a type go on; any other message is dropped.
            if (!root.TryGetProperty("version", out JsonElement version) || version.GetInt32() != 1 ||
                !root.TryGetProperty("type", out JsonElement type))
            {
                return;
            }

            // Auth requests are answered even while _refreshing is set, unlike success messages.
            if (type.GetString() == "auth.request")
            {
                await DeliverAuthTokenAsync();
                return;
            }

            if (_refreshing || type.GetString() != "purchase.success" || !root.TryGetProperty("orderId", out JsonElement order))
            {
                return;
            }
            string orderId = order.GetString() ?? "";
            // Blank ids are ignored, and HashSet.Add returns false for an id already seen, which
            // drops duplicates.
            if (string.IsNullOrWhiteSpace(orderId) || !_handledOrders.Add(orderId))
            {
                return;
            }
            // _refreshing is set first to block other handlers; the count is written before the
            // overlay shows, so it appears at 3.
            _refreshing = true;
            _membershipTimer.Stop();
            _successSecondsRemaining = 3;
            UpdateSuccessCountdown();
            _successOverlay.Visibility = Visibility.Visible;
            _successReturnTimer.Start();
        }
        catch (JsonException)
        {
            // Ignore unrelated or malformed browser messages.
        }
        catch (InvalidOperationException)
        {
        }
        catch (Exception)
        {
        }
    }

    private void UpdateSuccessCountdown()
    {
        _successCountdownText.Text = $"权益已开通，{_successSecondsRemaining} 秒后自动返回首页";
    }

    /// <summary>
    /// Trace from 3: the first tick shows 2, the second shows 1, and the third reaches 0, stops the
    /// timer and returns, about three seconds after the overlay appears.
    /// </summary>
    private async void OnSuccessReturnTimerTick(object? sender, EventArgs eventArgs)
    {
        _successSecondsRemaining--;
        if (_successSecondsRemaining > 0)
        {
            UpdateSuccessCountdown();
            return;
        }

        _successReturnTimer.Stop();
        await ReturnAfterSuccessAsync();
    }

    /// <summary>
    /// Used by the countdown, the "return now" button and a header click while the overlay shows;
    /// true tells the controller the return follows a purchase.
    /// </summary>
    private async Task ReturnAfterSuccessAsync()
    {
        if (_disposed || _returning)
        {
            return;
        }
        _returning = true;
        _successReturnTimer.Stop();
        try
        {
            await _controller.ReturnFromPurchaseAsync(true);
        }
        finally
        {
            // _refreshing is cleared even if the return throws, but _returning stays set.
            _refreshing = false;
        }
    }

    /// <summary>
    /// The check is exact: https, the purchase host in any letter case, port 443 (so an explicit
    /// ":443" also passes), and path exactly "/". Query and fragment are not checked, so "/?a=1"
    /// passes but "/pay" or http does not.
    /// </summary>
    private static bool IsPurchaseOrigin(string? source)
    {
        return Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               uri.Host.Equals("h5.course-shop.example", StringComparison.OrdinalIgnoreCase) &&
               uri.Port == 443 &&
               uri.AbsolutePath == "/";
    }

    private async Task DeliverAuthTokenAsync()
    {
        // The token is sent only in the "online" environment, and only while the browser's current
        // page passes the origin check.
        if (_disposed || _controller.SessionStore.CurrentEnvironment != "online" ||
            _browser.CoreWebView2 is null || !IsPurchaseOrigin(_browser.CoreWebView2.Source))
        {
            return;
        }
        SessionData session = _controller.SessionStore.Data;
        // Without a token nothing is sent, and the page's callback is never called.
        if (string.IsNullOrWhiteSpace(session.Token))
        {
            return;
        }
        ApiPlatform platform = ApiPlatform.Windows;
        // JsonSerializer escapes the string values, and the output is placed directly in the
        // script as an object literal argument; platformType is always "2".
        string payload = JsonSerializer.Serialize(new
        {
            token = session.Token,
            mobile = session.Mobile,
            platformName = platform.Name,
            platformType = "2",
            channel = platform.Channel,
            channelId = platform.ChannelId
        });
        // The page re-checks its own origin and the desktop_client parameter before the call, and
        // ?. makes the call do nothing if the page has not defined the callback.
        await _browser.CoreWebView2.ExecuteScriptAsync(
            "if (location.origin === 'https://h5.course-shop.example' && new URLSearchParams(location.search).get('desktop_client') === 'windows') " +
            "window.__MSCG_ON_APP_TOKEN__?.(" + payload + ");");
    }

    private async void OnReturnClick(object sender, RoutedEventArgs eventArgs)
    {
        // While the success overlay shows, a header click becomes the success return instead of a
        // plain return.
        if (_successOverlay.Visibility == Visibility.Visible)
        {
            await ReturnAfterSuccessAsync();
            return;
        }
        if (_refreshing)
        {
            return;
        }
        // Both timers stop so no check or countdown runs during the return; a second click while
        // it is awaited sees _refreshing and is ignored.
        _refreshing = true;
        _membershipTimer.Stop();
        _successReturnTimer.Stop();
        try
        {
            await _controller.ReturnFromPurchaseAsync(false);
        }
        finally
        {
            _refreshing = false;
        }
    }

    public void Dispose()
    {
        // Dispose can be called more than once; async handlers still pending read _disposed to
        // stop early.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _membershipTimer.Stop();
        _successReturnTimer.Stop();
        _membershipTimer.Tick -= OnMembershipTimerTick;
        _successReturnTimer.Tick -= OnSuccessReturnTimerTick;
        Loaded -= OnLoaded;
        // CoreWebView2 is null if browser setup never finished, so the message handler is detached
        // only when it exists.
        if (_browser.CoreWebView2 is not null)
        {
            _browser.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
        }
        _browser.Dispose();
    }
}
