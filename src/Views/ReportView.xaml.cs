/*
 * Fills the results page from one history report: the score text, the counts and a progress ring,
 * plus a grid of numbered answer buttons. Each button opens the analysis view at its own question.
 * Brushes are looked up from the current theme while the content is built, so a theme change
 * rebuilds everything through the same RenderReport call. The grid's column count follows its
 * width.
 */
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Styling;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IxmeVel.Windows.Views;

public partial class ReportView : UserControl, IStudyThemeAware
{
    const double MinimumAnswerCellWidth = 52;
    const int MaximumAnswerGridColumns = 10;
    static readonly Geometry CorrectStateGeometry = Geometry.Parse("M1,6 L4.5,9.5 L11,2");
    static readonly Geometry WrongStateGeometry = Geometry.Parse("M2,2 L10,10 M10,2 L2,10");
    readonly AppController _controller;
    readonly HistoryReport _report;

    public ReportView(AppController controller, HistoryReport report)
    {
        InitializeComponent();
        _controller = controller;
        _report = report;
        ReportExportButton.Store = controller.SessionStore;
        // The export button receives a model built from this report's question and material lists,
        // so it exports exactly what the report shows.
        ReportExportButton.Model = new QuestionModel
        {
            QuestionList = report.QuestionList,
            MaterialsList = report.MaterialsList
        };
        ReportExportButton.ExportTitle = report.Title;
        // The back label depends on whether the controller classifies this report as history, and
        // BackFromReport makes the matching choice.
        BackText.Text = controller.IsHistoryReport(report) ? "练习历史" : "返回首页";
        RenderReport();
    }

    void RenderReport()
    {
        TitleText.Text = _report.Title;
        RateText.Text = $"{_report.RightRate}%";
        SummaryText.Text = $"本次练习共 {_report.TotalCount} 题，用时 {FormatDuration(_report.UseTime)}";
        CommitTimeText.Text = "交卷时间：" + FormatCommitTime(_report.CommitTime);
        CorrectText.Text = _report.RightNum.ToString();
        WrongText.Text = _report.WrongNum.ToString();
        UnansweredText.Text = _report.UnAnswerNum.ToString();
        // The wrong-only analysis is offered only when some question was missed or left
        // unanswered.
        WrongAnalysisButton.Visibility = _report.WrongNum + _report.UnAnswerNum > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        const double ringCircumference = 30.518328634872281;
        // The dash array splits the ring into a drawn and a gap segment whose lengths add up to
        // the circumference. At 75%, they are about 22.89 and 7.63. The 0.001 floor keeps both
        // segments nonzero at 0% and 100%.
        double progress = Math.Clamp(_report.RightRate / 100d, 0, 1);
        RateRing.StrokeDashArray = new DoubleCollection
        {
            Math.Max(ringCircumference * progress, 0.001),
            Math.Max(ringCircumference * (1 - progress), 0.001)
        };
        AnswerGrid.Children.Clear();
        for (var i = 0; i < _report.QuestionList.Count; i++)
        {
            // Copying the loop index gives each click handler its own question index.
            var targetIndex = i;
            Question question = _report.QuestionList[i];
            bool unanswered = string.IsNullOrWhiteSpace(question.UserAnswer);
            // An unanswered question gets the neutral background. The transparent theme uses one
            // status background and marks correctness with an icon instead. Other themes color the
            // cell green or red.
            SolidColorBrush background = unanswered
                ? AppTheme.Brush(nameof(AppTheme.ReportNeutralBackgroundBrush))
                : AppTheme.IsTransparent
                    ? AppTheme.Brush(nameof(AppTheme.AnswerStatusBackgroundBrush))
                : question.IsCorrect(question.UserAnswer)
                    ? AppTheme.Brush(nameof(AppTheme.ReportAnswerGreenBrush))
                    : AppTheme.Brush(nameof(AppTheme.ReportRedBrush));
            var numberPanel = new Grid();
            numberPanel.Children.Add(new TextBlock
            {
                Text = (i + 1).ToString(),
                Foreground = unanswered
                    ? AppTheme.Brush(nameof(AppTheme.TitleBrush))
                    : AppTheme.Brush(nameof(AppTheme.AnswerStatusForegroundBrush)),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (!unanswered && AppTheme.IsTransparent)
            {
                bool correct = question.IsCorrect(question.UserAnswer);
                numberPanel.Children.Add(new Path
                {
                    Width = 8,
                    Height = 8,
                    Margin = new Thickness(0, 0, 2, 2),
                    Data = correct ? CorrectStateGeometry : WrongStateGeometry,
                    Stretch = Stretch.Uniform,
                    Fill = Brushes.Transparent,
                    Stroke = AppTheme.Brush(nameof(AppTheme.AnswerStatusForegroundBrush)),
                    StrokeThickness = 1.55,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    ToolTip = correct ? "正确" : "错误",
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom
                });
            }
            var cell = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                Background = background,
                BorderBrush = AppTheme.IsTransparent
                    ? AppTheme.Brush(nameof(AppTheme.AnswerStatusBorderBrush))
                    : Brushes.Transparent,
                BorderThickness = AppTheme.IsTransparent ? new Thickness(1) : new Thickness(0),
                Child = numberPanel
            };
            var button = new Button
            {
                Content = cell,
                Padding = new Thickness(0),
                Margin = new Thickness(7),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            button.Click += (_, _) => _controller.ShowAnalysis(_report, false, targetIndex);
            AnswerGrid.Children.Add(button);
        }
    }

    void OnAnswerGridSizeChanged(object sender, SizeChangedEventArgs eventArgs)
    {
        if (eventArgs.NewSize.Width <= 0)
        {
            return;
        }
        // The column count is the width divided by the minimum cell width, truncated and limited
        // to 1–10. For example, 400 gives 7, 30 gives 1, and 800 gives 10.
        AnswerGrid.Columns = Math.Clamp(
            (int)(eventArgs.NewSize.Width / MinimumAnswerCellWidth),
            1,
            MaximumAnswerGridColumns);
    }

    void OnBackClick(object sender, RoutedEventArgs eventArgs)
    {
        _controller.BackFromReport(_report);
    }

    void OnAllAnalysisClick(object sender, RoutedEventArgs eventArgs)
    {
        _controller.ShowAnalysis(_report, false, 0);
    }

    void OnWrongAnalysisClick(object sender, RoutedEventArgs eventArgs)
    {
        _controller.ShowAnalysis(_report, true, 0);
    }

    static string FormatDuration(string value)
    {
        var seconds = int.TryParse(value, out var parsed) ? parsed : 0;
        // A value that cannot be parsed counts as 0 seconds. For example, "125" becomes 2 minutes
        // 5 seconds.
        return seconds < 60 ? $"{seconds}秒" : $"{seconds / 60}分{seconds % 60}秒";
    }

    static string FormatCommitTime(string value)
    {
        if (!long.TryParse(value, out var timestamp))
        {
            return "—";
        }
        try
        {
            // Values above 10,000,000,000 are read as milliseconds and smaller ones as seconds.
            // Out-of-range values throw, and the catch turns them into the placeholder.
            var date = timestamp > 10000000000
                ? DateTimeOffset.FromUnixTimeMilliseconds(timestamp)
                : DateTimeOffset.FromUnixTimeSeconds(timestamp);
            return date.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
        catch
        {
            return "—";
        }
    }

    /// <summary>
    /// A full rebuild is needed because every cell's brushes were resolved when the cell was
    /// created.
    /// </summary>
    public void OnStudyThemeChanged() => RenderReport();
}
