using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Tests;

public class PastPaperTests
{
    private static List<Question> Questions(int count) =>
        Enumerable.Range(0, count).Select(i => new Question { Id = $"q{i}" }).ToList();

    [Fact]
    public void SectionIntrosStandBeforeTheirRanges()
    {
        var detail = new RealExamDetail
        {
            QuestionList = Questions(4),
            ExtraInfo = """[{"title":"A","rangBegin":1,"rangEnd":2},{"title":"B","rangBegin":3,"rangEnd":4},{"title":"C","rangBegin":10,"rangEnd":10}]""",
        };

        var list = detail.ToQuestionModel().QuestionList;

        Assert.Equal(
            new[] { "intro:A", "q0", "q1", "intro:B", "q2", "q3", "intro:C" },
            list.Select(q => q.IsSectionIntro ? "intro:" + q.SectionIntro!.Title : q.Id));
    }

    [Fact]
    public void MalformedExtraInfoGivesNoIntros()
    {
        var detail = new RealExamDetail { QuestionList = Questions(2), ExtraInfo = "{not json" };

        Assert.Equal(new[] { "q0", "q1" }, detail.ToQuestionModel().QuestionList.Select(q => q.Id));
    }

    [Fact]
    public void HistoryReportFallsBackToRecordId()
    {
        Assert.Equal("rec-7", new HistoryReport().ToQuestionModel("rec-7").UserExamId);
        Assert.Equal("log-1", new HistoryReport { LogId = "log-1" }.ToQuestionModel("rec-7").UserExamId);
    }
}
