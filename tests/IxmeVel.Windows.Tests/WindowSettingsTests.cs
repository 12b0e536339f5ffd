using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Tests;

public class WindowSettingsTests
{
    [Fact]
    public void UiScaleSnapsToStepsWithinRange()
    {
        // Values outside 0.5–1.5 clamp to that range, and values inside snap to a step, so 1.23
        // reads as 1.25.
        Assert.Equal(1.25, SessionStore.NormalizeUiScale(1.23), 9);
        Assert.Equal(1.50, SessionStore.NormalizeUiScale(2.0), 9);
        Assert.Equal(0.50, SessionStore.NormalizeUiScale(0.1), 9);
    }

    [Fact]
    public void UnusableUiScaleFallsBackToOne()
    {
        // Zero and negatives give 1.0, not the 0.5 floor that 0.1 gets.
        foreach (var value in new[] { double.NaN, double.PositiveInfinity, 0, -1 })
            Assert.Equal(1.0, SessionStore.NormalizeUiScale(value));
    }

    [Fact]
    public void ShortcutRefusesShiftAloneExtraModifiersAndGapKeys()
    {
        static bool Valid(int key, uint modifiers) => new WindowShortcut { VirtualKey = key, Modifiers = modifiers }.IsValid;

        Assert.False(Valid(0x5A, 0x0004));
        Assert.False(Valid(0x5A, 0x0011));
        Assert.False(Valid(0x3A, 0x0001));
        Assert.False(Valid(0x40, 0x0001));
        Assert.True(Valid(0x39, 0x0006));
        Assert.True(Valid(0x41, 0x0001));
    }
}
