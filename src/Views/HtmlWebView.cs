/*
 * Shows an HTML fragment in a WebView2 that sizes itself to its content inside a WPF layout. After
 * the browser core initializes, the fragment is wrapped in a full page with CSS variables and a
 * script and loaded with NavigateToString. Changes to content, font size, style or
 * graphic-reasoning mode rebuild that page, while color and opacity changes only update CSS
 * variables by script. The page posts height and editing-focus messages tagged with a document
 * version, and only current-version messages resize the control or set IsEditingText. Wheel input
 * goes to the nearest ScrollViewer, and unloading disposes the control.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace IxmeVel.Windows.Views
{
    using System.Windows.Input;
    using DrawingColor = System.Drawing.Color;
    using Media = System.Windows.Media;
    using WpfControls = System.Windows.Controls;
    using Windows = System.Windows;

    public sealed class HtmlWebView : WpfControls.Grid, IDisposable
    {
        /// <summary>
        /// True only on Windows builds from 10.0.17763 up to but not including 10.0.22000;
        /// BuildDocument then uses body font weight 500 instead of 400.
        /// </summary>
        private static readonly bool IsWindows10 = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0) &&
            !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0);

        /// <summary>
        /// Matches a raw tag: '&lt;', an optional '/', then a letter, up to the next '&gt;'. So
        /// "&lt;p&gt;" and "&lt;/div&gt;" match, but "1 &lt; 2 &gt; 0" does not, because a digit
        /// follows '&lt;'.
        /// </summary>
        private static readonly Regex HtmlTagRegex = new(@"<\s*/?\s*[a-zA-Z][^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches the same shape written with entities, lazily up to the first '&amp;gt;', for
        /// example "&amp;lt;b&amp;gt;". It drives both ContainsHtmlMarkup and whether
        /// NormalizeEncodedHtmlIfNeeded decodes anything.
        /// </summary>
        private static readonly Regex EncodedHtmlTagRegex = new(@"&lt;\s*/?\s*[a-zA-Z].*?&gt;", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Html, FontSizePixels, ContentStyle and IsGraphicReasoning are baked into the generated
        /// page, so a change to any of them reloads the whole document through
        /// OnDocumentPropertyChanged.
        /// </summary>
        public static readonly Windows.DependencyProperty HtmlProperty =
            Windows.DependencyProperty.Register(nameof(Html), typeof(string), typeof(HtmlWebView),
                new Windows.PropertyMetadata(string.Empty, OnDocumentPropertyChanged));

        public static readonly Windows.DependencyProperty FontSizePixelsProperty =
            Windows.DependencyProperty.Register(nameof(FontSizePixels), typeof(double), typeof(HtmlWebView),
                new Windows.PropertyMetadata(16.0, OnDocumentPropertyChanged));

        /// <summary>
        /// The color and image-opacity properties only feed CSS custom properties, so a change is
        /// pushed into the loaded page by script without reloading it.
        /// </summary>
        public static readonly Windows.DependencyProperty TextColorProperty =
            Windows.DependencyProperty.Register(nameof(TextColor), typeof(string), typeof(HtmlWebView),
                new Windows.PropertyMetadata("#333333", OnVisualStylePropertyChanged));

        public static readonly Windows.DependencyProperty AccentColorProperty =
            Windows.DependencyProperty.Register(nameof(AccentColor), typeof(string), typeof(HtmlWebView),
                new Windows.PropertyMetadata("#0B84FE", OnVisualStylePropertyChanged));

        public static readonly Windows.DependencyProperty BorderColorProperty =
            Windows.DependencyProperty.Register(nameof(BorderColor), typeof(string), typeof(HtmlWebView),
                new Windows.PropertyMetadata("rgba(34, 42, 58, 0.16)", OnVisualStylePropertyChanged));

        public static readonly Windows.DependencyProperty CodeBackgroundColorProperty =
            Windows.DependencyProperty.Register(nameof(CodeBackgroundColor), typeof(string), typeof(HtmlWebView),
                new Windows.PropertyMetadata("#F8F9FA", OnVisualStylePropertyChanged));

        public static readonly Windows.DependencyProperty ImageOpacityProperty =
            Windows.DependencyProperty.Register(nameof(ImageOpacity), typeof(double), typeof(HtmlWebView),
                new Windows.PropertyMetadata(1.0, OnVisualStylePropertyChanged));

        public static readonly Windows.DependencyProperty ContentStyleProperty =
            Windows.DependencyProperty.Register(nameof(ContentStyle), typeof(HtmlContentStyle), typeof(HtmlWebView),
                new Windows.PropertyMetadata(HtmlContentStyle.Standard, OnDocumentPropertyChanged));

        public static readonly Windows.DependencyProperty IsGraphicReasoningProperty =
            Windows.DependencyProperty.Register(nameof(IsGraphicReasoning), typeof(bool), typeof(HtmlWebView),
                new Windows.PropertyMetadata(false, OnDocumentPropertyChanged));

        /// <summary>
        /// The single child of this panel; OnLoaded replaces it with an error TextBlock if core
        /// initialization throws.
        /// </summary>
        private readonly WebView2CompositionControl _browser;
        /// <summary>
        /// Set once core initialization succeeds. Until then RenderDocument and
        /// ApplyVisualStyleAsync return early, and OnInitializationCompleted does the first render.
        /// </summary>
        private bool _ready;
        private bool _disposed;
        private bool _isEditingText;
        /// <summary>
        /// Incremented by each RenderDocument and written into the page script. Messages still
        /// arriving from a replaced document carry an older number and are dropped.
        /// </summary>
        private long _documentVersion;

        public event EventHandler? ContentHeightChanged;

        public bool IsEditingText => _isEditingText;

        /// <summary>
        /// False from each RenderDocument call until the new page reports its first height.
        /// </summary>
        public bool HasMeasuredContent { get; private set; }

        public string Html
        {
            get => (string)GetValue(HtmlProperty);
            set => SetValue(HtmlProperty, value ?? string.Empty);
        }

        public double FontSizePixels
        {
            get => (double)GetValue(FontSizePixelsProperty);
            set => SetValue(FontSizePixelsProperty, value);
        }

        public string TextColor
        {
            get => (string)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public string AccentColor
        {
            get => (string)GetValue(AccentColorProperty);
            set => SetValue(AccentColorProperty, value);
        }

        public string BorderColor
        {
            get => (string)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }

        public string CodeBackgroundColor
        {
            get => (string)GetValue(CodeBackgroundColorProperty);
            set => SetValue(CodeBackgroundColorProperty, value);
        }

        public double ImageOpacity
        {
            get => (double)GetValue(ImageOpacityProperty);
            // Clamping here covers only this CLR setter, because bindings call SetValue directly.
            // That is why BuildDocument and ApplyVisualStyleAsync clamp the value again.
            set => SetValue(ImageOpacityProperty, Math.Clamp(value, 0, 1));
        }

        public HtmlContentStyle ContentStyle
        {
            get => (HtmlContentStyle)GetValue(ContentStyleProperty);
            set => SetValue(ContentStyleProperty, value);
        }

        public bool IsGraphicReasoning
        {
            get => (bool)GetValue(IsGraphicReasoningProperty);
            set => SetValue(IsGraphicReasoningProperty, value);
        }

        /// <summary>
        /// Null or whitespace-only input counts as plain text. Otherwise any raw or entity-encoded
        /// tag counts as markup, so "a &amp;lt;b&amp;gt;" returns true.
        /// </summary>
        public static bool ContainsHtmlMarkup(string? content) => !string.IsNullOrWhiteSpace(content) &&
            (HtmlTagRegex.IsMatch(content) || EncodedHtmlTagRegex.IsMatch(content));

        public HtmlWebView()
        {
            // Alpha 1 of 255 keeps the panel visually clear while still giving it a non-null
            // background, which WPF needs before the Grid itself can be hit-tested.
            Background = new Media.SolidColorBrush(Media.Color.FromArgb(1, 0, 0, 0));
            ClipToBounds = true;
            // This 28-pixel floor matches the minimum applied to measured heights in
            // OnWebMessageReceived.
            MinHeight = 28;
            // Top alignment lets the explicit Height taken from page measurements size the
            // browser, instead of stretching it to fill the panel.
            _browser = new WebView2CompositionControl
            {
                HorizontalAlignment = Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = Windows.VerticalAlignment.Top,
                DefaultBackgroundColor = DrawingColor.Transparent,
                UseLayoutRounding = false,
                SnapsToDevicePixels = false,
                MinHeight = 28
            };
            Media.RenderOptions.SetBitmapScalingMode(_browser, Media.BitmapScalingMode.HighQuality);
            _browser.CoreWebView2InitializationCompleted += OnInitializationCompleted;
            _browser.PreviewMouseWheel += OnPreviewMouseWheel;
            Children.Add(_browser);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Only the await is guarded, so a failure of EnsureCoreWebView2Async is caught here
        /// instead of escaping this async void handler.
        /// </summary>
        private async void OnLoaded(object sender, Windows.RoutedEventArgs eventArgs)
        {
            // After Dispose, later Loaded events return here, and the browser is not initialized
            // again.
            if (_ready || _disposed)
            {
                return;
            }
            try
            {
                await _browser.EnsureCoreWebView2Async();
            }
            catch (Exception exception)
            {
                // On failure the browser is removed, and the exception message is shown in its
                // place in red wrapping text.
                Children.Clear();
                Children.Add(new WpfControls.TextBlock
                {
                    Text = "HTML 内容加载失败：" + exception.Message,
                    Foreground = Media.Brushes.IndianRed,
                    TextWrapping = Windows.TextWrapping.Wrap
                });
            }
        }

        private void OnInitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs eventArgs)
        {
            // A failed initialization leaves _ready false, so no document is ever navigated to.
            if (!eventArgs.IsSuccess || _browser.CoreWebView2 == null)
            {
                return;
            }
            _ready = true;
            var settings = _browser.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            _browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // Property changes made before this point were skipped by RenderDocument's readiness
            // check, so the current values are rendered now.
            RenderDocument();
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
        {
            try
            {
                // The page posts objects shaped like {type, value, version}. A missing field, or a
                // version other than the current _documentVersion, drops the message.
                using var document = JsonDocument.Parse(eventArgs.WebMessageAsJson);
                if (!document.RootElement.TryGetProperty("type", out var type) ||
                    !document.RootElement.TryGetProperty("value", out var value) ||
                    !document.RootElement.TryGetProperty("version", out var version) ||
                    version.GetInt64() != _documentVersion)
                {
                    return;
                }
                if (type.GetString() == "editing")
                {
                    // Only a JSON true sets the flag; false or any other value kind clears it.
                    _isEditingText = value.ValueKind == JsonValueKind.True;
                    return;
                }
                if (type.GetString() != "height")
                {
                    return;
                }
                var height = value.GetDouble();
                if (!double.IsFinite(height))
                {
                    return;
                }
                // Adds 4 pixels of slack and enforces the 28-pixel floor: a reported 100 becomes
                // 104, and a reported 10 becomes 28.
                height = Math.Max(height + 4, 28);
                // Both the Grid and the browser get the same Height through the control's
                // dispatcher.
                Dispatcher.Invoke(() =>
                {
                    HasMeasuredContent = true;
                    // NaN means no explicit height has been set yet. Otherwise changes under half
                    // a pixel are skipped, but ContentHeightChanged is still raised for every
                    // accepted height message.
                    if (double.IsNaN(Height) || Math.Abs(Height - height) >= 0.5)
                    {
                        Height = height;
                        _browser.Height = height;
                    }
                    ContentHeightChanged?.Invoke(this, EventArgs.Empty);
                });
            }
            catch (JsonException)
            {
            }
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs eventArgs)
        {
            // WebView2 consumes wheel input, so hosting controls must forward it to the nearest panel.
            var scrollViewer = FindAncestor<WpfControls.ScrollViewer>(this);
            if (scrollViewer == null)
            {
                return;
            }
            // Wheel Delta is positive when the wheel rolls away from the user, so subtracting it
            // scrolls up: Delta 120 at offset 300 moves to offset 180.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - eventArgs.Delta);
            // Marking the preview event handled stops the wheel event from routing on to the
            // browser.
            eventArgs.Handled = true;
        }

        private static T? FindAncestor<T>(Windows.DependencyObject child) where T : Windows.DependencyObject
        {
            // Walks visual parents upward from the given element and returns the first one of type
            // T, or null once the root is passed.
            var parent = Media.VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T matched)
                {
                    return matched;
                }
                parent = Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        private static void OnDocumentPropertyChanged(Windows.DependencyObject dependencyObject,
            Windows.DependencyPropertyChangedEventArgs eventArgs)
        {
            if (dependencyObject is HtmlWebView browser)
            {
                browser.RenderDocument();
            }
        }

        private static void OnVisualStylePropertyChanged(Windows.DependencyObject dependencyObject,
            Windows.DependencyPropertyChangedEventArgs eventArgs)
        {
            if (dependencyObject is HtmlWebView browser)
            {
                // The returned task is discarded; ApplyVisualStyleAsync catches the navigation
                // race itself.
                _ = browser.ApplyVisualStyleAsync();
            }
        }

        private void RenderDocument()
        {
            // Cleared even when the browser is not ready, so callers see the content as unmeasured
            // until a height arrives for the new document.
            HasMeasuredContent = false;
            if (!_ready || _browser.CoreWebView2 == null || _disposed)
            {
                return;
            }
            // A new page starts with nothing focused, and its script also posts its editing state
            // as soon as it runs.
            _isEditingText = false;
            // Pre-increment makes the first document version 1. The same value goes into the page
            // script and into the check in OnWebMessageReceived.
            var version = ++_documentVersion;
            _browser.NavigateToString(BuildDocument(Html, version));
        }

        private async Task ApplyVisualStyleAsync()
        {
            if (!_ready || _browser.CoreWebView2 == null || _disposed)
            {
                return;
            }
            // Serializing each color as JSON yields a quoted, escaped JavaScript string literal
            // that can be spliced into the script.
            var textColor = JsonSerializer.Serialize(TextColor);
            var accentColor = JsonSerializer.Serialize(AccentColor);
            var borderColor = JsonSerializer.Serialize(BorderColor);
            var codeBackgroundColor = JsonSerializer.Serialize(CodeBackgroundColor);
            // The "0.##" format in invariant culture turns 0.456 into "0.46", always with a dot as
            // the decimal separator.
            var opacity = Math.Clamp(ImageOpacity, 0, 1).ToString("0.##", CultureInfo.InvariantCulture);
            var script = $@"document.documentElement.style.setProperty('--content-text-color', {textColor});
document.documentElement.style.setProperty('--content-accent-color', {accentColor});
document.documentElement.style.setProperty('--content-border-color', {borderColor});
document.documentElement.style.setProperty('--content-code-background', {codeBackgroundColor});
document.documentElement.style.setProperty('--content-image-opacity', '{opacity}');";
            try
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (InvalidOperationException)
            {
                // Navigation can replace the document between the readiness check and the script call.
            }
        }

        /// <summary>
        /// The page script lays out each image when it loads. An image becomes an inline formula
        /// when a sibling node has non-whitespace text and its natural height is at most 120,
        /// unless graphic reasoning is on. Other images get a fixed pixel width from their inline
        /// style or width attribute, where 72pt becomes 96px and 50% of an 800-pixel page becomes
        /// 400. Without a declared width, the natural width is used, and the result is capped at
        /// the available width. Clicking any image opens a full-window preview.
        /// </summary>
        private string BuildDocument(string html, long version)
        {
            var fontSize = FontSizePixels.ToString("0.##", CultureInfo.InvariantCulture);
            // QuestionOption gets a tighter layout, with line height 1.4, no paragraph gap and 2px
            // image margins, against 1.8, 10px and 4px for other styles.
            var lineHeight = ContentStyle == HtmlContentStyle.QuestionOption ? "1.4" : "1.8";
            var paragraphSpacing = ContentStyle == HtmlContentStyle.QuestionOption ? "0" : "10px";
            var imageSpacing = ContentStyle == HtmlContentStyle.QuestionOption ? "2px 0" : "4px 0";
            // Emitted as a JavaScript literal; true turns off inline-formula detection and
            // stretches every image to the full available width.
            var isGraphicReasoning = IsGraphicReasoning ? "true" : "false";
            var opacity = Math.Clamp(ImageOpacity, 0, 1).ToString("0.##", CultureInfo.InvariantCulture);
            var fontWeight = IsWindows10 ? "500" : "400";
            // An rgba text color adds !important overrides for every element in the content and
            // for links, so colors set inside the fragment give way to the theme colors.
            var forcedTextColor = TextColor.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase) ? @"#content, #content * {
  color: var(--content-text-color) !important;
  -webkit-text-fill-color: var(--content-text-color) !important;
}
#content a, #content a * {
  color: var(--content-accent-color) !important;
  -webkit-text-fill-color: var(--content-accent-color) !important;
}" : "";
            // Entity-encoded fragments are decoded one level, so they render as markup instead of
            // as visible tag text.
            var normalizedHtml = NormalizeEncodedHtmlIfNeeded(html);
            // Doubled braces in this interpolated verbatim string become single braces in the
            // output, and doubled quotes become single quotes. The script reports height as the
            // largest of scrollHeight and the rounded-up box height and bottom. It sends at most
            // one height per animation frame and sends again on image load or error, resize,
            // mutation, font load and window load. Editing state is re-sent after focusout on a
            // zero-delay timer, so document.activeElement has already moved to the new element.
            return $@"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
  <style>
    :root {{
      color-scheme: light;
      --content-text-color: {TextColor};
      --content-accent-color: {AccentColor};
      --content-border-color: {BorderColor};
      --content-code-background: {CodeBackgroundColor};
      --content-image-opacity: {opacity};
    }}
    html, body {{
      margin: 0;
      padding: 0;
      width: 100%;
      overflow: hidden;
      background: transparent !important;
    }}
    body {{
      box-sizing: border-box;
      color: var(--content-text-color);
      -webkit-text-fill-color: var(--content-text-color);
      font-family: ""Microsoft YaHei UI"", ""Segoe UI Variable"", ""Segoe UI"", sans-serif;
      font-size: {fontSize}px;
      font-weight: {fontWeight};
      line-height: {lineHeight};
      overflow-wrap: anywhere;
      text-rendering: optimizeLegibility;
    }}
    #content {{
      display: flow-root;
      width: 100%;
    }}
    * {{ box-sizing: border-box; }}
    p {{ margin: 0 0 {paragraphSpacing}; }}
    p:last-child {{ margin-bottom: 0; }}
    #content img {{
      width: auto !important;
      max-width: 100%;
      height: auto !important;
      cursor: zoom-in;
      opacity: var(--content-image-opacity);
      transition: opacity 140ms ease-out;
    }}
    #content img.inline-formula {{
      display: inline-block;
      width: auto !important;
      height: 1em !important;
      margin: 0 2px;
      vertical-align: -0.2em;
    }}
    #content img.content-image {{
      display: block;
      margin: {imageSpacing};
    }}
    #content svg, #content picture {{
      max-width: 100%;
      height: auto;
    }}
    pre {{
      max-width: 100%;
      margin: 0.8em 0;
      padding: 8px;
      overflow-x: auto;
      white-space: pre-wrap;
      border: 1px solid var(--content-border-color);
      border-radius: 12px;
      background: var(--content-code-background);
      color: inherit;
      font-size: 13px;
    }}
    code {{ font-family: Consolas, monospace; }}
    table {{ width: 100%; max-width: 100%; border-collapse: collapse; table-layout: auto; }}
    th, td {{
      min-width: 0;
      padding: 4px 6px;
      overflow-wrap: anywhere;
      word-break: break-word;
      border: 1px solid var(--content-border-color);
    }}
    ul, ol {{ margin-top: 0; margin-bottom: 0; padding-left: 1.4em; }}
    sup, sub {{ font-size: 0.75em; line-height: 0; }}
    a {{ color: var(--content-accent-color); }}
    {forcedTextColor}
    ::-webkit-scrollbar {{ display: none; width: 0; height: 0; }}
    #image-preview {{
      display: none;
      position: fixed;
      inset: 0;
      z-index: 9999;
      align-items: center;
      justify-content: center;
      padding: 20px;
      background: rgba(16, 22, 34, 0.78);
    }}
    #image-preview.open {{ display: flex; }}
    #image-preview img {{ max-width: 96%; max-height: 96%; cursor: zoom-out; }}
  </style>
