using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Tests;

public class PracticeHistoryTests
{
    [Fact]
    public void UnusableTimesShowAsUnknown()
    {
        foreach (var time in new[] { "0", "-5", "999999999999999" })
            Assert.Equal("时间未知", new PracticeHistoryRecord { BeginTime = time }.FormattedDate);

        Assert.NotEqual("时间未知", new PracticeHistoryRecord { BeginTime = "1700000000000" }.FormattedDate);
    }
}
