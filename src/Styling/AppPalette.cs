/*
 * Holds the app's color tokens and opacity constants as plain values, plus two helpers that turn a
 * base color into a translucent variant. WithOpacity swaps only the alpha channel. TransparentBlue
 * uses WithOpacity after dividing the target blue opacity by the opacity of the parent surface.
 */
using System.Windows.Media;

namespace IxmeVel.Windows.Styling;

/// <summary>Single code-level source of the app's color tokens and alpha variants.</summary>
public static class AppPalette
{
    public const double TransparentBlueOpacity = 0.14;
    public const double TransparentAnimationSeconds = 0.14;
    public const double TransparentDarkTextOpacity = 0.58;
    public const double HomeContentOpacity = 0.62;
    public const double TransparentHeaderIdle = 0.34;
    public const double TransparentHeaderHover = 0.56;
    public const double ReportGreenOpacity = 0.32;
    public const double ReportRedNormalOpacity = 0.72;
    public const double ReportRedOpacity = 0.18;
    public const double ReportAnswerGreenOpacity = 0.20;
    public const double AnalysisGreenOpacity = 0.42;
    public const double AnalysisRedOpacity = 0.42;

    /// <summary>
    /// The opacity is clamped to 0–1 and then scaled to a byte; for example, 0.14 × 255 = 35.7,
    /// which rounds to alpha 36. The RGB channels are kept as they are.
    /// </summary>
    public static Color WithOpacity(Color color, double opacity) => Color.FromArgb(
        (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255),
        color.R,
        color.G,
        color.B);

    /// <summary>Compensates blues drawn over glass so their rendered tint stays constant.</summary>
    public static Color TransparentBlue(double parentOpacity = 1)
    {
        // Dividing by the parent opacity cancels out the parent's fade. A parent at 0.5 gives 0.14
        // / 0.5 = 0.28, or alpha 71. The 0.001 floor avoids dividing by zero, and Math.Min caps
        // the result at fully opaque when the parent is very faint.
        var localOpacity = Math.Min(
            TransparentBlueOpacity / Math.Max(parentOpacity, 0.001),
            1);
        return WithOpacity(Primary, localOpacity);
    }

    public static readonly Color Primary = Color.FromArgb(255, 11, 132, 254);
    public static readonly Color PrimaryLight = Color.FromArgb(255, 228, 240, 255);
    public static readonly Color Background = Color.FromArgb(255, 247, 246, 250);
    public static readonly Color QuestionBackground = Color.FromArgb(255, 251, 251, 252);
    public static readonly Color Title = Color.FromArgb(255, 33, 38, 54);
    public static readonly Color Secondary = Color.FromArgb(255, 115, 122, 143);
    public static readonly Color SecondaryDark = Color.FromArgb(255, 92, 100, 124);
    public static readonly Color Green = Color.FromArgb(255, 51, 184, 115);
    public static readonly Color Red = Color.FromArgb(255, 245, 79, 82);
    public static readonly Color White = Color.FromArgb(255, 255, 255, 255);
    public static readonly Color Black = Color.FromArgb(255, 0, 0, 0);
    public static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);
    public static readonly Color HitTestSurface = Color.FromArgb(1, 0, 0, 0);
    public static readonly Color LoginGradientStart = Color.FromArgb(255, 15, 110, 250);
    public static readonly Color LoginGradientEnd = Color.FromArgb(255, 77, 82, 242);
}
