/*
 * Drives one practice session: it shows a question, material passage or section intro, records the
 * chosen options in the session's answer map, reveals analysis, and submits the session. Every
 * navigation path (buttons, swipes, answer-card cells, arrow and shortcut keys) changes
 * _currentIndex and then calls RenderCurrentQuestion. Each render reuses per-question and
 * per-material browser views from two LRU caches instead of rebuilding them, and switches
 * visibility so only the active one shows. Scroll offsets and the material split height are
 * remembered per question. They are restored through a pending-offset mechanism that waits for
 * each browser view to report its content height. Unloading disposes both caches, and the next
 * load renders the current question again from empty.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;
using IxmeVel.Windows.Styling;
using MediaBrushes = System.Windows.Media.Brushes;

namespace IxmeVel.Windows.Views;

public partial class QuestionView : UserControl, IStudyThemeAware
{
    /// <summary>
    /// Chevron paths for the answer-card toggle icon: the right arrow shows while the card is
    /// collapsed, the left arrow while it is expanded.
    /// </summary>
    private static readonly Geometry RightArrowGeometry = Geometry.Parse("M2,2 L10,10 L2,18");
    private static readonly Geometry LeftArrowGeometry = Geometry.Parse("M10,2 L2,10 L10,18");
    /// <summary>
    /// Stroked glyphs drawn beside revealed options in the transparent theme: a check mark for the
    /// correct answer and a cross for a wrong pick.
    /// </summary>
    private static readonly Geometry CorrectStateGeometry = Geometry.Parse("M1,6 L4.5,9.5 L11,2");
    private static readonly Geometry WrongStateGeometry = Geometry.Parse("M2,2 L10,10 M10,2 L2,10");
    private const double QuestionImageOpacity = 1.0;
    /// <summary>
    /// In the transparent theme, images in question, material and option HTML use this value after
    /// AppTheme.ScaleTransparentAlpha; in other themes they use QuestionImageOpacity.
    /// </summary>
    private const double TransparentQuestionImageOpacity = 0.68;
    private const double SubjectiveImageOpacity = 1.0;
    private const double ExpandedAnswerCardWidth = 250.0;
    /// <summary>
    /// Cache limits. Question visuals are evicted once there are more than 50 entries or more than
    /// 20 browser views in total. The material cache recycles its oldest view once it already holds
    /// 40.
    /// </summary>
    private const int MaxCachedQuestionVisuals = 50;
    private const int MaxCachedBrowserViews = 20;
    private const int MaxCachedMaterialViews = 40;
    private readonly AppController _controller;
    private readonly QuestionSession _session;
    /// <summary>
    /// Questions whose result and analysis are shown. A revealed question locks its option
    /// selection and counts as answered on the answer card even without a stored answer, if it is
    /// type 3.
    /// </summary>
    private readonly HashSet<string> _revealedQuestionIds = [];
    /// <summary>
    /// Keyed by question id, not material id, so two questions that share one material passage can
    /// each keep their own scroll position in it.
    /// </summary>
    private readonly Dictionary<string, double> _materialScrollOffsets = [];
    private readonly Dictionary<string, double> _questionScrollOffsets = [];
    /// <summary>
    /// Material-area height saved per question id when leaving that question, so a dragged split
    /// comes back when the user returns.
    /// </summary>
    private readonly Dictionary<string, double> _materialPanelTops = [];
    private readonly Dictionary<string, HtmlWebView> _materialVisualCache = [];
    /// <summary>
    /// Both LRU lists keep the least recently shown id first and the most recent last. Eviction
    /// always takes the first node.
    /// </summary>
    private readonly LinkedList<string> _materialVisualLru = [];
    private readonly Dictionary<string, CachedQuestionVisuals> _questionVisualCache = [];
    private readonly LinkedList<string> _questionVisualLru = [];
    /// <summary>
    /// These two properties route to the active cached visuals. They fail if nothing is active, for
    /// example while a section intro is the only thing shown since construction, or after an
    /// unload.
    /// </summary>
    private HtmlWebView QuestionHtmlView => _activeQuestionVisuals.HtmlView;
    private StackPanel OptionsPanel => _activeQuestionVisuals.OptionsPanel;
    /// <summary>
    /// Pending result of the in-page submit confirmation used in the transparent theme. While it is
    /// non-null, the key handler only accepts Enter and Escape.
    /// </summary>
    private TaskCompletionSource<bool>? _submitConfirmation;
    /// <summary>
    /// The "confirm and submit" button inside the options panel of the last question, if there is
    /// one. Submission disables and relabels it along with SubmitButton.
    /// </summary>
    private Button? _inlineSubmitButton;
    /// <summary>
    /// Graphic-reasoning mode is chosen by substring matches on the menu name. It is passed to
    /// every HTML view of the question so that view can lay out figures accordingly.
    /// </summary>
    private bool IsGraphicReasoning =>
        _session.Menu.Name.Contains("图形推理", StringComparison.Ordinal)
        || _session.Menu.Name.Contains("图推", StringComparison.Ordinal);
    /// <summary>
    /// PDF export is offered only when the bank name contains one of two marker substrings. The
    /// export handler checks this again before doing anything.
    /// </summary>
    private bool CanExportPdf =>
        _session.Bank.Name.Contains("行测", StringComparison.Ordinal)
        || _session.Bank.Name.Contains("行政职业能力", StringComparison.Ordinal);
    private int _currentIndex;
    /// <summary>
    /// Holds the HTML view and options panel of the question on screen. It stays null when the
    /// session starts on a section intro or has no questions, and it is reset to null on unload.
    /// </summary>
    private CachedQuestionVisuals _activeQuestionVisuals = null!;
    private HtmlWebView? _activeMaterialHtmlView;
    /// <summary>
    /// Bumped on every theme change. It is part of the options signature, so cached option buttons
    /// get rebuilt with the new brushes.
    /// </summary>
    private int _visualThemeVersion;
    private string? _displayedMaterialId;
    /// <summary>
    /// The question for which the material scroll offset is recorded. It is null whenever no
    /// material panel is shown.
    /// </summary>
    private string? _displayedMaterialQuestionId;
    private string? _displayedQuestionId;
    /// <summary>
    /// Despite the name, this is the height of the material area, which equals the top of the
    /// question panel. Null means the default 46% split is used.
    /// </summary>
    private double? _materialPanelTop;
    private double? _dragStartPanelTop;
    private double _dragStartPointerY;
    /// <summary>
    /// A non-null pending offset means a restore is still in progress. Until a mouse-wheel scroll
    /// clears it, scroll events do not overwrite the stored offset. The matching ready flag turns
    /// true once the browser view reports its content height.
    /// </summary>
    private double? _pendingMaterialOffset;
    private bool _materialHeightReady;
    private double? _pendingQuestionOffset;
    private bool _questionHeightReady;
    /// <summary>
    /// Set during RenderCurrentQuestionCore, so scroll events raised by swapping content are not
    /// taken as user scrolling.
    /// </summary>
    private bool _isRenderingQuestion;
    private Point? _touchStart;
    private bool _isSubmitting;
    private bool _isAnswerCardCollapsed;
    /// <summary>
    /// The window whose PreviewKeyDown is subscribed. It is kept so the handler can be detached on
    /// unload or when the view moves to another window.
    /// </summary>
    private Window? _keyboardHostWindow;

    public QuestionView(AppController controller, QuestionSession session)
    {
        InitializeComponent();
        _controller = controller;
        _session = session;
        ExportButton.Visibility = CanExportPdf ? Visibility.Visible : Visibility.Collapsed;
        // Clamping keeps the index valid. With an empty list, Math.Max(-1, 0) gives an upper bound
        // of 0, so the index is 0 and CurrentQuestion returns null instead of indexing.
        _currentIndex = Math.Clamp(session.InitialQuestionIndex, 0, Math.Max(session.Model.QuestionList.Count - 1, 0));
        _isAnswerCardCollapsed = controller.SessionStore.Data.AnswerCardCollapsed;
        TitleText.Text = session.Menu.Name;
        ModeText.Text = session.IsReview ? "背题模式" : "做题模式";
        // The collapse state must be read before ApplyAnswerCardState, and the first render comes
        // last, once the session fields are set.
        ApplyAnswerCardState();
        RenderCurrentQuestion();
    }

    /// <summary>
    /// Guarding the empty list here lets every render path treat "no questions" as a null question.
    /// </summary>
    private Question? CurrentQuestion =>
        _session.Model.QuestionList.Count == 0 ? null : _session.Model.QuestionList[_currentIndex];

    /// <summary>
    /// Section intros are pages in the list but not questions. A new list is built on each access,
    /// so counts are always taken from the current QuestionList.
    /// </summary>
    private IReadOnlyList<Question> AnswerableQuestions => _session.Model.QuestionList
        .Where(question => !question.IsSectionIntro)
        .ToList();

    /// <summary>
    /// Saves the session as a PDF. It shows a spinner overlay, waits for the quota-checked export
    /// and briefly shows a success state, and it always restores the button and overlay before
    /// reporting an error.
    /// </summary>
    private async void OnExportClick(object sender, RoutedEventArgs eventArgs)
    {
        if (!CanExportPdf || AnswerableQuestions.Count == 0)
        {
            return;
        }
        // Adds the training suffix only when the menu name lacks it, so a name that already ends
        // with it is not suffixed twice.
        var chapterName = _session.Menu.Name.EndsWith("专项训练", StringComparison.Ordinal)
            ? _session.Menu.Name
            : $"{_session.Menu.Name}专项训练";
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出练习 PDF",
            Filter = "PDF 文件 (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = QuestionPdfExporter.FileName(chapterName),
            AddExtension = true
        };
        // A cancelled or closed dialog returns false or null, and either ends the export with no
        // UI change.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // The button is disabled first, so a second click cannot start an overlapping export while
        // this one is awaited.
        ExportButton.IsEnabled = false;
        ExportProgressText.Text = "正在导出 PDF…";
        ExportSpinnerIcon.Visibility = Visibility.Visible;
        ExportSuccessIcon.Visibility = Visibility.Collapsed;
        ExportProgressOverlay.Visibility = Visibility.Visible;
        // One full turn per second, repeated until the animation is cleared by passing null.
        ExportSpinnerRotation.BeginAnimation(
            RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(
                0,
                360,
                TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            });
        // The error is only stored here. The message box is shown after the finally block, so the
        // overlay is already hidden and the button re-enabled when it appears.
        Exception? exportError = null;
        try
        {
            await PdfExportQuota.ExportAsync(
                _controller.SessionStore,
                _session.Model,
                chapterName,
                dialog.FileName);
            ExportSpinnerRotation.BeginAnimation(
                RotateTransform.AngleProperty,
                null);
            ExportSpinnerIcon.Visibility = Visibility.Collapsed;
            ExportSuccessIcon.Visibility = Visibility.Visible;
            ExportProgressText.Text = "导出成功";
            // Keeps the success tick visible for 300 ms before the finally block hides the
            // overlay.
            await Task.Delay(300);
        }
        catch (Exception exception)
        {
            exportError = exception;
        }
        finally
        {
            ExportProgressOverlay.Visibility = Visibility.Collapsed;
            // Clearing the animation again covers the failure path, where the success branch never
            // stopped the spinner.
            ExportSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            ExportButton.IsEnabled = true;
        }
        if (exportError != null)
        {
            MessageBox.Show(
                Window.GetWindow(this),
                $"导出失败：{exportError.Message}",
                "导出 PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnQuestionContentHostSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        // The material split depends on the host height, so a resize recomputes both the material
        // height and the spacer.
        UpdateMaterialPanelLayout();
    }

    private void OnQuestionTouchDown(object? sender, TouchEventArgs eventArgs)
    {
        // The start point is kept in QuestionContentHost coordinates, the same space TouchUp uses
        // for the end point.
        _touchStart = eventArgs.GetTouchPoint(QuestionContentHost).Position;
    }

    private void OnQuestionTouchUp(object? sender, TouchEventArgs eventArgs)
    {
        if (_touchStart is not { } start)
        {
            return;
        }

        // Clearing the start point first means one touch-down produces at most one navigation.
        _touchStart = null;
        var end = eventArgs.GetTouchPoint(QuestionContentHost).Position;
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        // A swipe counts only if it moves at least 80 horizontally and more than 1.4 times its
        // vertical movement. dx -100 with dy 50 passes (100 > 70); dx 100 with dy 80 is ignored
        // (100 <= 112).
        if (Math.Abs(deltaX) < 80 || Math.Abs(deltaX) <= Math.Abs(deltaY) * 1.4)
        {
            return;
        }

        // A leftward swipe goes to the next question and a rightward swipe to the previous one,
        // through the same handlers as the buttons.
        if (deltaX < 0)
        {
            OnNextClick(this, new RoutedEventArgs());
        }
        else
        {
            OnPreviousClick(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Lays out the material area above a bottom-aligned question panel, or gives the question
    /// panel the whole host when no material is displayed.
    /// </summary>
    private void UpdateMaterialPanelLayout()
    {
        if (_displayedMaterialId is null)
        {
            // Without material, the question panel stretches, its height is reset to auto (NaN)
            // and its rounded top corners are removed.
            MaterialScroller.Visibility = Visibility.Collapsed;
            MaterialHandle.Visibility = Visibility.Collapsed;
            QuestionPanel.VerticalAlignment = VerticalAlignment.Stretch;
            QuestionPanel.Height = double.NaN;
            QuestionPanel.CornerRadius = new CornerRadius(0);
            MaterialScroller.Height = 0;
            MaterialBottomSpacer.Height = 0;
            return;
        }

        var availableHeight = QuestionContentHost.ActualHeight;
        // Before the first layout pass, ActualHeight is 0. Skipping then avoids a zero split, and
        // the size-changed handler runs this again later.
        if (availableHeight <= 0)
        {
            return;
        }

        const double minPanelHeight = 72;
        // The question panel always keeps at least 72. With a host of 600 and no stored split, the
        // material area gets 600 * 0.46 = 276 and the panel 324. A stored 550 is clamped to 528.
        var materialHeight = Math.Clamp(
            _materialPanelTop ?? (availableHeight * 0.46),
            0,
            Math.Max(availableHeight - minPanelHeight, 0));
        var panelHeight = availableHeight - materialHeight;
        // The spacer height is taken out so the content bottom reflects only the real content. The
        // spacer then grows just enough that the target offset stays reachable while the content
        // has not reached full height yet.
        var contentBottom = Math.Max(
            0,
            MaterialScroller.ExtentHeight - MaterialBottomSpacer.ActualHeight);
        var targetMaterialOffset = _pendingMaterialOffset ?? MaterialScroller.VerticalOffset;
        // Example: real content 500, target offset 400 and material height 276 give a spacer of
        // 400 + 276 - 500 = 176. The extent becomes 676, so offset 400 is still reachable.
        MaterialBottomSpacer.Height = Math.Max(
            0,
            targetMaterialOffset + materialHeight - contentBottom);
        MaterialScroller.Visibility = Visibility.Visible;
        MaterialScroller.Height = materialHeight;
        MaterialHandle.Visibility = Visibility.Visible;
        // With material, the question panel is pinned to the bottom and given rounded top corners,
        // so it sits like a sheet over the material.
        QuestionPanel.VerticalAlignment = VerticalAlignment.Bottom;
        QuestionPanel.Height = panelHeight;
        QuestionPanel.CornerRadius = new CornerRadius(20, 20, 0, 0);
    }

    private void OnMaterialHandleDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // The drag starts from the current material height, measured as the gap above the question
        // panel.
        _dragStartPanelTop = QuestionContentHost.ActualHeight - QuestionPanel.ActualHeight;
        _dragStartPointerY = eventArgs.GetPosition(QuestionContentHost).Y;
        // Capturing the mouse keeps move events arriving while the pointer leaves the thin handle
        // during a drag.
        MaterialHandle.CaptureMouse();
        eventArgs.Handled = true;
    }

    private void OnMaterialHandleMove(object sender, MouseEventArgs eventArgs)
    {
        if (_dragStartPanelTop is not { } startTop || !MaterialHandle.IsMouseCaptured)
        {
            return;
        }

        var availableHeight = QuestionContentHost.ActualHeight;
        var pointerY = eventArgs.GetPosition(QuestionContentHost).Y;
        // The new height is the start height shifted by the pointer's vertical travel, clamped
        // like the layout so the question panel keeps 72.
        _materialPanelTop = Math.Clamp(
            startTop + pointerY - _dragStartPointerY,
            0,
            Math.Max(availableHeight - 72, 0));
        UpdateMaterialPanelLayout();
        eventArgs.Handled = true;
    }

    private void OnMaterialHandleUp(object sender, MouseButtonEventArgs eventArgs)
    {
        // Ends the drag. The final height stays in _materialPanelTop until the next question
        // switch saves it per question.
        _dragStartPanelTop = null;
        MaterialHandle.ReleaseMouseCapture();
        eventArgs.Handled = true;
    }

    private void OnMaterialHandleLostCapture(object sender, MouseEventArgs eventArgs)
    {
        // Capture can be lost without a mouse-up, for example on focus change. Clearing the start
        // point stops further moves from resizing.
        _dragStartPanelTop = null;
    }

    private void OnMaterialScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
    {
        if (_isRenderingQuestion || _displayedMaterialQuestionId is null)
        {
            return;
        }

        // While a restore is pending, offsets are not recorded. A change in extent or viewport
        // means the browser content grew, so another restore pass is queued.
        if (_pendingMaterialOffset is not null)
        {
            if (eventArgs.ExtentHeightChange != 0 || eventArgs.ViewportHeightChange != 0)
            {
                QueueScrollRestoration();
            }

            return;
        }

        // Outside rendering and restores, each scroll change is recorded as this question's
        // material offset.
        _materialScrollOffsets[_displayedMaterialQuestionId] = MaterialScroller.VerticalOffset;
    }

    /// <summary>
    /// Scrolls the material by hand so the wheel cannot run into the spacer padding. Clearing the
    /// pending offset hands control to the user and lets later scroll changes be recorded.
    /// </summary>
    private void OnMaterialUserScroll(object sender, MouseWheelEventArgs eventArgs)
    {
        _pendingMaterialOffset = null;
        var contentBottom = Math.Max(
            0,
            MaterialScroller.ExtentHeight - MaterialBottomSpacer.ActualHeight);
        // The limit is the scroll range of the real content, without the spacer. If the current
        // offset already lies inside the spacer area, that offset becomes the limit, so the wheel
        // never jumps the view back.
        var currentMaximum = Math.Max(
            Math.Max(0, contentBottom - MaterialScroller.ViewportHeight),
            MaterialScroller.VerticalOffset);
        // A wheel notch upward has a positive Delta such as 120, so the offset drops by 120.
        // Downward notches are negative and raise it, within 0 and the limit.
        MaterialScroller.ScrollToVerticalOffset(Math.Clamp(
            MaterialScroller.VerticalOffset - eventArgs.Delta,
            0,
            currentMaximum));
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Reapplies the pending material offset only once the active material view has reported its
    /// height, because scrolling earlier would be clamped against an incomplete extent.
    /// </summary>
    private void RestorePendingMaterialOffset()
    {
        if (_isRenderingQuestion
            || !_materialHeightReady
            || _pendingMaterialOffset is not { } offset)
        {
            return;
        }

        var maximumOffset = Math.Max(0, MaterialScroller.ScrollableHeight);
        var targetOffset = Math.Clamp(offset, 0, maximumOffset);
        // Differences below half a pixel are ignored, so a restore does not raise a redundant
        // scroll event that would queue another restore.
        if (Math.Abs(MaterialScroller.VerticalOffset - targetOffset) >= 0.5)
        {
            MaterialScroller.ScrollToVerticalOffset(targetOffset);
        }
    }

    private void OnQuestionScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
    {
        if (_isRenderingQuestion || _displayedQuestionId is null)
        {
            return;
        }

        if (_pendingQuestionOffset is not null)
        {
            if (eventArgs.ExtentHeightChange != 0 || eventArgs.ViewportHeightChange != 0)
            {
                QueueScrollRestoration();
            }

            return;
        }

        _questionScrollOffsets[_displayedQuestionId] = QuestionScroller.VerticalOffset;
    }

    /// <summary>
    /// The question scroller keeps its built-in wheel scrolling. A user scroll only cancels the
    /// pending restore, so the new position gets recorded.
    /// </summary>
    private void OnQuestionUserScroll(object sender, MouseWheelEventArgs eventArgs)
    {
        _pendingQuestionOffset = null;
    }

    /// <summary>
    /// Works like the material restore, but against QuestionScroller and the question view's
    /// height-ready flag.
    /// </summary>
    private void RestorePendingQuestionOffset()
    {
        if (_isRenderingQuestion
            || !_questionHeightReady
            || _pendingQuestionOffset is not { } offset)
        {
            return;
        }

        var maximumOffset = Math.Max(0, QuestionScroller.ScrollableHeight);
        var targetOffset = Math.Clamp(offset, 0, maximumOffset);
        if (Math.Abs(QuestionScroller.VerticalOffset - targetOffset) >= 0.5)
        {
            QuestionScroller.ScrollToVerticalOffset(targetOffset);
        }
    }

    private void QueueScrollRestoration()
    {
        // Loaded priority runs after the pending layout pass, so ScrollableHeight already reflects
        // new content when the offsets are clamped.
        Dispatcher.BeginInvoke(() =>
        {
            RestorePendingMaterialOffset();
            RestorePendingQuestionOffset();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Starts a question's scroll restore. On a real switch it first swaps the per-question
    /// material split, then arms the pending question offset and resets to the top.
    /// </summary>
    private void BeginQuestionScroll(string questionId, bool contentIsReady = false)
    {
        var isQuestionSwitch = _displayedQuestionId != questionId;
        if (isQuestionSwitch)
        {
            // The split height of the question being left is saved under its own id before the new
            // question's height, or the default (null), is loaded.
            if (_displayedQuestionId is not null && _materialPanelTop is { } panelTop)
            {
                _materialPanelTops[_displayedQuestionId] = panelTop;
            }

            _materialPanelTop = _materialPanelTops.TryGetValue(questionId, out var storedPanelTop)
                ? storedPanelTop
                : null;
        }

        _displayedQuestionId = questionId;
        // A question never seen before gets a pending offset of 0, so every call leaves a non-null
        // pending offset that the restore later applies.
        _pendingQuestionOffset = _questionScrollOffsets.GetValueOrDefault(questionId);
        // When the cached HTML view has already measured its content, the restore can run right
        // away instead of waiting for ContentHeightChanged.
        _questionHeightReady = contentIsReady;

        if (isQuestionSwitch)
        {
            // Showing the top immediately avoids a frame at the previous question's offset before
            // the queued restore applies the stored one.
            QuestionScroller.ScrollToTop();
        }
    }

    /// <summary>
    /// The single entry point for drawing the current index. It saves the outgoing offsets, renders
    /// with scroll recording suppressed, then queues the restore of the incoming offsets.
    /// </summary>
    private void RenderCurrentQuestion()
    {
        // The outgoing question's offset is saved only when no restore was still pending, so a
        // half-finished restore cannot overwrite a good value.
        if (_displayedQuestionId is not null && _pendingQuestionOffset is null)
        {
            _questionScrollOffsets[_displayedQuestionId] = QuestionScroller.VerticalOffset;
        }

        SaveMaterialScrollOffset();
        // The try/finally makes sure the flag is cleared even if rendering throws. Otherwise
        // scroll recording would stay off for good.
        _isRenderingQuestion = true;
        try
        {
            RenderCurrentQuestionCore();
        }
        finally
        {
            _isRenderingQuestion = false;
        }

        QueueScrollRestoration();
    }

    private void RenderCurrentQuestionCore()
    {
        // The inline submit button is cleared before each render, so a button from a previous
        // question is never disabled during submission.
        _inlineSubmitButton = null;
        MessageText.Text = "";
        var question = CurrentQuestion;
        if (question is null)
        {
            MessageText.Text = "暂无题目";
            SubmitButton.IsEnabled = false;
            return;
        }

        // A section intro takes its own rendering path and skips every question-only step below.
        if (question.SectionIntro is { } sectionIntro)
        {
            RenderSectionIntro(sectionIntro);
            return;
        }

        SectionIntroPanel.Visibility = Visibility.Collapsed;
        QuestionHeaderPanel.Visibility = Visibility.Visible;
        QuestionHtmlHost.Visibility = Visibility.Visible;
        OptionsHost.Visibility = Visibility.Visible;
        // Activation has to come before anything that reads QuestionHtmlView or OptionsPanel,
        // since those properties point at the active cached visuals.
        var cachedVisuals = ActivateQuestionVisuals(question);
        _session.EnterQuestion(question.Id);
        QuestionHtmlView.IsGraphicReasoning = IsGraphicReasoning;
        ReviewAnalysisHtmlView.IsGraphicReasoning = IsGraphicReasoning;
        QuestionHtmlView.ImageOpacity = CurrentQuestionImageOpacity();
        ReviewAnalysisHtmlView.ImageOpacity = CurrentAnalysisImageOpacity(question);
        ApplyHtmlTheme(QuestionHtmlView);
        ApplyHtmlTheme(ReviewAnalysisHtmlView);
        QuestionTypeText.Text = question.TypeTitle;
        SourceText.Text = string.IsNullOrWhiteSpace(question.QuestionFrom) ? "" : $"来源：{question.QuestionFrom}";
        SourceText.ToolTip = SourceText.Text;
        SourceText.Visibility = string.IsNullOrWhiteSpace(SourceText.Text) ? Visibility.Collapsed : Visibility.Visible;
        FavoriteButton.Bind(_controller, _session.Bank.Id, question);
        // Called after the views are themed, passing whether the reused view already has measured
        // content, so the restore can run without waiting.
        BeginQuestionScroll(question.Id, QuestionHtmlView.HasMeasuredContent);
        ProgressText.Text = $"{CurrentAnswerableOrdinal()} / {AnswerableQuestions.Count}";
        UpdateProgressFill();
        RenderMaterial(question);
        // The signature is the stored answer, the revealed flag and the theme version, separated
        // by U+001F. For example, answer "A,C", not revealed, version 0 gives "A,C", "False" and
        // "0" joined by that separator. Options are rebuilt only when it differs from what the
        // cached panel last showed.
        var optionsSignature =
            $"{_session.Answers.GetValueOrDefault(question.Id, "")}\u001F{_revealedQuestionIds.Contains(question.Id)}\u001F{_visualThemeVersion}";
        if (cachedVisuals.RenderedOptionsSignature != optionsSignature)
        {
            OptionsPanel.Children.Clear();
            // Type 3 gets the flow buttons only, with no selectable options. Every other type gets
            // the letter options.
            if (question.QuestionType == 3)
            {
                RenderAnswerQuestion(question);
            }
            else
            {
                RenderOptions(question);
            }

            cachedVisuals.RenderedOptionsSignature = optionsSignature;
            cachedVisuals.InlineSubmitButton = _inlineSubmitButton;
        }
        else
        {
            // With the options unchanged, the inline submit button built at that time is taken
            // back from the cache, so submission can still disable it.
            _inlineSubmitButton = cachedVisuals.InlineSubmitButton;
        }
        PreviousButton.IsEnabled = _currentIndex > 0;
        NextButton.IsEnabled = _currentIndex < _session.Model.QuestionList.Count - 1;
        ReviewPreviousButton.IsEnabled = _currentIndex > 0;
        ReviewNextButton.IsEnabled = _currentIndex < _session.Model.QuestionList.Count - 1;
        RenderReviewResult(question);
        RenderAnswerCard();
    }

    /// <summary>
    /// Returns the cached visuals for a question, or creates them, makes them the only visible
    /// pair, and trims the cache. Cached views stay in the visual tree and are only collapsed, so
    /// switching back needs no reload.
    /// </summary>
    private CachedQuestionVisuals ActivateQuestionVisuals(Question question)
    {
        if (!_questionVisualCache.TryGetValue(question.Id, out var visuals))
        {
            var htmlView = new HtmlWebView
            {
                FontSizePixels = 20,
                IsGraphicReasoning = IsGraphicReasoning,
                Html = question.Context
            };
            // Events from views that are no longer active are ignored, so a background view
            // finishing late cannot mark the current question as ready.
            htmlView.ContentHeightChanged += (_, _) =>
            {
                if (_activeQuestionVisuals?.HtmlView != htmlView)
                {
                    return;
                }

                _questionHeightReady = true;
                QueueScrollRestoration();
            };
            visuals = new CachedQuestionVisuals
            {
                HtmlView = htmlView,
                OptionsPanel = new StackPanel(),
                BrowserViewCount = 1 + question.QuestionOptions.Count(HtmlWebView.ContainsHtmlMarkup)
            };
            _questionVisualCache.Add(question.Id, visuals);
            QuestionHtmlHost.Children.Add(htmlView);
            OptionsHost.Children.Add(visuals.OptionsPanel);
        }

        _activeQuestionVisuals = visuals;
        // Moving the id to the end marks it most recently used, which protects it from the
        // eviction below.
        _questionVisualLru.Remove(question.Id);
        _questionVisualLru.AddLast(question.Id);
        if (visuals.HtmlView.Html != question.Context)
        {
            visuals.HtmlView.Html = question.Context;
        }

        // Every cached entry stays in the host panels, so each one is collapsed except the active
        // pair.
        foreach (var entry in _questionVisualCache.Values)
        {
            var visibility = ReferenceEquals(entry, visuals) ? Visibility.Visible : Visibility.Collapsed;
            entry.HtmlView.Visibility = visibility;
            entry.OptionsPanel.Visibility = visibility;
        }

        // The active entry is last in the LRU list, and the loop stops at one entry, so the active
        // entry is never evicted. Example: four cached questions with four HTML options each hold
        // 20 views. A fifth raises the total to 25, and the oldest entries go until 20 or fewer
        // remain.
        while (_questionVisualCache.Count > 1
            && (_questionVisualCache.Count > MaxCachedQuestionVisuals
                || _questionVisualCache.Values.Sum(entry => entry.BrowserViewCount)
                    > MaxCachedBrowserViews))
        {
            var evictedId = _questionVisualLru.First!.Value;
            _questionVisualLru.RemoveFirst();
            var evicted = _questionVisualCache[evictedId];
            _questionVisualCache.Remove(evictedId);
            QuestionHtmlHost.Children.Remove(evicted.HtmlView);
            OptionsHost.Children.Remove(evicted.OptionsPanel);
            // Evicted views are taken out of both hosts and disposed, which frees their browser
            // resources.
            evicted.HtmlView.Dispose();
        }

        return visuals;
    }

    private void RenderSectionIntro(QuestionSectionIntro intro)
    {
        // An intro still goes through BeginQuestionScroll, marked ready, so the split is saved and
        // the scroller resets like for any other page.
        if (CurrentQuestion is { } question)
        {
            BeginQuestionScroll(question.Id, contentIsReady: true);
        }
        // Intros never show material, so all material state is cleared and the layout gives the
        // full height to the panel.
        _displayedMaterialId = null;
        _displayedMaterialQuestionId = null;
        _activeMaterialHtmlView = null;
        _pendingMaterialOffset = null;
        UpdateMaterialPanelLayout();
        QuestionHeaderPanel.Visibility = Visibility.Collapsed;
        QuestionHtmlHost.Visibility = Visibility.Collapsed;
        OptionsHost.Visibility = Visibility.Collapsed;
        ReviewResultBorder.Visibility = Visibility.Collapsed;
        SectionIntroPanel.Visibility = Visibility.Visible;
        SectionIntroTitleText.Text = intro.Title;
        SectionIntroCountText.Text = $"共 {intro.QuestionCount} 题";
        SectionIntroDescriptionText.Text = string.IsNullOrWhiteSpace(intro.Description)
            ? "准备好后进入本题型开始作答。"
            : intro.Description;
        ProgressText.Text = "题型说明";
        PreviousButton.IsEnabled = _currentIndex > 0;
        NextButton.IsEnabled = _currentIndex < _session.Model.QuestionList.Count - 1;
        UpdateProgressFill();
        RenderAnswerCard();
    }

    /// <summary>
    /// Counts non-intro pages up to and including the current index. For [intro, q, q, intro, q] at
    /// index 2, the first three pages hold two questions, so the ordinal is 2. On an intro page it
    /// gives the count of questions before it.
    /// </summary>
    private int CurrentAnswerableOrdinal() => _session.Model.QuestionList
        .Take(_currentIndex + 1)
        .Count(question => !question.IsSectionIntro);

    /// <summary>
    /// Shows the material passage linked to the question, reusing a cached view per material id,
    /// and decides from which offset the material scroller should restore.
    /// </summary>
    private void RenderMaterial(Question question)
    {
        var materialId = question.MaterialsId?.Trim();
        // Blank ids, "0" and "null" (in any case) mean no material. Ids are trimmed on both sides
        // before lookup.
        var material = string.IsNullOrWhiteSpace(materialId) || materialId == "0" ||
            string.Equals(materialId, "null", StringComparison.OrdinalIgnoreCase)
                ? null
                : _session.Model.MaterialsList.FirstOrDefault(item => item.Id.Trim() == materialId);
        var previousMaterialId = _displayedMaterialId;
        if (material is null)
        {
            _displayedMaterialId = null;
            _displayedMaterialQuestionId = null;
            _activeMaterialHtmlView = null;
            _pendingMaterialOffset = null;
            UpdateMaterialPanelLayout();
            return;
        }

        var currentMaterialId = material.Id.Trim();
        var materialHtmlView = ActivateMaterialHtmlView(currentMaterialId, material.Context);
        // The offset is chosen only when entering a different question. Re-rendering the same
        // question keeps the restore already running.
        if (_displayedMaterialQuestionId != question.Id)
        {
            // A saved offset for this question wins. Without one, staying on the same material
            // keeps the current offset, and a new material starts at 0.
            var restoredOffset = previousMaterialId == currentMaterialId
                ? MaterialScroller.VerticalOffset
                : 0;
            _pendingMaterialOffset = _materialScrollOffsets.GetValueOrDefault(
                question.Id,
                restoredOffset);
            _materialHeightReady = materialHtmlView.HasMeasuredContent;
        }

        _displayedMaterialId = currentMaterialId;
        _displayedMaterialQuestionId = question.Id;
        var targetOpacity = CurrentQuestionImageOpacity();
        if (Math.Abs(materialHtmlView.ImageOpacity - targetOpacity) > 0.001)
        {
            materialHtmlView.ImageOpacity = targetOpacity;
        }

        ApplyHtmlTheme(materialHtmlView);
        UpdateMaterialPanelLayout();
        // The scroller is moved at once only when the material changed. For the same material, the
        // view is already close and the queued restore fine-tunes it.
        if (previousMaterialId != currentMaterialId)
        {
            MaterialScroller.ScrollToVerticalOffset(_pendingMaterialOffset ?? 0);
        }

        MaterialTitleText.Text = TextUtilities.HtmlToPlainText(material.Title);
        MaterialTitleText.Visibility = string.IsNullOrWhiteSpace(MaterialTitleText.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Returns a material view for an id and makes it the only visible one. When the cache is full,
    /// the least recently used view is not disposed but is re-keyed to the new id and given the new
    /// HTML.
    /// </summary>
    private HtmlWebView ActivateMaterialHtmlView(string materialId, string context)
    {
        if (!_materialVisualCache.TryGetValue(materialId, out var materialHtmlView))
        {
            // The recycled view keeps its height handler. That handler compares against the view
            // object itself, so it still fires correctly under the new id.
            if (_materialVisualCache.Count >= MaxCachedMaterialViews)
            {
                var evictedId = _materialVisualLru.First!.Value;
                _materialVisualLru.RemoveFirst();
                materialHtmlView = _materialVisualCache[evictedId];
                _materialVisualCache.Remove(evictedId);
            }
            else
            {
                materialHtmlView = new HtmlWebView { FontSizePixels = 15 };
                var measuredView = materialHtmlView;
                materialHtmlView.ContentHeightChanged += (_, _) =>
                {
                    if (_activeMaterialHtmlView != measuredView)
                    {
                        return;
                    }

                    _materialHeightReady = true;
                    // After a height change, the layout and spacer are recomputed first and then
                    // the restore runs. Both wait for Loaded priority, so the new extent is
                    // already measured.
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateMaterialPanelLayout();
                        QueueScrollRestoration();
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                };
                MaterialHtmlHost.Children.Add(materialHtmlView);
            }

            _materialVisualCache.Add(materialId, materialHtmlView);
        }

        _activeMaterialHtmlView = materialHtmlView;
        _materialVisualLru.Remove(materialId);
        _materialVisualLru.AddLast(materialId);
        // HTML is assigned only when it differs, since setting it reloads the browser content and
        // would reset its measured height.
        if (materialHtmlView.Html != context)
        {
            materialHtmlView.Html = context;
        }

        foreach (var entry in _materialVisualCache.Values)
        {
            entry.Visibility = ReferenceEquals(entry, materialHtmlView)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        return materialHtmlView;
    }

    /// <summary>
    /// Records the material offset of the outgoing question, unless a restore is still pending, in
    /// which case the position is not the user's.
    /// </summary>
    private void SaveMaterialScrollOffset()
    {
        if (_displayedMaterialQuestionId is null || _pendingMaterialOffset is not null)
        {
            return;
        }

        _materialScrollOffsets[_displayedMaterialQuestionId] = MaterialScroller.VerticalOffset;
    }

    /// <summary>
    /// Builds one button per option from the stored answer and the revealed state. Type 2 also gets
    /// a hint line and a confirm button that stays disabled until something is selected.
    /// </summary>
    private void RenderOptions(Question question)
    {
        var selected = AnswerSet(_session.Answers.GetValueOrDefault(question.Id, ""));
        var revealed = _revealedQuestionIds.Contains(question.Id);
        var correct = AnswerSet(question.Answer);
        var isLastQuestion = _currentIndex == _session.Model.QuestionList.Count - 1;
        if (question.QuestionType == 2)
        {
            OptionsPanel.Children.Add(new TextBlock
            {
                Text = "可选择多个答案",
                FontSize = 14,
                Foreground = AppTheme.Brush("SecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        for (var index = 0; index < question.QuestionOptions.Count; index++)
        {
            // Letters follow option order from 'A', so index 0 is "A" and index 3 is "D". Stored
            // answers and the correct answer are compared by these letters.
            var letter = ((char)('A' + index)).ToString();
            var isSelected = selected.Contains(letter);
            var button = CreateOptionButton(
                letter,
                question.QuestionOptions[index],
                isSelected,
                revealed,
                correct.Contains(letter));
            button.Click += async (_, _) => await SelectOptionAsync(letter);
            OptionsPanel.Children.Add(button);
        }

        if (question.QuestionType == 2 && !revealed)
        {
            // The label says what confirming will do: submit on the last page, reveal the analysis
            // in review mode, or move to the next question otherwise.
            var buttonText = isLastQuestion ? "确认并交卷" : _session.IsReview ? "确认并查看解析" : "确认并进入下一题";
            var confirmButton = CreateFlowButton(buttonText);
            if (isLastQuestion)
            {
                _inlineSubmitButton = confirmButton;
            }
            confirmButton.IsEnabled = selected.Count > 0;
            confirmButton.Click += async (_, _) => await ConfirmCurrentQuestionAsync();
            OptionsPanel.Children.Add(confirmButton);
        }
    }

    /// <summary>
    /// Type 3 has nothing to select. It gets a single flow button until revealed: submit on the
    /// last page, or show the analysis elsewhere.
    /// </summary>
    private void RenderAnswerQuestion(Question question)
    {
        if (_revealedQuestionIds.Contains(question.Id))
        {
            return;
        }

        if (_currentIndex == _session.Model.QuestionList.Count - 1)
        {
            var submitButton = CreateFlowButton("确认并交卷");
            _inlineSubmitButton = submitButton;
            submitButton.Click += async (_, _) => await ConfirmCurrentQuestionAsync();
            OptionsPanel.Children.Add(submitButton);
            return;
        }

        var analysisButton = CreateFlowButton("查看解析");
        analysisButton.Click += async (_, _) => await ConfirmCurrentQuestionAsync();
        OptionsPanel.Children.Add(analysisButton);
    }

    /// <summary>
    /// Applies a selected option letter from a click or a shortcut. Type 2 toggles the letter;
    /// other types store it and then reveal, advance or submit.
    /// </summary>
    private async Task SelectOptionAsync(string letter)
    {
        if (_isSubmitting || CurrentQuestion is not { } question || _revealedQuestionIds.Contains(question.Id))
        {
            return;
        }

        if (question.QuestionType == 3)
        {
            return;
        }

        // A shortcut can produce a letter past the option count, for example "E" on a four-option
        // question, so out-of-range letters are dropped.
        var optionIndex = letter.Length == 1 ? letter[0] - 'A' : -1;
        if (optionIndex < 0 || optionIndex >= question.QuestionOptions.Count)
        {
            return;
        }

        if (question.QuestionType == 2)
        {
            var selected = AnswerSet(_session.Answers.GetValueOrDefault(question.Id, ""));
            if (!selected.Add(letter))
            {
                selected.Remove(letter);
            }

            // Letters are stored sorted and comma-joined, so the signature and the answer card see
            // one form. Toggling "B" into {"C","A"} stores "A,B,C".
            _session.Answers[question.Id] = string.Join(",", selected.OrderBy(value => value));
            RenderCurrentQuestion();
            return;
        }

        _session.Answers[question.Id] = letter;
        var isLastQuestion = _currentIndex == _session.Model.QuestionList.Count - 1;
        // In review mode the analysis shows right after the choice. In practice mode the view
        // moves on. The last question submits without asking about unanswered ones.
        if (_session.IsReview && !isLastQuestion)
        {
            _revealedQuestionIds.Add(question.Id);
            RenderCurrentQuestion();
        }
        else if (!isLastQuestion)
        {
            MoveToNextQuestion();
        }
        else
        {
            // The last page is re-rendered before submitting, so the chosen option is visible
            // while the submission is awaited.
            RenderCurrentQuestion();
            await SubmitSessionAsync(confirmUnanswered: false);
        }
    }

    /// <summary>
    /// Handles the confirm action from flow buttons and shortcuts. Once revealed, it only advances;
    /// before that, the result depends on the question type and whether this is the last page.
    /// </summary>
    private async Task ConfirmCurrentQuestionAsync()
    {
        if (_isSubmitting || CurrentQuestion is not { } question)
        {
            return;
        }

        var revealed = _revealedQuestionIds.Contains(question.Id);
        var isLastQuestion = _currentIndex == _session.Model.QuestionList.Count - 1;
        if (revealed)
        {
            if (!isLastQuestion)
            {
                MoveToNextQuestion();
            }

            return;
        }

        // Type 1 is answered by selecting an option, which already moves on, so confirming an
        // unrevealed type 1 question does nothing.
        if (question.QuestionType == 1)
        {
            return;
        }

        if (question.QuestionType == 2)
        {
            var selected = AnswerSet(_session.Answers.GetValueOrDefault(question.Id, ""));
            // A type 2 question cannot be confirmed with an empty selection, matching the disabled
            // confirm button.
            if (selected.Count == 0)
            {
                return;
            }

            if (isLastQuestion)
            {
                await SubmitSessionAsync(confirmUnanswered: false);
            }
            else if (_session.IsReview)
            {
                _revealedQuestionIds.Add(question.Id);
                RenderCurrentQuestion();
            }
            else
            {
                MoveToNextQuestion();
            }

            return;
        }

        // Remaining types, such as type 3, reveal the analysis on confirm, except on the last
        // page, which submits.
        if (isLastQuestion)
        {
            await SubmitSessionAsync(confirmUnanswered: false);
        }
        else
        {
            _revealedQuestionIds.Add(question.Id);
            RenderCurrentQuestion();
        }
    }

    /// <summary>
    /// Unlike OnNextClick, this neither moves nor re-renders at the last index.
    /// </summary>
    private void MoveToNextQuestion()
    {
        if (_currentIndex >= _session.Model.QuestionList.Count - 1)
        {
            return;
        }

        _currentIndex++;
        RenderCurrentQuestion();
    }

    private Button CreateOptionButton(string letter, string option, bool selected, bool revealed, bool correct)
    {
        // Before reveal, only the selection is highlighted. After reveal, both the correct options
        // and the user's picks are. A correct option shows green, a wrong pick red.
        var highlighted = revealed ? correct || selected : selected;
        var accent = revealed
            ? correct ? AppTheme.Brush("AnalysisGreenBrush") : selected ? AppTheme.Brush("AnalysisRedBrush") : AppTheme.Brush("SecondaryBrush")
            : AppTheme.Brush("PrimaryBrush");
        var transparent = AppTheme.IsTransparent;
        // The transparent theme uses outlined badges: no fill, an accent border and accent letter
        // text, and a thin border on every badge.
        var solidAccent = transparent ? MediaBrushes.Transparent : accent;
        var badge = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            Background = highlighted ? solidAccent : AppTheme.Brush("OptionLetterBackgroundBrush"),
            BorderBrush = highlighted ? accent : AppTheme.Brush("OptionLetterBorderBrush"),
            BorderThickness = highlighted || transparent ? new Thickness(1) : new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = letter,
                Foreground = highlighted ? transparent ? accent : AppTheme.Brush("WhiteBrush") : AppTheme.Brush("SecondaryBrush"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        FrameworkElement content;
        // Plain-text options stay lightweight TextBlocks. Only markup needs a browser view, which
        // matches how BrowserViewCount counts views.
        if (!HtmlWebView.ContainsHtmlMarkup(option))
        {
            content = new TextBlock
            {
                Text = option,
                FontSize = 16,
                Foreground = AppTheme.Brush("TitleBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(14, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
        }
        else
        {
            // The HTML view is not hit-test visible and not focusable, so clicks anywhere on the
            // row reach the enclosing Button.
            content = new HtmlWebView
            {
                Html = option,
                FontSizePixels = 16,
                ContentStyle = HtmlContentStyle.QuestionOption,
                IsGraphicReasoning = IsGraphicReasoning,
                TextColor = AppTheme.HtmlTextColor,
                ImageOpacity = CurrentQuestionImageOpacity(),
                Margin = new Thickness(14, 4, 0, 0),
                MinHeight = 30,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                Focusable = false
            };
        }

        var row = new Grid { Background = MediaBrushes.Transparent };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(badge, 0);
        Grid.SetColumn(content, 1);
        row.Children.Add(badge);
        row.Children.Add(content);
        // The third column holds a "correct" or "wrong pick" marker only on revealed, highlighted
        // rows.
        if (revealed && highlighted)
        {
            var stateMarker = CreateResultState(correct, accent);
            Grid.SetColumn(stateMarker, 2);
            row.Children.Add(stateMarker);
        }

        // Background priority is correct over wrong pick over selected. A correct option the user
        // picked is therefore shown as correct.
        var border = new Border
        {
            Child = row,
            Padding = new Thickness(15),
            Background = revealed && correct
                ? AppTheme.Brush("CorrectOptionBackgroundBrush")
                : revealed && selected
                    ? AppTheme.Brush("WrongOptionBackgroundBrush")
                    : selected
                        ? AppTheme.Brush("OptionSelectedBackgroundBrush")
                        : AppTheme.Brush("OptionUnselectedBackgroundBrush"),
            BorderBrush = highlighted ? accent : AppTheme.Brush("OptionBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11)
        };

        return new Button
        {
            Content = border,
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = MediaBrushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
    }

    /// <summary>
    /// Builds the small result label for a revealed option. The transparent theme adds the stroked
    /// glyph and a 5-unit gap before the text.
    /// </summary>
    private static StackPanel CreateResultState(bool correct, Brush accent)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = correct ? "正确答案" : "你的错选"
        };
        if (AppTheme.IsTransparent)
        {
            panel.Children.Add(new Path
            {
                Width = 12,
                Height = 12,
                Data = correct ? CorrectStateGeometry : WrongStateGeometry,
                Stretch = Stretch.Uniform,
                Fill = MediaBrushes.Transparent,
                Stroke = accent,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = correct ? "正确" : "错选",
            Margin = new Thickness(AppTheme.IsTransparent ? 5 : 0, 0, 0, 0),
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    private static double CurrentQuestionImageOpacity()
    {
        return AppTheme.IsTransparent
            ? AppTheme.ScaleTransparentAlpha(TransparentQuestionImageOpacity)
            : QuestionImageOpacity;
    }

    /// <summary>
    /// Analysis images stay fully opaque except for type 3, where they follow the same theme rule
    /// as question images.
    /// </summary>
    private static double CurrentAnalysisImageOpacity(Question question)
    {
        if (question.QuestionType != 3)
        {
            return QuestionImageOpacity;
        }

        return AppTheme.IsTransparent
            ? AppTheme.ScaleTransparentAlpha(TransparentQuestionImageOpacity)
            : QuestionImageOpacity;
    }

    private static Button CreateFlowButton(string content)
    {
        return new Button
        {
            Content = content,
            Height = 44,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Style = (Style)Application.Current.FindResource("PrimaryButton")
        };
    }

    /// <summary>
    /// Shows the result block only for revealed questions. Type 3 hides the answer line and shows
    /// only the analysis, which falls back to a placeholder paragraph when empty.
    /// </summary>
    private void RenderReviewResult(Question question)
    {
        var revealed = _revealedQuestionIds.Contains(question.Id);
        ReviewResultBorder.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        if (!revealed)
        {
            return;
        }

        if (question.QuestionType == 3)
        {
            ReviewAnswerText.Visibility = Visibility.Collapsed;
        }
        else
        {
            var userAnswer = _session.Answers.GetValueOrDefault(question.Id, "");
            ReviewAnswerText.Visibility = Visibility.Visible;
            ReviewAnswerText.Text = $"正确答案：{(string.IsNullOrWhiteSpace(question.Answer) ? "—" : question.Answer)}    " +
                $"你的答案：{(string.IsNullOrWhiteSpace(userAnswer) ? "未作答" : userAnswer)}";
        }
        ReviewAnalysisHtmlView.Html = string.IsNullOrWhiteSpace(question.Analysis) ? "<p>暂无解析</p>" : question.Analysis;
    }

    /// <summary>
    /// Rebuilds the whole answer card on each render, numbering only non-intro pages. The current
    /// page is highlighted and answered pages are marked.
    /// </summary>
    private void RenderAnswerCard()
    {
        AnswerGrid.Children.Clear();
        var questionNumber = 0;
        for (var index = 0; index < _session.Model.QuestionList.Count; index++)
        {
            // The for-loop variable is a single variable shared by every closure, so each cell
            // copies its index. Without the copy, every cell would jump to the final index.
            var targetIndex = index;
            var question = _session.Model.QuestionList[index];
            if (question.IsSectionIntro)
            {
                continue;
            }

            questionNumber++;
            // Type 3 has no stored answer, so being revealed counts as answered. The same rule is
            // used for the "answered" total below.
            var answered = !string.IsNullOrWhiteSpace(_session.Answers.GetValueOrDefault(question.Id, ""))
                || (question.QuestionType == 3 && _revealedQuestionIds.Contains(question.Id));
            var current = index == _currentIndex;
            var border = new Border
            {
                Width = 32,
                Height = 32,
                Background = current
                    ? AppTheme.Brush("CurrentQuestionBackgroundBrush")
                    : answered ? AppTheme.Brush("AnsweredQuestionBackgroundBrush") : AppTheme.Brush("UnansweredQuestionBackgroundBrush"),
                BorderBrush = current ? AppTheme.Brush("CurrentQuestionBorderBrush") : MediaBrushes.Transparent,
                BorderThickness = current && AppTheme.IsTransparent
                    ? new Thickness(1)
                    : new Thickness(0),
                CornerRadius = new CornerRadius(16),
                Child = new TextBlock
                {
                    Text = questionNumber.ToString(),
                    Foreground = current ? AppTheme.Brush("CurrentQuestionForegroundBrush") : AppTheme.Brush("QuestionNumberForegroundBrush"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var button = new Button
            {
                Content = border,
                Margin = new Thickness(4, 5, 4, 5),
                Padding = new Thickness(0),
                Background = MediaBrushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            button.Click += (_, _) =>
            {
                _currentIndex = targetIndex;
                RenderCurrentQuestion();
            };
            AnswerGrid.Children.Add(button);
        }

        var sourceQuestions = AnswerableQuestions;
        var answeredCount = sourceQuestions.Count(question =>
            !string.IsNullOrWhiteSpace(_session.Answers.GetValueOrDefault(question.Id, ""))
            || (question.QuestionType == 3 && _revealedQuestionIds.Contains(question.Id)));
        AnsweredText.Text = $"已答 {answeredCount} / {sourceQuestions.Count}";
    }

    /// <summary>
    /// Re-renders even at the first index, so pressing at the boundary still refreshes the view.
    /// </summary>
    private void OnPreviousClick(object sender, RoutedEventArgs eventArgs)
    {
        if (_currentIndex > 0)
        {
            _currentIndex--;
        }

        RenderCurrentQuestion();
    }

    private void OnNextClick(object sender, RoutedEventArgs eventArgs)
    {
        if (_currentIndex < _session.Model.QuestionList.Count - 1)
        {
            _currentIndex++;
        }

        RenderCurrentQuestion();
    }

    private void OnSectionIntroEnterClick(object sender, RoutedEventArgs eventArgs)
    {
        // Entering from an intro page just moves on to the next page, which is the intro's first
        // question.
        OnNextClick(sender, eventArgs);
    }

    /// <summary>
    /// The collapse state is written to the session store and saved right away, so the next view
    /// built from that store starts in the same state.
    /// </summary>
    private void OnAnswerCardToggleClick(object sender, RoutedEventArgs eventArgs)
    {
        _isAnswerCardCollapsed = !_isAnswerCardCollapsed;
        ApplyAnswerCardState();
        _controller.SessionStore.Data.AnswerCardCollapsed = _isAnswerCardCollapsed;
        _controller.SessionStore.Save();
    }

    private void ApplyAnswerCardState()
    {
        AnswerCardPanel.Visibility = _isAnswerCardCollapsed ? Visibility.Collapsed : Visibility.Visible;
        AnswerCardColumn.Width = new GridLength(_isAnswerCardCollapsed ? 0 : ExpandedAnswerCardWidth);
        // When collapsed, the toggle button is shifted 30 to the left, so it stays visible next to
        // the zero-width column.
        AnswerCardToggleButton.Margin = _isAnswerCardCollapsed
            ? new Thickness(-30, 0, 0, 0)
            : new Thickness(0);
        AnswerCardToggleIcon.Data = _isAnswerCardCollapsed ? RightArrowGeometry : LeftArrowGeometry;
        var actionText = _isAnswerCardCollapsed ? "展开答题卡" : "收起答题卡";
        AnswerCardToggleButton.ToolTip = actionText;
        // The automation name follows the tooltip, so assistive tools announce the action the
        // button will take.
        AutomationProperties.SetName(AnswerCardToggleButton, actionText);
    }

    private void OnQuestionViewLoaded(object sender, RoutedEventArgs eventArgs)
    {
        var window = Window.GetWindow(this);
        // Re-subscribes only when the host window changed, so a repeated Loaded event does not add
        // a second key handler.
        if (!ReferenceEquals(_keyboardHostWindow, window))
        {
            if (_keyboardHostWindow is not null)
            {
                _keyboardHostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
            }

            _keyboardHostWindow = window;
            if (_keyboardHostWindow is not null)
            {
                _keyboardHostWindow.PreviewKeyDown += OnHostPreviewKeyDown;
            }
        }

        // An unload cleared the cached visuals, so the current question is rendered again; an
        // intro has no cached visuals and keeps its panel.
        if (_activeQuestionVisuals is null && CurrentQuestion is { IsSectionIntro: false })
        {
            RenderCurrentQuestion();
        }
    }

    /// <summary>
    /// Detaches the window key handler and frees every browser view. Leaving the handler attached
    /// would keep sending keys to a view that is off screen.
    /// </summary>
    private void OnQuestionViewUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        if (_keyboardHostWindow is not null)
        {
            _keyboardHostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
            _keyboardHostWindow = null;
        }
        // Unloading disposes every cached browser view and clears the caches. A later load
        // therefore rebuilds the visuals from empty in OnQuestionViewLoaded.
        foreach (var cachedView in _questionVisualCache.Values)
        {
            cachedView.HtmlView.Dispose();
        }
        foreach (var materialView in _materialVisualCache.Values)
        {
            materialView.Dispose();
        }
        QuestionHtmlHost.Children.Clear();
        OptionsHost.Children.Clear();
        MaterialHtmlHost.Children.Clear();
        _questionVisualCache.Clear();
        _questionVisualLru.Clear();
        _materialVisualCache.Clear();
        _materialVisualLru.Clear();
        _activeQuestionVisuals = null!;
        _activeMaterialHtmlView = null;
    }

    /// <summary>
    /// Window-level key handling for navigation, option shortcuts and the in-page submit
    /// confirmation. It acts only while the host window is active and only with no modifier or with
    /// Shift alone.
    /// </summary>
    private async void OnHostPreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (_keyboardHostWindow?.IsActive != true || Keyboard.Modifiers is not (ModifierKeys.None or ModifierKeys.Shift))
        {
            return;
        }

        // With Alt held or F10 pressed, WPF reports Key.System and puts the real key in SystemKey.
        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        if (_submitConfirmation is not null)
        {
            if (key == Key.Enter)
            {
                eventArgs.Handled = true;
                // Held keys produce repeat events. These are swallowed but ignored, so holding
                // Enter confirms only once.
                if (!eventArgs.IsRepeat)
                {
                    CompleteSubmitConfirmation(true);
                }
            }
            else if (key == Key.Escape)
            {
                eventArgs.Handled = true;
                if (!eventArgs.IsRepeat)
                {
                    CompleteSubmitConfirmation(false);
                }
            }
            else if (_controller.SessionStore.Data.KeyboardAnswerEnabled
                && QuestionKeyboardShortcuts.TryGetAction(
                    _controller.SessionStore.Data.QuestionShortcutBindings,
                    key,
                    out _))
            {
                eventArgs.Handled = true;
            }
            return;
        }

        // Typing in a text field or in editable web content keeps its keys, such as arrows moving
        // the caret.
        if (IsTextInputFocused() || IsWebContentEditing())
        {
            return;
        }
        if (key is Key.Left or Key.Right)
        {
            eventArgs.Handled = true;
            // Arrow keys are always marked handled, so scrollers do not also act on them. During a
            // submission they do nothing.
            if (eventArgs.IsRepeat || _isSubmitting)
            {
                return;
            }

            if (key == Key.Left)
            {
                OnPreviousClick(sender, eventArgs);
            }
            else
            {
                OnNextClick(sender, eventArgs);
            }
            return;
        }

        if (!_controller.SessionStore.Data.KeyboardAnswerEnabled
            || !QuestionKeyboardShortcuts.TryGetAction(
                _controller.SessionStore.Data.QuestionShortcutBindings,
                key,
                out var shortcutAction))
        {
            return;
        }

        eventArgs.Handled = true;
        if (eventArgs.IsRepeat || _isSubmitting)
        {
            return;
        }

        // A shortcut maps either to an option letter or, when OptionLetter returns null, to the
        // confirm action.
        var letter = QuestionKeyboardShortcuts.OptionLetter(shortcutAction);
        if (letter is not null)
        {
            await SelectOptionAsync(letter);
            return;
        }

        await ConfirmCurrentQuestionAsync();
    }

    /// <summary>
    /// Walks up from the focused element, so focus inside a text box template or an editable combo
    /// box also counts as text input.
    /// </summary>
    private static bool IsTextInputFocused()
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        while (focused is not null)
        {
            if (focused is TextBoxBase or PasswordBox)
            {
                return true;
            }
            if (focused is ComboBox editableComboBox && editableComboBox.IsEditable)
            {
                return true;
            }

            // The visual parent is tried first, then the logical parent, which covers elements
            // such as popup content that are not in the visual tree.
            focused = VisualTreeHelper.GetParent(focused) ?? LogicalTreeHelper.GetParent(focused);
        }

        return false;
    }

    /// <summary>
    /// Checks the active question view, the active material view and the analysis view. The
    /// null-conditional operators cover the times when no question or material view is active.
    /// </summary>
    private bool IsWebContentEditing()
    {
        return _activeQuestionVisuals?.HtmlView.IsEditingText == true
            || _activeMaterialHtmlView?.IsEditingText == true
            || ReviewAnalysisHtmlView.IsEditingText;
    }

    private void OnProgressTrackSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        UpdateProgressFill();
    }

    /// <summary>
    /// The fill width is the answerable ordinal over the question count, using 150 as a width
    /// fallback before layout. Ordinal 3 of 10 on a 200-wide track gives 60. Math.Max(…, 1) avoids
    /// dividing by zero when there are no questions.
    /// </summary>
    private void UpdateProgressFill()
    {
        var total = Math.Max(AnswerableQuestions.Count, 1);
        var current = CurrentAnswerableOrdinal();
        var width = ProgressTrack.ActualWidth > 0 ? ProgressTrack.ActualWidth : 150;
        ProgressFill.Width = width * Math.Clamp(current / (double)total, 0, 1);
    }

    private async void OnSubmitClick(object? sender, RoutedEventArgs? eventArgs)
    {
        await SubmitSessionAsync();
    }

    /// <summary>
    /// Submits the session at most once at a time. The unanswered count skips intros and type 3,
    /// since type 3 never stores an answer. The automatic last-question paths pass false to skip
    /// the question.
    /// </summary>
    private async Task SubmitSessionAsync(bool confirmUnanswered = true)
    {
        if (_isSubmitting)
        {
            return;
        }

        if (confirmUnanswered)
        {
            var unanswered = _session.Model.QuestionList.Count(question =>
                    !question.IsSectionIntro
                    && question.QuestionType != 3
                    && string.IsNullOrWhiteSpace(_session.Answers.GetValueOrDefault(question.Id, "")));
            if (unanswered > 0 && !await ConfirmSubmissionAsync(unanswered))
            {
                return;
            }
        }

        // The busy flag and button states are set only after the confirmation, so cancelling
        // leaves everything untouched.
        _isSubmitting = true;
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = "正在交卷…";
        if (_inlineSubmitButton is not null)
        {
            _inlineSubmitButton.IsEnabled = false;
            _inlineSubmitButton.Content = "正在交卷…";
        }
        try
        {
            var report = await _controller.SubmitAsync(_session);
            _controller.ShowReport(report);
        }
        catch (Exception exception)
        {
            // Unauthorized errors are handled by the controller and show no message. The finally
            // block still resets the buttons.
            if (_controller.HandleUnauthorized(exception))
            {
                return;
            }
            MessageText.Text = $"提交失败：{exception.Message}";
        }
        finally
        {
            // The busy state is reset after success too, once ShowReport has returned.
            _isSubmitting = false;
            SubmitButton.IsEnabled = true;
            SubmitButton.Content = "交卷";
            if (_inlineSubmitButton is not null)
            {
                _inlineSubmitButton.IsEnabled = true;
                _inlineSubmitButton.Content = "确认并交卷";
            }
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs eventArgs)
    {
        _controller.BackFromQuestions(_session);
    }

    /// <summary>
    /// Outside the transparent theme, a blocking message box answers right away. In the transparent
    /// theme, an in-page overlay is shown and a task is returned that completes when the user picks
    /// an answer.
    /// </summary>
    private Task<bool> ConfirmSubmissionAsync(int unanswered)
    {
        if (!AppTheme.IsTransparent)
        {
            return Task.FromResult(MessageBox.Show(
                $"还有 {unanswered} 道题未作答，确认提交吗？",
                "确认交卷",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes);
        }

        // A confirmation that is still open is resolved as declined before the new one replaces
        // it, so its awaiting submission ends.
        _submitConfirmation?.TrySetResult(false);
        SubmitConfirmMessageText.Text = $"还有 {unanswered} 道题未作答，确认提交吗？";
        SubmitConfirmOverlay.Visibility = Visibility.Visible;
        // The backdrop mask is applied after the overlay has been laid out, because it needs the
        // dialog's position.
        Dispatcher.BeginInvoke(UpdateSubmitConfirmBackdropMask);
        // Continuations run asynchronously, so the awaiting submission does not run inside
        // CompleteSubmitConfirmation while the overlay is being torn down.
        _submitConfirmation = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        return _submitConfirmation.Task;
    }

    private void OnSubmitConfirmOverlaySizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        if (SubmitConfirmOverlay.Visibility == Visibility.Visible)
        {
            UpdateSubmitConfirmBackdropMask();
        }
    }

    private void UpdateSubmitConfirmBackdropMask()
    {
        DialogBackdropMask.Apply(
            QuestionPageContent,
            SubmitConfirmDialog,
            14);
    }

    private void OnCancelSubmitConfirmation(object sender, RoutedEventArgs eventArgs)
    {
        CompleteSubmitConfirmation(false);
    }

    private void OnConfirmSubmitConfirmation(object sender, RoutedEventArgs eventArgs)
    {
        CompleteSubmitConfirmation(true);
    }

    private void CompleteSubmitConfirmation(bool confirmed)
    {
        SubmitConfirmOverlay.Visibility = Visibility.Collapsed;
        DialogBackdropMask.Clear(QuestionPageContent);
        // The field is cleared before the task completes, so any code resumed by the result sees
        // no confirmation pending.
        var confirmation = _submitConfirmation;
        _submitConfirmation = null;
        confirmation?.TrySetResult(confirmed);
    }

    private static HashSet<string> AnswerSet(string value)
    {
        return Question.AnswerSet(value);
    }

    private static void ApplyHtmlTheme(HtmlWebView view)
    {
        view.TextColor = AppTheme.HtmlTextColor;
        view.AccentColor = AppTheme.HtmlAccentColor;
        view.BorderColor = AppTheme.HtmlBorderColor;
        view.CodeBackgroundColor = AppTheme.HtmlCodeBackgroundColor;
    }

    /// <summary>
    /// Bumping the version forces the option buttons to rebuild, and the render reapplies theme
    /// colours and image opacity to the active HTML views.
    /// </summary>
    public void OnStudyThemeChanged()
    {
        _visualThemeVersion++;
        RenderCurrentQuestion();
    }

    /// <summary>
    /// Per-question cache entry. BrowserViewCount is fixed when created and drives eviction, while
    /// the signature and inline button record what the options panel currently holds.
    /// </summary>
    private sealed class CachedQuestionVisuals
    {
        public required HtmlWebView HtmlView { get; init; }

        public required StackPanel OptionsPanel { get; init; }

        public required int BrowserViewCount { get; init; }

        public Button? InlineSubmitButton { get; set; }

        public string? RenderedOptionsSignature { get; set; }
    }
}
