/*
 * Shows a read-only review of a question list one question at a time: the options are marked
 * against the stored answer, the analysis is shown as HTML, an optional shared material panel sits
 * above the analysis, and a numbered navigator lists every question. Two public constructors feed
 * one private constructor. One takes a history report, optionally filtered to wrongly answered
 * questions; the other takes a bank's favorites model. The private constructor wires events and
 * renders the first question. RenderCurrentQuestion is the single redraw path: the previous and
 * next buttons, the navigator cells, the arrow keys and theme changes all set _currentIndex and
 * then call it. Scroll offsets and material panel heights are saved per question id and restored
 * through pending offsets, which are retried on dispatcher callbacks and content-height events
 * until the scroll extent is tall enough. The answer card's collapsed state is read from the
 * session store and written back to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;
using IxmeVel.Windows.Styling;

namespace IxmeVel.Windows.Views;

public partial class AnalysisView : UserControl, IStudyThemeAware
{
    /// <summary>
    /// Path data for the answer card toggle arrows and for the check and cross marks. It is parsed
    /// once and shared by every instance.
    /// </summary>
    private static readonly Geometry RightArrowGeometry = Geometry.Parse("M2,2 L10,10 L2,18");
    private static readonly Geometry LeftArrowGeometry = Geometry.Parse("M10,2 L2,10 L10,18");
    private static readonly Geometry CorrectStateGeometry = Geometry.Parse("M1,6 L4.5,9.5 L11,2");
    private static readonly Geometry WrongStateGeometry = Geometry.Parse("M2,2 L10,10 M10,2 L2,10");
    private readonly AppController _controller;
    private readonly HistoryReport? _report;
    private readonly ExamBank? _collectionBank;
    private readonly List<Question> _questions;
    private readonly List<Material> _materials;
    private readonly string? _bankId;
    /// <summary>
    /// Saved vertical offsets of the material scroller, keyed by question id rather than material
    /// id, so two questions sharing one material each keep their own position.
    /// </summary>
    private readonly Dictionary<string, double> _materialScrollOffsets = [];
    /// <summary>
    /// Saved vertical offsets of the analysis scroller, keyed by question id, so returning to a
    /// question puts it back where it was left.
    /// </summary>
    private readonly Dictionary<string, double> _questionScrollOffsets = [];
    /// <summary>
    /// Material panel heights, keyed by question id, captured when leaving a question so a dragged
    /// split is restored on return.
    /// </summary>
    private readonly Dictionary<string, double> _materialPanelTops = [];
    /// <summary>
    /// Index into _questions. The constructor clamp and the navigation guards keep it within 0 to
    /// Count - 1.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Id of the material now shown. Null means there is no material, and UpdateMaterialPanelLayout
    /// then collapses the panel.
    /// </summary>
    private string? _displayedMaterialId;
    /// <summary>
    /// Question whose material is displayed. This is the key used when saving material offsets, and
    /// it is null when no material is shown.
    /// </summary>
    private string? _displayedMaterialQuestionId;
    /// <summary>
    /// Last question rendered. RenderCurrentQuestion compares against it to tell a real question
    /// switch from a redraw of the same question.
    /// </summary>
    private string? _displayedQuestionId;
    /// <summary>
    /// Height in pixels of the material panel, measured from the top of the content host. Null
    /// means the default of 46% of the host height.
    /// </summary>
    private double? _materialPanelTop;
    /// <summary>
    /// Non-null only while a handle drag is active. Together with _dragStartPointerY it holds the
    /// drag's starting geometry.
    /// </summary>
    private double? _dragStartPanelTop;
    private double _dragStartPointerY;
    /// <summary>
    /// Offset still to be applied to the material scroller. While it is set, scroll events do not
    /// overwrite the saved offset, because the scroller may be sitting at an intermediate clamped
    /// value.
    /// </summary>
    private double? _pendingMaterialOffset;
    /// <summary>
    /// Set once the material HTML has reported its height, or when the same content is already laid
    /// out. RestorePendingMaterialOffset waits for it.
    /// </summary>
    private bool _materialHeightReady;
    /// <summary>
    /// Offset still to be applied to the analysis scroller. It follows the same rule as the
    /// material offset.
    /// </summary>
    private double? _pendingQuestionOffset;
    private bool _isAnswerCardCollapsed;
    /// <summary>
    /// Window whose PreviewKeyDown is subscribed. It is kept so the handler can be removed or moved
    /// to another window.
    /// </summary>
    private Window? _keyboardHostWindow;
    /// <summary>
    /// Computed once from the context title. It is passed to every HTML view and option view.
    /// </summary>
    private readonly bool _isGraphicReasoning;
    private const double SubjectiveImageOpacity = 1.0;
    private const double ExpandedAnswerCardWidth = 240d;
    private const double QuestionImageOpacity = 1.0;
    private const double TransparentQuestionImageOpacity = 0.68;
    /// <summary>
    /// True only for the favorites constructor. In that mode the user answer column and the
    /// wrong-selection marks are hidden.
    /// </summary>
    private bool FromCollections => _collectionBank is not null;

    /// <summary>
    /// Report entry point. When wrongOnly is set, it keeps only questions whose
    /// IsCorrect(UserAnswer) is false and starts at 0, because initialIndex counts positions in the
    /// full list.
    /// </summary>
    public AnalysisView(
        AppController controller,
        HistoryReport report,
        bool wrongOnly,
        int initialIndex) : this(
            controller,
            report,
            bank: null,
            wrongOnly ? report.QuestionList.Where(question => !question.IsCorrect(question.UserAnswer)).ToList() : report.QuestionList,
            report.MaterialsList,
            wrongOnly ? 0 : initialIndex,
            wrongOnly,
            expectedCount: 0,
            contextTitle: report.Title)
    {
    }

    /// <summary>
    /// Favorites entry point. expectedCount is the count shown in the catalog and is only used for
    /// the partial-load notice.
    /// </summary>
    public AnalysisView(
        AppController controller,
        ExamBank bank,
        QuestionModel model,
        int expectedCount) : this(
            controller,
            report: null,
            bank,
            model.QuestionList,
            model.MaterialsList,
            initialIndex: 0,
            wrongOnly: false,
            expectedCount,
            contextTitle: model.Title ?? "")
    {
    }

    /// <summary>
    /// Shared setup for both entry points. Events are hooked before anything is rendered, so the
    /// first content-height change can already restore offsets.
    /// </summary>
    private AnalysisView(
        AppController controller,
        HistoryReport? report,
        ExamBank? bank,
        List<Question> questions,
        List<Material> materials,
        int initialIndex,
        bool wrongOnly,
        int expectedCount,
        string contextTitle)
    {
        InitializeComponent();
        AnalysisScroller.ScrollChanged += OnAnalysisScrollChanged;
        // A change in the question or analysis HTML height changes the scroll extent, so a pending
        // offset may now fit.
        QuestionHtmlView.ContentHeightChanged += (_, _) => RestoreQuestionOffset();
        // The material height arriving marks the panel ready. Layout and restore are deferred to
        // Loaded priority so the scroller has measured the new height first.
        MaterialHtmlView.ContentHeightChanged += (_, _) =>
        {
            _materialHeightReady = true;
            Dispatcher.BeginInvoke(() =>
            {
                UpdateMaterialPanelLayout();
                RestorePendingMaterialOffset();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        };
        AnalysisHtmlView.ContentHeightChanged += (_, _) => RestoreQuestionOffset();
        _controller = controller;
        _report = report;
        _collectionBank = bank;
        // The bank id comes from the favorites bank, otherwise from the session's current bank.
        // FavoriteButton.Bind receives it.
        _bankId = bank?.Id ?? controller.SessionStore.CurrentExamBankId;
        _questions = questions;
        _materials = materials;
        AnalysisExportButton.Store = controller.SessionStore;
        // Export covers exactly the list shown, so it is the filtered list when wrongOnly is set.
        AnalysisExportButton.Model = new QuestionModel { QuestionList = questions, MaterialsList = materials };
        // A blank title falls back to a default, and a suffix is appended when wrongOnly is set.
        AnalysisExportButton.ExportTitle = (string.IsNullOrWhiteSpace(contextTitle) ? "练习题" : contextTitle) + (wrongOnly ? "错题" : "");
        // Ordinal substring checks on the title decide graphic-reasoning rendering for the whole
        // view.
        _isGraphicReasoning = contextTitle.Contains("图形推理", StringComparison.Ordinal) || contextTitle.Contains("图推", StringComparison.Ordinal);
        _isAnswerCardCollapsed = controller.SessionStore.Data.AnswerCardCollapsed;
        // The stored collapsed state is applied before the first render so the layout does not
        // jump.
        ApplyAnswerCardState();
        NavigatorTitle.Text = FromCollections ? "收藏题目" : (wrongOnly ? "错题解析" : "解析题目");
        PageTitleText.Text = FromCollections ? "收藏题目" : "题目解析";
        BackText.Text = FromCollections ? "我的收藏" : "练习报告";
        // Favorites carry no user answer, so the answer column and its divider are hidden and
        // given zero width.
        if (FromCollections)
        {
            UserAnswerPanel.Visibility = Visibility.Collapsed;
            AnswerDivider.Visibility = Visibility.Collapsed;
            UserAnswerColumn.Width = new GridLength(0);
            AnswerDividerColumn.Width = new GridLength(0);
        }

        // Favorites only. For example, 50 listed in the catalog but 20 loaded shows the
        // partial-load notice; otherwise the text is left as it is.
        if (FromCollections && expectedCount > questions.Count)
        {
            PartialLoadText.Text = $"目录显示 {expectedCount} 道，当前加载 {questions.Count} 道；可能存在分页限制或收藏数量变化，请刷新目录核对。";
        }

        // The index is clamped, so initialIndex 12 with 10 questions gives 9, and -1 gives 0.
        if (_questions.Count > 0)
        {
            _currentIndex = Math.Clamp(initialIndex, 0, _questions.Count - 1);
            RenderCurrentQuestion();
            return;
        }

        // Empty list: a placeholder is shown and both buttons are disabled, so CurrentQuestion is
        // never read.
        QuestionHtmlView.Html = "<p>暂无解析</p>";
        PreviousButton.IsEnabled = false;
        NextButton.IsEnabled = false;
    }

    /// <summary>
    /// Indexes directly, so it throws on an empty list. Every caller checks Count first.
    /// </summary>
    private Question CurrentQuestion => _questions[_currentIndex];

    /// <summary>
    /// Redraws everything for _currentIndex. Scroll bookkeeping runs only when the question id
    /// changes, so a theme redraw of the same question keeps its scroll positions.
    /// </summary>
    private void RenderCurrentQuestion()
    {
        var question = CurrentQuestion;
        if (_displayedQuestionId != question.Id)
        {
            // Saves the outgoing question's analysis offset, but not while a restore is pending.
            // In that case VerticalOffset is a clamped interim value, not the user's position.
            if (_displayedQuestionId is not null && _pendingQuestionOffset is null)
            {
                _questionScrollOffsets[_displayedQuestionId] = AnalysisScroller.VerticalOffset;
            }

            // The outgoing material offset and panel height are saved the same way before the
            // state switches to the incoming question.
            SaveMaterialScrollOffset();
            if (_displayedQuestionId is not null && _materialPanelTop is double displayedTop)
            {
                _materialPanelTops[_displayedQuestionId] = displayedTop;
            }

            // Picks up the incoming question's saved panel height, or null for the default split.
            _materialPanelTop = _materialPanelTops.TryGetValue(question.Id, out var panelTop)
                ? panelTop
                : null;

            _displayedQuestionId = question.Id;
            // GetValueOrDefault gives 0 for an unseen question. ScrollToTop resets the scroller
            // now, and the pending value is applied once the new content has laid out.
            _pendingQuestionOffset = _questionScrollOffsets.GetValueOrDefault(question.Id);
            AnalysisScroller.ScrollToTop();
        }

        QuestionHtmlView.IsGraphicReasoning = _isGraphicReasoning;
        AnalysisHtmlView.IsGraphicReasoning = _isGraphicReasoning;
        // Image opacity and HTML colors are reapplied on every render so a theme change takes
        // effect on redraw.
        QuestionHtmlView.ImageOpacity = CurrentQuestionImageOpacity();
        MaterialHtmlView.ImageOpacity = CurrentQuestionImageOpacity();
        AnalysisHtmlView.ImageOpacity = CurrentAnalysisImageOpacity(question);
        ApplyHtmlTheme(QuestionHtmlView);
        ApplyHtmlTheme(MaterialHtmlView);
        ApplyHtmlTheme(AnalysisHtmlView);
        ProgressText.Text = $"{_currentIndex + 1} / {_questions.Count}";
        QuestionTypeText.Text = question.TypeTitle;
        SourceText.Text = string.IsNullOrWhiteSpace(question.QuestionFrom) ? "" : $"来源：{question.QuestionFrom}";
        SourceText.ToolTip = SourceText.Text;
        SourceText.Visibility = string.IsNullOrWhiteSpace(SourceText.Text) ? Visibility.Collapsed : Visibility.Visible;
        FavoriteButton.Bind(_controller, _bankId, question);
        QuestionHtmlView.Html = question.Context;

        // Question type 3 hides the answer summary. The same type also selects the analysis image
        // opacity in CurrentAnalysisImageOpacity.
        AnswerSummaryBorder.Visibility = question.QuestionType == 3 ? Visibility.Collapsed : Visibility.Visible;
        CorrectAnswerText.Text = string.IsNullOrWhiteSpace(question.Answer) ? "—" : question.Answer;
        UserAnswerText.Text = string.IsNullOrWhiteSpace(question.UserAnswer) ? "未作答" : question.UserAnswer;
        // The user answer is coloured by IsCorrect, matching the colours used in the navigator.
        UserAnswerText.Foreground = question.IsCorrect(question.UserAnswer)
            ? AppTheme.Brush("AnalysisGreenBrush")
            : AppTheme.Brush("AnalysisRedBrush");
        AnalysisHtmlView.Html = string.IsNullOrWhiteSpace(question.Analysis) ? "<p>暂无解析</p>" : question.Analysis;
        // The material is rendered before the options and the navigator. RenderMaterial relies on
        // _displayedQuestionId already pointing at this question.
        RenderMaterial(question);
        RenderOptions(question);
        RenderNavigator();
        PreviousButton.IsEnabled = _currentIndex > 0;
        NextButton.IsEnabled = _currentIndex < _questions.Count - 1;
        // Deferred to Loaded priority so ScrollableHeight reflects the new content before the
        // pending offset is tried.
        Dispatcher.BeginInvoke(RestoreQuestionOffset, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// While a restore is pending, every scroll change, including extent growth, retries the
    /// restore instead of recording. Otherwise the current offset is recorded for the displayed
    /// question.
    /// </summary>
    private void OnAnalysisScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
    {
        if (_displayedQuestionId is null)
        {
            return;
        }

        if (_pendingQuestionOffset is not null)
        {
            RestoreQuestionOffset();
            return;
        }

        _questionScrollOffsets[_displayedQuestionId] = AnalysisScroller.VerticalOffset;
    }

    /// <summary>
    /// Scrolls to the pending offset clamped to the current scrollable height. The pending value is
    /// cleared only once it fits within 1px and the scroller is loaded. For example, pending 800
    /// with scrollable 500 scrolls to 500 and stays pending; when the extent later reaches 900 it
    /// scrolls to 800 and clears.
    /// </summary>
    private void RestoreQuestionOffset()
    {
        if (_pendingQuestionOffset is not { } offset)
        {
            return;
        }

        var scrollableHeight = Math.Max(0, AnalysisScroller.ScrollableHeight);
        AnalysisScroller.ScrollToVerticalOffset(Math.Clamp(offset, 0, scrollableHeight));
        if (offset <= scrollableHeight + 1 && AnalysisScroller.IsLoaded)
        {
            _pendingQuestionOffset = null;
        }
    }

    /// <summary>
    /// A MaterialsId that is null, blank, "0" or "null" (any case) means no material. Otherwise the
    /// first material with the same trimmed id is used, and null is used if none matches.
    /// </summary>
    private void RenderMaterial(Question question)
    {
        var materialId = question.MaterialsId?.Trim();
        var material = string.IsNullOrWhiteSpace(materialId) ||
                       materialId == "0" ||
                       string.Equals(materialId, "null", StringComparison.OrdinalIgnoreCase)
            ? null
            : _materials.FirstOrDefault(item => item.Id.Trim() == materialId);
        var previousMaterialId = _displayedMaterialId;
        // Runs only when the material-bearing question changes. The pending offset is this
        // question's saved value; if there is none, it is the live offset when the same material
        // is already shown, else 0. For example, if Q1 and Q2 share material M scrolled to 300, a
        // first visit to Q2 starts at 300.
        if (material is not null && _displayedMaterialQuestionId != question.Id)
        {
            var currentOffset = _displayedMaterialId == material.Id
                ? MaterialScroller.VerticalOffset
                : 0;
            _pendingMaterialOffset = _materialScrollOffsets.GetValueOrDefault(question.Id, currentOffset);
            // The height counts as ready at once only when the same material with identical HTML
            // is already laid out. Otherwise it waits for ContentHeightChanged.
            _materialHeightReady = _displayedMaterialId == material.Id && MaterialHtmlView.Html == material.Context;
        }

        _displayedMaterialId = material?.Id;
        _displayedMaterialQuestionId = material is null ? null : question.Id;
        // Layout is updated before the HTML is assigned, so the panel appears or collapses
        // immediately.
        UpdateMaterialPanelLayout();

        // No material: any pending offset is dropped and the view is emptied.
        if (material is null)
        {
            _pendingMaterialOffset = null;
            MaterialHtmlView.Html = "";
            return;
        }

        // A different material starts at the top until the pending offset is restored.
        if (previousMaterialId != material.Id)
        {
            MaterialScroller.ScrollToTop();
        }

        MaterialTitleText.Text = TextUtilities.HtmlToPlainText(material.Title);
        MaterialTitleText.Visibility = string.IsNullOrWhiteSpace(MaterialTitleText.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The HTML is reassigned only when the material or its content differs, so consecutive
        // questions sharing a material do not reload it.
        if (previousMaterialId != material.Id || MaterialHtmlView.Html != material.Context)
        {
            MaterialHtmlView.Html = material.Context;
        }

        Dispatcher.BeginInvoke(RestorePendingMaterialOffset, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnAnalysisContentHostSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        UpdateMaterialPanelLayout();
    }

    /// <summary>
    /// With no material, the analysis panel fills the host with square corners. With a material,
    /// the material takes the top part and the analysis is bottom-aligned in the remaining height
    /// with rounded top corners.
    /// </summary>
    private void UpdateMaterialPanelLayout()
    {
        if (_displayedMaterialId is null)
        {
            MaterialScroller.Visibility = Visibility.Collapsed;
            MaterialHandle.Visibility = Visibility.Collapsed;
            AnalysisPanel.VerticalAlignment = VerticalAlignment.Stretch;
            AnalysisPanel.Height = double.NaN;
            AnalysisPanel.CornerRadius = new(0);
            MaterialScroller.Height = 0;
            MaterialBottomSpacer.Height = 0;
            return;
        }

        var containerHeight = AnalysisContentHost.ActualHeight;
        // The host has no size before its first layout. OnAnalysisContentHostSizeChanged calls
        // this again once it does.
        if (containerHeight <= 0)
        {
            return;
        }

        const double minimumAnalysisHeight = 72d;
        // The material height defaults to 46% of the host and is clamped so the analysis keeps at
        // least 72px. With a 600px host the default is 276 and the analysis gets 324; a dragged
        // top of 580 clamps to 528, leaving 72.
        var materialHeight = Math.Clamp(
            _materialPanelTop ?? containerHeight * 0.46,
            0d,
            Math.Max(containerHeight - minimumAnalysisHeight, 0));
        var analysisHeight = containerHeight - materialHeight;
        // Extent minus the spacer gives the real content height, so the spacer never counts toward
        // its own size.
        var contentBottom = Math.Max(0, MaterialScroller.ExtentHeight - MaterialBottomSpacer.ActualHeight);
        var targetOffset = _pendingMaterialOffset ?? MaterialScroller.VerticalOffset;
        // Pads the bottom so the target offset is reachable even when the content is short. For
        // example, content 400, panel 276 and target 300 give a 176 spacer, an extent of 576 and a
        // maximum offset of 300.
        MaterialBottomSpacer.Height = Math.Max(0, targetOffset + materialHeight - contentBottom);
        MaterialScroller.Visibility = Visibility.Visible;
        MaterialScroller.Height = materialHeight;
        MaterialHandle.Visibility = Visibility.Visible;
        AnalysisPanel.VerticalAlignment = VerticalAlignment.Bottom;
        AnalysisPanel.Height = analysisHeight;
        AnalysisPanel.CornerRadius = new(20, 20, 0, 0);
    }

    /// <summary>
    /// The starting top is read from the actual heights, because _materialPanelTop may still be
    /// null. Capturing the mouse keeps moves arriving when the pointer leaves the handle.
    /// </summary>
    private void OnMaterialHandleDown(object sender, MouseButtonEventArgs eventArgs)
    {
        _dragStartPanelTop = AnalysisContentHost.ActualHeight - AnalysisPanel.ActualHeight;
        _dragStartPointerY = eventArgs.GetPosition(AnalysisContentHost).Y;
        MaterialHandle.CaptureMouse();
        eventArgs.Handled = true;
    }

    /// <summary>
    /// The new top is the start plus the pointer delta, clamped like the layout clamp. It is stored
    /// in _materialPanelTop, so it is saved per question when switching.
    /// </summary>
    private void OnMaterialHandleMove(object sender, MouseEventArgs eventArgs)
    {
        if (_dragStartPanelTop is not { } startTop || !MaterialHandle.IsMouseCaptured)
        {
            return;
        }

        const double minimumAnalysisHeight = 72d;
        var containerHeight = AnalysisContentHost.ActualHeight;
        var currentY = eventArgs.GetPosition(AnalysisContentHost).Y;
        _materialPanelTop = Math.Clamp(
            startTop + currentY - _dragStartPointerY,
            0d,
            Math.Max(containerHeight - minimumAnalysisHeight, 0d));
        UpdateMaterialPanelLayout();
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Ends the drag. Move events are then ignored, because _dragStartPanelTop is null.
    /// </summary>
    private void OnMaterialHandleUp(object sender, MouseButtonEventArgs eventArgs)
    {
        _dragStartPanelTop = null;
        MaterialHandle.ReleaseMouseCapture();
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Also ends the drag when capture is lost without a button release.
    /// </summary>
    private void OnMaterialHandleLostCapture(object sender, MouseEventArgs eventArgs)
    {
        _dragStartPanelTop = null;
    }

    /// <summary>
    /// While a material restore is pending, only extent or viewport changes reschedule it.
    /// Otherwise the offset is recorded for the question whose material is shown.
    /// </summary>
    private void OnMaterialScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
    {
        if (_displayedMaterialQuestionId is null)
        {
            return;
        }

        if (_pendingMaterialOffset is not null)
        {
            if (eventArgs.ExtentHeightChange != 0 || eventArgs.ViewportHeightChange != 0)
            {
                Dispatcher.BeginInvoke(RestorePendingMaterialOffset, System.Windows.Threading.DispatcherPriority.Loaded);
            }

            return;
        }

        _materialScrollOffsets[_displayedMaterialQuestionId] = MaterialScroller.VerticalOffset;
    }

    /// <summary>
    /// Replaces default wheel scrolling. It drops any pending restore so user input wins, and it
    /// stops at the real content bottom, excluding the spacer. The limit is never below the current
    /// offset, so a position reached through the spacer is not snapped back up. For example, offset
    /// 300 and delta -120 give 420, capped at that limit.
    /// </summary>
    private void OnMaterialUserScroll(object sender, MouseWheelEventArgs eventArgs)
    {
        _pendingMaterialOffset = null;
        var contentBottom = Math.Max(0, MaterialScroller.ExtentHeight - MaterialBottomSpacer.ActualHeight);
        var bottomOffset = Math.Max(Math.Max(0, contentBottom - MaterialScroller.ViewportHeight), MaterialScroller.VerticalOffset);
        var nextOffset = Math.Clamp(MaterialScroller.VerticalOffset - eventArgs.Delta, 0, bottomOffset);
        MaterialScroller.ScrollToVerticalOffset(nextOffset);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Waits until the material height is ready, then applies the same clamp-and-clear rule as the
    /// question offset. The layout is rerun so the spacer shrinks to fit once the pending offset is
    /// cleared.
    /// </summary>
    private void RestorePendingMaterialOffset()
    {
        if (!_materialHeightReady || _pendingMaterialOffset is not { } offset)
        {
            return;
        }

        var scrollableHeight = Math.Max(0, MaterialScroller.ScrollableHeight);
        var clampedOffset = Math.Clamp(offset, 0, scrollableHeight);
        MaterialScroller.ScrollToVerticalOffset(clampedOffset);
        if (offset <= scrollableHeight + 1 && MaterialScroller.IsLoaded)
        {
            _pendingMaterialOffset = null;
        }

        UpdateMaterialPanelLayout();
    }

    /// <summary>
    /// Records the material offset for the displayed question unless a restore is still pending.
    /// </summary>
    private void SaveMaterialScrollOffset()
    {
        if (_displayedMaterialQuestionId is not null && _pendingMaterialOffset is null)
        {
            _materialScrollOffsets[_displayedMaterialQuestionId] = MaterialScroller.VerticalOffset;
        }
    }

    /// <summary>
    /// Rebuilds one row per option. Index 0 maps to "A", 1 to "B", and so on, and each letter is
    /// checked against the answer sets. Correct options are green, selected wrong options are red
    /// (never in favorites), and the rest are neutral.
    /// </summary>
    private void RenderOptions(Question question)
    {
        OptionsPanel.Children.Clear();
        var correct = AnswerSet(question.Answer);
        var selected = AnswerSet(question.UserAnswer);
        for (var index = 0; index < question.QuestionOptions.Count; index++)
        {
            var letter = ((char)('A' + index)).ToString();
            var isCorrect = correct.Contains(letter);
            var isWrongSelected = !FromCollections && selected.Contains(letter) && !isCorrect;
            var color = isCorrect ? AppTheme.Brush("AnalysisGreenBrush") :
                isWrongSelected ? AppTheme.Brush("AnalysisRedBrush") : AppTheme.Brush("SecondaryBrush");
            var marker = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new(15),
                Background = isCorrect ? AppTheme.Brush("AnalysisCorrectCircleBackgroundBrush") :
                    isWrongSelected ? AppTheme.Brush("AnalysisWrongCircleBackgroundBrush") : AppTheme.Brush("OptionLetterBackgroundBrush"),
                BorderBrush = isCorrect ? AppTheme.Brush("AnalysisCorrectCircleBorderBrush") :
                    isWrongSelected ? AppTheme.Brush("AnalysisWrongCircleBorderBrush") : AppTheme.Brush("OptionLetterBorderBrush"),
                BorderThickness = new(1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = letter,
                    Foreground = isCorrect || isWrongSelected
                        ? AppTheme.IsTransparent ? AppTheme.Brush("TitleBrush") : AppTheme.Brush("WhiteBrush")
                        : color,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var optionText = question.QuestionOptions[index];
            // Options containing markup render in a non-interactive HtmlWebView; plain options use
            // a wrapping TextBlock.
            FrameworkElement optionContent = HtmlWebView.ContainsHtmlMarkup(optionText)
                ? new HtmlWebView
                {
                    Html = optionText,
                    FontSizePixels = 15,
                    ContentStyle = HtmlContentStyle.QuestionOption,
                    IsGraphicReasoning = _isGraphicReasoning,
                    TextColor = AppTheme.HtmlTextColor,
                    ImageOpacity = CurrentQuestionImageOpacity(),
                    Margin = new(14, 5, 0, 0),
                    MinHeight = 30,
                    VerticalAlignment = VerticalAlignment.Top,
                    IsHitTestVisible = false,
                    Focusable = false
                }
                : new TextBlock
                {
                    Text = optionText,
                    Margin = new(14, 5, 0, 0),
                    FontSize = 15,
                    Foreground = AppTheme.Brush("TitleBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Top
                };

            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
            Grid.SetColumn(marker, 0);
            Grid.SetColumn(optionContent, 1);
            grid.Children.Add(marker);
            grid.Children.Add(optionContent);

            // The third column gets a result label only on correct or wrongly selected options.
            if (isCorrect || isWrongSelected)
            {
                var state = CreateResultState(isCorrect, color);
                Grid.SetColumn(state, 2);
                grid.Children.Add(state);
            }

            OptionsPanel.Children.Add(new Border
            {
                Child = grid,
                Padding = new(14),
                Margin = new(0, 0, 0, 11),
                Background = AppTheme.Brush("OptionUnselectedBackgroundBrush"),
                CornerRadius = new(10),
                BorderBrush = isCorrect ? AppTheme.Brush("AnalysisCorrectOptionBorderBrush") :
                    isWrongSelected ? AppTheme.Brush("AnalysisWrongOptionBorderBrush") : AppTheme.Brush("OptionBorderBrush"),
                BorderThickness = new(1)
            });
        }
    }

    /// <summary>
    /// The transparent theme scales the 0.68 base through ScaleTransparentAlpha; otherwise images
    /// are fully opaque.
    /// </summary>
    private static double CurrentQuestionImageOpacity()
    {
        return AppTheme.IsTransparent
            ? AppTheme.ScaleTransparentAlpha(TransparentQuestionImageOpacity)
            : QuestionImageOpacity;
    }

    /// <summary>
    /// Analysis images are dimmed only for question type 3 under the transparent theme.
    /// </summary>
    private static double CurrentAnalysisImageOpacity(Question question)
    {
        return AppTheme.IsTransparent && question.QuestionType == 3
            ? AppTheme.ScaleTransparentAlpha(TransparentQuestionImageOpacity)
            : SubjectiveImageOpacity;
    }

    /// <summary>
    /// Rebuilds one button per question on every render so the current highlight moves. Favorites
    /// use a neutral fill, the transparent theme uses a neutral fill plus a state icon, and the
    /// other themes use green or red by IsCorrect.
    /// </summary>
    private void RenderNavigator()
    {
        AnswerGrid.Children.Clear();
        for (var index = 0; index < _questions.Count; index++)
        {
            // A for-loop variable is a single variable shared across iterations, so without this
            // copy every click handler would see the final index.
            var targetIndex = index;
            var question = _questions[index];
            var isCurrent = index == _currentIndex;
            var correct = question.IsCorrect(question.UserAnswer);
            var background = FromCollections
                ? AppTheme.Brush("OptionLetterBackgroundBrush")
                : AppTheme.IsTransparent
                    ? AppTheme.Brush("AnswerStatusBackgroundBrush")
                    : correct
                        ? AppTheme.Brush("ReportAnswerGreenBrush")
                        : AppTheme.Brush("ReportRedBrush");
            var textGrid = new Grid();
            textGrid.Children.Add(new TextBlock
            {
                Text = (index + 1).ToString(),
                Foreground = AppTheme.Brush(FromCollections ? "TitleBrush" : "AnswerStatusForegroundBrush"),
                FontFamily = new("Microsoft YaHei UI"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (!FromCollections && AppTheme.IsTransparent)
            {
                textGrid.Children.Add(CreateNavigatorStateIcon(correct));
            }

            // The current question gets a 2px border; other cells get a 1px border only in the
            // transparent theme.
            var marker = new Border
            {
                Width = 36, Height = 36, CornerRadius = new(18),
                Background = background,
                BorderBrush = isCurrent
                    ? AppTheme.IsTransparent ? AppTheme.Brush("AnswerStatusForegroundBrush") : AppTheme.Brush("PrimaryBrush")
                    : AppTheme.IsTransparent ? AppTheme.Brush("AnswerStatusBorderBrush") : Brushes.Transparent,
                BorderThickness = isCurrent ? new(2) : AppTheme.IsTransparent ? new(1) : new(0),
                Child = textGrid
            };
            var button = new Button
            {
                Content = marker,
                Padding = new(0),
                Margin = new(1.5),
                Background = Brushes.Transparent,
                BorderThickness = new(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            button.Click += (_, _) => { _currentIndex = targetIndex; RenderCurrentQuestion(); };
            AnswerGrid.Children.Add(button);
        }
    }

    /// <summary>
    /// Builds the tag beside an option. The icon is added only in the transparent theme, and the
    /// 5px text margin separates the text from that icon.
    /// </summary>
    private static StackPanel CreateResultState(bool correct, Brush accent)
    {
        var result = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(12, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = correct ? "正确答案" : "你的错选"
        };
        if (AppTheme.IsTransparent)
        {
            result.Children.Add(new Path
            {
                Width = 12,
                Height = 12,
                Data = correct ? CorrectStateGeometry : WrongStateGeometry,
                Stretch = Stretch.Uniform,
                Fill = Brushes.Transparent,
                Stroke = accent,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        result.Children.Add(new TextBlock
        {
            Text = correct ? "正确" : "错选",
            Margin = new(AppTheme.IsTransparent ? 5 : 0, 0, 0, 0),
            FontFamily = new("Microsoft YaHei UI"),
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = accent,
            VerticalAlignment = VerticalAlignment.Center
        });
        return result;
    }

    /// <summary>
    /// A small mark drawn in the bottom-right corner of a navigator number.
    /// </summary>
    private static Path CreateNavigatorStateIcon(bool correct)
    {
        return new Path
        {
            Width = 8,
            Height = 8,
            Margin = new(0, 0, 2, 2),
            Data = correct ? CorrectStateGeometry : WrongStateGeometry,
            Stretch = Stretch.Uniform,
            Fill = Brushes.Transparent,
            Stroke = AppTheme.Brush("AnswerStatusForegroundBrush"),
            StrokeThickness = 1.55,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            ToolTip = correct ? "正确" : "错误"
        };
    }

    /// <summary>
    /// Flips the state, applies it, and saves it to the session so later views open the same way.
    /// </summary>
    private void OnAnswerCardToggleClick(object sender, RoutedEventArgs eventArgs)
    {
        _isAnswerCardCollapsed = !_isAnswerCardCollapsed;
        ApplyAnswerCardState();
        _controller.SessionStore.Data.AnswerCardCollapsed = _isAnswerCardCollapsed;
        _controller.SessionStore.Save();
    }

    /// <summary>
    /// Collapsing sets the card column to width 0 and shifts the toggle 30px left so it stays
    /// reachable. The arrow, tooltip and automation name describe the next action.
    /// </summary>
    private void ApplyAnswerCardState()
    {
        AnswerCardPanel.Visibility = _isAnswerCardCollapsed ? Visibility.Collapsed : Visibility.Visible;
        AnswerCardColumn.Width = new GridLength(_isAnswerCardCollapsed ? 0 : ExpandedAnswerCardWidth);
        AnswerCardToggleButton.Margin = _isAnswerCardCollapsed ? new(-30, 0, 0, 0) : new(0);
        AnswerCardToggleIcon.Data = _isAnswerCardCollapsed ? RightArrowGeometry : LeftArrowGeometry;
        var label = _isAnswerCardCollapsed ? "展开答题卡" : "收起答题卡";
        AnswerCardToggleButton.ToolTip = label;
        AutomationProperties.SetName(AnswerCardToggleButton, label);
    }

    /// <summary>
    /// Arrow keys are handled through the host window, so they work wherever focus is inside it.
    /// Loaded can fire again under a different window, so the handler is moved rather than added
    /// twice.
    /// </summary>
    private void OnAnalysisViewLoaded(object sender, RoutedEventArgs eventArgs)
    {
        var window = Window.GetWindow(this);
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
    }

    /// <summary>
    /// Unhooks from the window so a detached view no longer receives its keys.
    /// </summary>
    private void OnAnalysisViewUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        if (_keyboardHostWindow is not null)
        {
            _keyboardHostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
            _keyboardHostWindow = null;
        }
    }

    /// <summary>
    /// Ignored when the window is inactive, the list is empty, or a text field has focus. Alt, Ctrl
    /// and Windows combinations pass through; Shift does not block. Key.System is mapped to
    /// SystemKey. Arrows are marked handled even when repeating, but only the first press moves.
    /// </summary>
    private void OnHostPreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (_keyboardHostWindow?.IsActive != true || _questions.Count == 0 || IsTextInputFocused())
        {
            return;
        }

        if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0)
        {
            return;
        }

        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        if (key is not (Key.Left or Key.Right))
        {
            return;
        }

        eventArgs.Handled = true;
        if (eventArgs.IsRepeat)
        {
            return;
        }

        if (key == Key.Left)
        {
            if (_currentIndex > 0)
            {
                OnPreviousClick(this, new RoutedEventArgs());
            }
        }
        else if (_currentIndex < _questions.Count - 1)
        {
            OnNextClick(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Walks up from the focused element, falling back to the logical parent when there is no
    /// visual one. It returns true inside a text box, a password box or an editable combo box.
    /// </summary>
    private static bool IsTextInputFocused()
    {
        for (var element = Keyboard.FocusedElement as DependencyObject;
             element is not null;
             element = VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element))
        {
            if (element is TextBoxBase or PasswordBox or ComboBox { IsEditable: true })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns to the source screen. With neither a bank nor a report, nothing happens.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs eventArgs)
    {
        if (_collectionBank is not null)
        {
            _controller.ShowCollections(_collectionBank);
        }
        else if (_report is not null)
        {
            _controller.ShowReport(_report);
        }
    }

    /// <summary>
    /// Both handlers guard the bounds and still redraw, so a press at either end rerenders the same
    /// question.
    /// </summary>
    private void OnPreviousClick(object sender, RoutedEventArgs eventArgs) { if (_currentIndex > 0) _currentIndex--; RenderCurrentQuestion(); }
    private void OnNextClick(object sender, RoutedEventArgs eventArgs) { if (_currentIndex < _questions.Count - 1) _currentIndex++; RenderCurrentQuestion(); }
    /// <summary>
    /// Delegates to Question.AnswerSet, the same parsing that IsCorrect and the letter checks rely
    /// on.
    /// </summary>
    private static HashSet<string> AnswerSet(string? value) => Question.AnswerSet(value);
    /// <summary>
    /// Copies the current theme's HTML colours onto the view. It is called for each HTML view on
    /// every render.
    /// </summary>
    private static void ApplyHtmlTheme(HtmlWebView view)
    {
        view.TextColor = AppTheme.HtmlTextColor;
        view.AccentColor = AppTheme.HtmlAccentColor;
        view.BorderColor = AppTheme.HtmlBorderColor;
        view.CodeBackgroundColor = AppTheme.HtmlCodeBackgroundColor;
    }

    /// <summary>
    /// Redraws the current question so every brush and colour is read again. The id is unchanged,
    /// so scroll positions stay.
    /// </summary>
    public void OnStudyThemeChanged()
    {
        if (_questions.Count > 0)
        {
            RenderCurrentQuestion();
        }
    }
}