</head>
<body>
  <main id=""content"">{normalizedHtml}</main>
  <div id=""image-preview""><img alt=""图片预览""></div>
  <script>
    const sendHeight = () => {{
      const content = document.getElementById('content');
      const value = Math.max(
        content.scrollHeight,
        Math.ceil(content.getBoundingClientRect().height),
        Math.ceil(content.getBoundingClientRect().bottom)
      );
      chrome.webview.postMessage({{ type: 'height', value, version: {version} }});
    }};
    let heightFrame = 0;
    const scheduleHeight = () => {{
      cancelAnimationFrame(heightFrame);
      heightFrame = requestAnimationFrame(sendHeight);
    }};
    const preview = document.getElementById('image-preview');
    const previewImage = preview.querySelector('img');
    document.querySelectorAll('#content img').forEach(img => {{
      const applyImageLayout = () => {{
        if (!img.naturalWidth) return;
        const parent = img.parentNode;
        const hasSiblingText = parent && Array.from(parent.childNodes).some(node => {{
          if (node === img) return false;
          return (node.textContent || '').replace(/\s+/g, '').length > 0;
        }});
        const isInlineFormula = !{isGraphicReasoning} && hasSiblingText && img.naturalHeight <= 120;
        img.classList.toggle('inline-formula', isInlineFormula);
        img.classList.toggle('content-image', !isInlineFormula);
        const availableWidth = Math.max(
          document.documentElement.clientWidth,
          document.body.clientWidth
        );
        const resolveDeclaredWidth = () => {{
          const inlineStyle = img.getAttribute('style') || '';
          const styleMatch = inlineStyle.match(/(?:^|;)\s*width\s*:\s*(\d+(?:\.\d+)?)\s*(px|pt|%)?/i);
          const attributeMatch = (img.getAttribute('width') || '').match(/^\s*(\d+(?:\.\d+)?)\s*(px|pt|%)?\s*$/i);
          const match = styleMatch || attributeMatch;
          if (!match) return null;
          const value = Number(match[1]);
          if (!Number.isFinite(value) || value <= 0) return null;
          const unit = (match[2] || 'px').toLowerCase();
          if (unit === '%') return availableWidth * value / 100;
          if (unit === 'pt') return value * 96 / 72;
          return value;
        }};
        const declaredWidth = resolveDeclaredWidth();
        const naturalTargetWidth = declaredWidth ?? img.naturalWidth;
        const targetWidth = {isGraphicReasoning}
          ? availableWidth
          : Math.min(naturalTargetWidth, availableWidth);
        if (isInlineFormula) {{
          img.style.removeProperty('width');
          img.style.removeProperty('height');
        }} else {{
          img.style.setProperty('width', `${{targetWidth}}px`, 'important');
          img.style.setProperty('height', 'auto', 'important');
        }}
        scheduleHeight();
      }};
      img.addEventListener('load', applyImageLayout);
      img.addEventListener('error', scheduleHeight);
      if (img.complete && img.naturalWidth) applyImageLayout();
      img.addEventListener('click', () => {{
        previewImage.src = img.currentSrc || img.src;
        preview.classList.add('open');
      }});
    }});
    preview.addEventListener('click', () => preview.classList.remove('open'));
    const isEditingElement = element => !!element && (
      element.matches?.('input, textarea, select, [contenteditable]:not([contenteditable=""false""])') ||
      element.closest?.('[contenteditable]:not([contenteditable=""false""])')
    );
    const sendEditingState = () => chrome.webview.postMessage({{
      type: 'editing',
      value: isEditingElement(document.activeElement),
      version: {version}
    }});
    document.addEventListener('focusin', sendEditingState);
    document.addEventListener('focusout', () => setTimeout(sendEditingState, 0));
    sendEditingState();
    new ResizeObserver(scheduleHeight).observe(document.getElementById('content'));
    new MutationObserver(scheduleHeight).observe(document.getElementById('content'), {{
      childList: true,
      subtree: true,
      attributes: true,
      characterData: true
    }});
    if (document.fonts?.ready) document.fonts.ready.then(scheduleHeight);
    window.addEventListener('load', scheduleHeight);
    scheduleHeight();
  </script>
