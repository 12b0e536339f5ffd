using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Tests;

public class QuestionGradingTests
{
    [Fact]
    public void ChoiceAnswersCompareAsLetterSets()
    {
        var question = new Question { QuestionType = 2, Answer = "AB" };

        Assert.True(question.IsCorrect("ba"));
        Assert.False(question.IsCorrect("A"));
        Assert.Equal(new[] { "A", "C" }, Question.AnswerSet("a, A c").Order());
    }

    [Fact]
    public void KeyWithoutLettersMarksEveryAnswerWrong()
    {
        var question = new Question { QuestionType = 1, Answer = "—" };

        Assert.False(question.IsCorrect("?"));
    }

    [Fact]
    public void BlankAnswerIsNeverCorrect()
    {
        var question = new Question { QuestionType = 3, Answer = " " };

        Assert.False(question.IsCorrect(" "));
    }

    [Fact]
    public void ShortAnswersMustMatchExactly()
    {
        var question = new Question { QuestionType = 3, Answer = "Paris" };

        Assert.True(question.IsCorrect("Paris"));
        Assert.False(question.IsCorrect("paris"));
    }
}
