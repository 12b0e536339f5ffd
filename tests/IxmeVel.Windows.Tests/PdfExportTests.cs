using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Tests;

public class PdfExportTests
{
    private static string Html(params Question[] questions) =>
        QuestionPdfExporter.BuildHtml(new QuestionModel { QuestionList = questions.ToList() }, "Paper");

    [Fact]
    public void NumbersRealQuestionsInsideFirstParagraph()
    {
        var html = Html(
            new Question { SectionIntro = new QuestionSectionIntro { Title = "Part" }, Context = "<p>Part</p>" },
            new Question { Context = "<div><p>First?</p></div>" },
            new Question { Context = "Second?" });

        Assert.Contains("<div><p><span class='question-prefix'>1.</span>First?</p></div>", html);
        Assert.Contains("<span class='question-prefix'>2.</span>Second?", html);
        Assert.DoesNotContain("Part</p>", html);
        Assert.DoesNotContain("question-prefix'>3.", html);
    }

    [Fact]
    public void LettersOptionsAndFillsMissingAnswers()
    {
        var html = Html(
            new Question { Context = "Q", QuestionOptions = ["x", "y"], Answer = "B", Analysis = "<p>why</p>" },
            new Question { Context = "R" });

        Assert.Contains("<div class='option'>A. x</div><div class='option'>B. y</div>", html);
        Assert.Contains("<h2>1.【答案】B</h2><strong>【解析】</strong><p>why</p>", html);
        Assert.Contains("<h2>2.【答案】暂无答案</h2><strong>【解析】</strong><p>暂无解析</p>", html);
    }

    [Fact]
    public void FileNameReplacesInvalidCharacters()
    {
        // Path.GetInvalidFileNameChars() is platform-specific; on Linux it holds only '/' and '\0'.
        var name = QuestionPdfExporter.FileName("a/b\0c");

        Assert.StartsWith("a_b_c_", name);
        Assert.EndsWith(".pdf", name);
    }

    [Fact]
    public void PlainTextKeepsLineBreaksAndDecodesEntities()
    {
        var text = TextUtilities.HtmlToPlainText("<p>One &amp; two</p><div>&lt;b&gt;</div>Line<br>end<BR/>x");

        Assert.Equal("One & two\n<b>\nLine\nend\nx", text);
    }
}