</body>
</html>";
        }

        private static string NormalizeEncodedHtmlIfNeeded(string content)
        {
            // Content with no encoded tag is returned untouched, so text that only contains an
            // entity such as "&amp;" keeps it.
            if (!EncodedHtmlTagRegex.IsMatch(content))
            {
                return content;
            }
            // &amp; is decoded last, so decoding goes only one level deep: "&amp;lt;" becomes
            // "&lt;", not "<".
            return content
                .Replace("&quot;", "\"", StringComparison.OrdinalIgnoreCase)
                .Replace("&#39;", "'", StringComparison.OrdinalIgnoreCase)
                .Replace("&lt;", "<", StringComparison.OrdinalIgnoreCase)
                .Replace("&gt;", ">", StringComparison.OrdinalIgnoreCase)
                .Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase);
        }

        private void OnUnloaded(object sender, Windows.RoutedEventArgs eventArgs)
        {
            // Unloading disposes the browser, and the _disposed guard in OnLoaded then keeps it
            // from starting again.
            Dispose();
        }

        public void Dispose()
        {
            // A repeated call, for example an explicit Dispose after Unloaded has already disposed
            // the control, returns here.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // CoreWebView2 is null when initialization did not finish, and in that case no message
            // handler was attached.
            if (_browser.CoreWebView2 != null)
            {
                _browser.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
            }
            _browser.CoreWebView2InitializationCompleted -= OnInitializationCompleted;
            _browser.PreviewMouseWheel -= OnPreviewMouseWheel;
            _browser.Dispose();
        }
    }
}
