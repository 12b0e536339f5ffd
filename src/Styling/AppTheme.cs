/*
 * Keeps the application's theme as shared WPF resources: Apply writes every brush and opacity
 * value into Application.Current.Resources under fixed keys, and Brush reads a brush back by key.
 * In opaque mode each key gets a fixed AppPalette color; in transparent mode nearly every
 * foreground and border becomes one user-chosen ink color, scaled by a user-chosen ink opacity,
 * while most fills go clear. The mode, ink color and ink opacity live in static properties that
 * the private color helpers read, so Apply sets them before building anything. CSS color strings
 * are kept alongside for content shown as HTML.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace IxmeVel.Windows.Styling;

public static class AppTheme
{
    /// <summary>
    /// Hex string NormalizeTransparentInkColor returns for unparsable input; Apply also uses it
    /// when no ink color is passed.
    /// </summary>
    public const string DefaultTransparentInkColor = "#212636";
    /// <summary>
    /// Bounds for the user ink opacity; the floor doubles as the 0.10 alpha of the opaque divider
    /// and segment track brushes.
    /// </summary>
    public const double MinimumTransparentInkOpacity = 0.10;
    public const double MaximumTransparentInkOpacity = 1.00;
    /// <summary>
    /// Read by ScaleTransparentAlpha and the color helpers; once Apply has run it lies within 0.10
    /// to 1.00.
    /// </summary>
    public static double TransparentInkOpacity { get; private set; } = 1.00;
    public static Color TransparentInkColor { get; private set; } = AppPalette.Title;
    /// <summary>
    /// These start equal to the strings Apply writes in opaque mode, so HTML built before the first
    /// Apply gets the opaque colors.
    /// </summary>
    public static string HtmlTextColor { get; private set; } = "#333333";
    public static string HtmlAccentColor { get; private set; } = "#0B84FE";
    public static string HtmlBorderColor { get; private set; } = "rgba(34, 42, 58, 0.16)";
    public static string HtmlCodeBackgroundColor { get; private set; } = "#F8F9FA";

    /// <summary>
    /// Resource keys that Apply sets and code reads back through Brush.
    /// </summary>
    public const string TitleBrush = nameof(TitleBrush), ReportRedBrush = nameof(ReportRedBrush),
        ReportAnswerGreenBrush = nameof(ReportAnswerGreenBrush), ReportNeutralBackgroundBrush = nameof(ReportNeutralBackgroundBrush),
        AnswerStatusBackgroundBrush = nameof(AnswerStatusBackgroundBrush), AnswerStatusBorderBrush = nameof(AnswerStatusBorderBrush),
        AnswerStatusForegroundBrush = nameof(AnswerStatusForegroundBrush);

    /// <summary>
    /// TransparentForeground, TransparentColor, HeaderColor and ScaleTransparentAlpha all branch on
    /// this, so it reflects the last Apply.
    /// </summary>
    public static bool IsTransparent { get; private set; }
    /// <summary>
    /// Records the home flag Apply received; within this class that flag only decides
    /// HomeCardBorderBrush.
    /// </summary>
    public static bool IsHome { get; private set; }

    /// <summary>
    /// Needs a running Application, since every value goes into Application.Current.Resources; each
    /// call replaces every entry it writes with a new object.
    /// </summary>
    public static void Apply(
        bool transparent,
        bool home,
        string transparentInkColor = DefaultTransparentInkColor,
        double transparentInkOpacity = 1.00)
    {
        // These four assignments must stay ahead of the SetBrush calls; placed later, the brushes
        // would be built from the previous mode and ink.
        IsTransparent = transparent;
        IsHome = home;
        // An unparsable color falls back to AppPalette.Title and an out-of-range opacity is
        // clamped, so the helpers always get usable values.
        TransparentInkColor = ParseTransparentInkColor(transparentInkColor);
        TransparentInkOpacity = NormalizeTransparentInkOpacity(transparentInkOpacity);
        // In transparent mode this is the ink at ink opacity, and the same color serves the hover
        // and pressed keys, so those states match the resting one in that mode.
        var transparentPrimary = transparent ? TransparentForeground(AppPalette.Primary) : AppPalette.Primary;
        var transparentPrimaryHover = transparentPrimary;
        // Text and accent become the ink at ink opacity; borders and code backgrounds use small
        // base alphas scaled by it, so ink opacity 0.5 gives border alpha 0.11 and code background
        // alpha 0.0225.
        HtmlTextColor = transparent ? CssColor(TransparentInkColor, TransparentInkOpacity) : "#333333";
        HtmlAccentColor = transparent ? CssColor(TransparentInkColor, TransparentInkOpacity) : "#0B84FE";
        HtmlBorderColor = transparent ? CssColor(TransparentInkColor, ScaleTransparentAlpha(0.22)) : "rgba(34, 42, 58, 0.16)";
        HtmlCodeBackgroundColor = transparent ? CssColor(TransparentInkColor, ScaleTransparentAlpha(0.045)) : "#F8F9FA";
        // The ink settings controls show the ink itself, at full alpha for the control and 0.20
        // for its track, whatever the ink opacity is.
        SetBrush("ColorOpacityControlBrush", transparent ? AppPalette.WithOpacity(TransparentInkColor, 1.00) : AppPalette.Primary);
        SetBrush("ColorOpacityTrackBrush", transparent ? AppPalette.WithOpacity(TransparentInkColor, 0.20) : AppPalette.PrimaryLight);
        SetBrush("BrandTitleBrush", transparent ? HeaderColor(AppPalette.Title, 0.62) : AppPalette.Title);
        SetBrush("ResizeGripBrush", transparent ? HeaderColor(AppPalette.Secondary, 0.14) : AppPalette.WithOpacity(AppPalette.Secondary, 0.34));
        SetBrush("ResizeGripHoverBrush", transparent ? HeaderColor(AppPalette.Title, 0.30) : AppPalette.WithOpacity(AppPalette.Primary, 0.72));
        SetBrush("QuestionTopChromeForegroundBrush", transparent ? TransparentForeground(AppPalette.Secondary) : AppPalette.Title);
        SetBrush("PrimaryBrush", transparentPrimary);
        SetBrush("TransparentBlueBrush", transparentPrimary);
        SetBrush("PrimaryHoverBrush", transparentPrimaryHover);
        SetBrush("PrimaryPressedBrush", transparent ? transparentPrimaryHover : AppPalette.WithOpacity(AppPalette.Primary, 0.78));
        SetBrush("PrimaryLightBrush", transparent ? AppPalette.Clear : AppPalette.PrimaryLight);
        SetBrush("HistoryTabSelectedBackgroundBrush", transparent ? TransparentColor(AppPalette.Primary, 0.08) : AppPalette.PrimaryLight);
        SetBrush("HistoryTabSelectedBorderBrush", transparent ? TransparentColor(AppPalette.Primary, 0.22) : AppPalette.WithOpacity(AppPalette.Primary, 0.22));
        SetBrush("TitleBrush", transparent ? TransparentForeground(AppPalette.Title, AppPalette.TransparentDarkTextOpacity) : AppPalette.Title);
        SetBrush("MaterialHandleBrush", transparent ? TransparentForeground(AppPalette.Title, 0.58) : AppPalette.WithOpacity(AppPalette.Secondary, 0.45));
        // These five use TransparentForeground in both modes: opaque mode keeps each palette
        // color, transparent mode turns all of them, white included, into the ink.
        SetBrush("SecondaryBrush", TransparentForeground(AppPalette.Secondary));
        SetBrush("HomeDescriptionBrush", TransparentForeground(AppPalette.SecondaryDark));
        SetBrush("GreenBrush", TransparentForeground(AppPalette.Green));
        SetBrush("RedBrush", TransparentForeground(AppPalette.Red));
        SetBrush("WhiteBrush", TransparentForeground(AppPalette.White));
        SetBrush("White82Brush", transparent ? TransparentForeground(AppPalette.White, 0.82) : AppPalette.WithOpacity(AppPalette.White, 0.82));
        // Set the same way in both modes: white at 0.08 alpha.
        SetBrush("White08Brush", AppPalette.WithOpacity(AppPalette.White, 0.08));
        // Transparent mode fills the window and the hit-test brush with AppPalette.HitTestSurface
        // rather than clear, while chrome, page and question surfaces go clear.
        SetBrush("WindowSurfaceBrush", transparent ? AppPalette.HitTestSurface : AppPalette.White);
        SetBrush("WindowBorderBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Black, 0.04));
        SetBrush("HitTestSurfaceBrush", transparent ? AppPalette.HitTestSurface : AppPalette.Clear);
        SetBrush("ChromeSurfaceBrush", transparent ? AppPalette.Clear : AppPalette.White);
        SetBrush("PageSurfaceBrush", transparent ? AppPalette.Clear : AppPalette.Background);
        SetBrush("QuestionSurfaceBrush", transparent ? AppPalette.Clear : AppPalette.QuestionBackground);
        SetBrush("ModalOverlayBrush", transparent ? AppPalette.HitTestSurface : AppPalette.WithOpacity(AppPalette.Black, 0.12));
        // Color.FromScRgb(0.18f, 0f, 0f, 0f) is black at 0.18 alpha; color settings, dialogs and
        // the confirm surface keep this dim backing in transparent mode instead of going clear.
        SetBrush("ColorSettingsSurfaceBrush", transparent ? Color.FromScRgb(0.18f, 0f, 0f, 0f) : AppPalette.White);
        SetBrush("DialogSurfaceBrush", transparent ? Color.FromScRgb(0.18f, 0f, 0f, 0f) : AppPalette.White);
        SetBrush("DialogMutedForegroundBrush", transparent ? TransparentForeground(AppPalette.Title, 0.30) : AppPalette.Title);
        SetBrush("DialogMutedBorderBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.14) : AppPalette.WithOpacity(AppPalette.Black, 0.04));
        SetBrush("CardSurfaceBrush", transparent ? AppPalette.Clear : AppPalette.White);
        SetBrush("CardBorderBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.28) : AppPalette.WithOpacity(AppPalette.Black, 0.04));
        // Goes clear only when both transparent and on home; a transparent view that is not home
        // keeps the 0.04 black border of opaque mode.
        SetBrush("HomeCardBorderBrush", transparent && home ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Black, 0.04));
        SetBrush("InputBorderBrush", transparent ? TransparentColor(AppPalette.Black, 0.06) : AppPalette.WithOpacity(AppPalette.Black, 0.06));
        SetBrush("OptionBorderBrush", transparent ? TransparentColor(AppPalette.Black, 0.07) : AppPalette.WithOpacity(AppPalette.Black, 0.07));
        // Dividers disappear in transparent mode rather than taking the ink.
        SetBrush("DividerBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Black, MinimumTransparentInkOpacity));
        SetBrush("ProgressTrackBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.12) : AppPalette.PrimaryLight);
        SetBrush("QuestionTypeForegroundBrush", transparent ? TransparentForeground(AppPalette.Title, 0.72) : AppPalette.Primary);
        SetBrush("QuestionTypeBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.PrimaryLight);
        SetBrush("QuestionTypeBorderBrush", transparent ? TransparentColor(AppPalette.Title, 0.16) : AppPalette.Clear);
        SetBrush("PrimaryButtonBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Primary);
        SetBrush("PrimaryButtonForegroundBrush", transparent ? transparentPrimary : AppPalette.White);
        SetBrush("PrimaryButtonBorderBrush", transparent ? transparentPrimary : AppPalette.Clear);
        SetBrush("PrimaryButtonHoverBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Primary);
        SetBrush("PrimaryButtonHoverForegroundBrush", transparent ? transparentPrimaryHover : AppPalette.White);
        SetBrush("PrimaryButtonHoverBorderBrush", transparent ? transparentPrimaryHover : AppPalette.Clear);
        SetBrush("LightButtonBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.PrimaryLight);
        SetBrush("SegmentTrackBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Secondary, MinimumTransparentInkOpacity));
        SetBrush("SegmentBorderBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.30) : AppPalette.WithOpacity(AppPalette.Secondary, 0.18));
        SetBrush("SelectedSegmentBorderBrush", transparent ? transparentPrimary : AppPalette.Clear);
        // In opaque mode transparentPrimaryHover equals AppPalette.Primary, so the hover is
        // primary at 0.12 alpha.
        SetBrush("SelectionHoverBrush", transparent ? TransparentColor(AppPalette.Primary, 0.12) : AppPalette.WithOpacity(transparentPrimaryHover, 0.12));
        SetBrush("BankSelectorBorderBrush", transparent ? transparentPrimary : AppPalette.Clear);
        SetBrush("HeaderToggleForegroundBrush", transparent ? HeaderColor(AppPalette.Title, AppPalette.TransparentHeaderIdle) : AppPalette.Primary);
        SetBrush("HeaderToggleHoverForegroundBrush", transparent ? HeaderColor(AppPalette.Title, AppPalette.TransparentHeaderHover) : AppPalette.Primary);
        SetBrush("HeaderToggleBorderBrush", transparent ? HeaderColor(AppPalette.Secondary, AppPalette.TransparentHeaderIdle) : AppPalette.Clear);
        SetBrush("HeaderToggleHoverBorderBrush", transparent ? HeaderColor(AppPalette.Secondary, AppPalette.TransparentHeaderHover) : AppPalette.Clear);
        SetBrush("HeaderToggleBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.PrimaryLight);
        SetBrush("ChromeButtonHoverBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Black, 0.06));
        SetBrush("SwitchTrackOffBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.18) : AppPalette.WithOpacity(AppPalette.Secondary, 0.22));
        SetBrush("SwitchThumbBrush", transparent ? TransparentForeground(AppPalette.Title) : AppPalette.White);
        SetBrush("AutoHideForegroundBrush", transparent ? HeaderColor(AppPalette.Title, 0.18) : AppPalette.Primary);
        SetBrush("AutoHideTrackOffBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.16) : AppPalette.WithOpacity(AppPalette.Secondary, 0.22));
        SetBrush("AutoHideTrackOnBrush", transparent ? TransparentColor(AppPalette.Primary, 0.52) : AppPalette.Primary);
        SetBrush("AutoHideThumbBrush", transparent ? TransparentForeground(AppPalette.Title) : AppPalette.White);
        SetBrush("OptionUnselectedBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.White);
        SetBrush("OptionSelectedBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.PrimaryLight, 0.55));
        SetBrush("OptionLetterBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Background);
        SetBrush("OptionLetterBorderBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.45) : AppPalette.Clear);
        SetBrush("CorrectOptionBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Green, 0.08));
        SetBrush("WrongOptionBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Red, 0.08));
        SetBrush("NavigatorButtonBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Background);
        SetBrush("NavigatorButtonForegroundBrush", transparent ? TransparentForeground(AppPalette.Primary, 0.72) : AppPalette.Primary);
        SetBrush("NavigatorButtonDisabledForegroundBrush", transparent ? TransparentForeground(AppPalette.Primary, 0.32) : AppPalette.WithOpacity(AppPalette.Primary, 0.38));
        SetBrush("NavigatorButtonBorderBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.45) : AppPalette.Clear);
        SetBrush("TransparentConfirmSurfaceBrush", transparent ? Color.FromScRgb(0.18f, 0f, 0f, 0f) : AppPalette.WithOpacity(AppPalette.Black, 0.045));
        SetBrush("TransparentConfirmBorderBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.22) : AppPalette.WithOpacity(AppPalette.Secondary, 0.22));
        SetBrush("TransparentConfirmTitleBrush", transparent ? TransparentForeground(AppPalette.Title, 0.72) : AppPalette.WithOpacity(AppPalette.Title, 0.72));
        SetBrush("TransparentConfirmTextBrush", transparent ? TransparentForeground(AppPalette.Secondary, 0.72) : AppPalette.WithOpacity(AppPalette.Secondary, 0.72));
        SetBrush("CurrentQuestionBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Primary);
        SetBrush("CurrentQuestionBorderBrush", transparent ? TransparentColor(AppPalette.Title, 0.18) : AppPalette.Clear);
        SetBrush("CurrentQuestionForegroundBrush", transparent ? TransparentForeground(AppPalette.Title, 0.30) : AppPalette.White);
        SetBrush("AnsweredQuestionBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.PrimaryLight);
        SetBrush("UnansweredQuestionBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Background);
        SetBrush("QuestionNumberForegroundBrush", transparent ? TransparentForeground(AppPalette.Title, 0.30) : AppPalette.Title);
        // Through TransparentForeground, green and red report and analysis text both become the
        // ink in transparent mode, so the palette colors show only in opaque mode.
        SetBrush("ReportGreenBrush", transparent ? TransparentForeground(AppPalette.Green, AppPalette.ReportGreenOpacity) : AppPalette.Green);
        SetBrush("ReportRedBrush", transparent ? TransparentForeground(AppPalette.Red, AppPalette.ReportRedOpacity) : AppPalette.WithOpacity(AppPalette.Red, AppPalette.ReportRedNormalOpacity));
        SetBrush("ReportAnswerGreenBrush", transparent ? TransparentForeground(AppPalette.Green, AppPalette.ReportAnswerGreenOpacity) : AppPalette.Green);
        SetBrush("AnswerStatusBackgroundBrush", transparent ? TransparentColor(AppPalette.Title, 0.14) : AppPalette.Clear);
        SetBrush("AnswerStatusBorderBrush", transparent ? TransparentColor(AppPalette.Title, 0.55) : AppPalette.Clear);
        SetBrush("AnswerStatusForegroundBrush", transparent ? TransparentForeground(AppPalette.Title) : AppPalette.White);
        // These base alphas are scaled again by ink opacity: at 0.5 the correct background gets
        // 0.0128 and the wrong one 0.0072.
        SetBrush("ReportCorrectBackgroundBrush", transparent ? TransparentColor(AppPalette.Green, 0.0256) : AppPalette.WithOpacity(AppPalette.Green, 0.08));
        SetBrush("ReportWrongBackgroundBrush", transparent ? TransparentColor(AppPalette.Red, 0.0144) : AppPalette.WithOpacity(AppPalette.Red, 0.08));
        SetBrush("ReportNeutralBackgroundBrush", transparent ? TransparentColor(AppPalette.Background, 0.12) : AppPalette.Background);
        SetBrush("ReportUnansweredStatBackgroundBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.05) : AppPalette.WithOpacity(AppPalette.Secondary, 0.05));
        SetBrush("RateTrackBrush", transparent ? TransparentColor(AppPalette.Secondary, 0.12) : AppPalette.Background);
        SetBrush("AnalysisGreenBrush", transparent ? TransparentForeground(AppPalette.Green, AppPalette.AnalysisGreenOpacity) : AppPalette.Green);
        SetBrush("AnalysisRedBrush", transparent ? TransparentForeground(AppPalette.Red, AppPalette.AnalysisRedOpacity) : AppPalette.Red);
        SetBrush("AnalysisCorrectCircleBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Green);
        SetBrush("AnalysisWrongCircleBackgroundBrush", transparent ? AppPalette.Clear : AppPalette.Red);
        SetBrush("AnalysisCorrectCircleBorderBrush", transparent ? TransparentColor(AppPalette.Green, 0.378) : AppPalette.Green);
        SetBrush("AnalysisWrongCircleBorderBrush", transparent ? TransparentColor(AppPalette.Red, 0.378) : AppPalette.Red);
        SetBrush("AnalysisCorrectOptionBorderBrush", transparent ? TransparentColor(AppPalette.Green, 0.231) : AppPalette.Green);
        SetBrush("AnalysisWrongOptionBorderBrush", transparent ? TransparentColor(AppPalette.Red, 0.231) : AppPalette.Red);
        SetBrush("AnalysisCorrectNavigationBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Green, 0.16));
        SetBrush("AnalysisWrongNavigationBrush", transparent ? AppPalette.Clear : AppPalette.WithOpacity(AppPalette.Red, 0.16));
        // Stored as plain doubles under their keys; all are 1.0 in both modes except card shadow,
        // question chrome and dialog option shadow.
        SetValue("CardShadowOpacity", transparent ? 0.0 : 0.045);
        SetValue("BrandIconOpacity", 1.0);
        SetValue("TransparentPageContentOpacity", 1.0);
        SetValue("HomeContentOpacity", 1.0);
        SetValue("ChromeButtonOpacity", 1.0);
        SetValue("ChromeButtonHoverOpacity", 1.0);
        SetValue("AnswerCounterOpacity", 1.0);
        SetValue("SubtleNavigationOpacity", 1.0);
        SetValue("QuestionTopChromeOpacity", 1.0);
        SetValue("QuestionChromeOpacity", transparent ? 1.0 : 0.55);
        SetValue("DialogCountOpacity", 1.0);
        SetValue("DialogOptionShadowOpacity", transparent ? 0.06 : 0.14);
    }

    /// <summary>
    /// Scales a base alpha by ink opacity only in transparent mode: base 0.22 at ink opacity 0.4
    /// gives 0.088, while opaque mode returns 0.22. The base is clamped to 0 to 1 first, so 1.4
    /// becomes 1.0.
    /// </summary>
    public static double ScaleTransparentAlpha(double baseAlpha)
    {
        var clampedBase = Math.Clamp(baseAlpha, 0.0, 1.0);
        if (!IsTransparent)
        {
            return clampedBase;
        }
        return Math.Clamp(clampedBase * TransparentInkOpacity, 0.0, 1.0);
    }

    /// <summary>
    /// NaN and both infinities map to the maximum 1.00 instead of being clamped; otherwise 0.05
    /// becomes 0.10 and 1.5 becomes 1.00.
    /// </summary>
    public static double NormalizeTransparentInkOpacity(double value)
    {
        if (!double.IsFinite(value))
        {
            return MaximumTransparentInkOpacity;
        }
        return Math.Clamp(value, MinimumTransparentInkOpacity, MaximumTransparentInkOpacity);
    }

    /// <summary>
    /// Returns the uppercase #RRGGBB form of a valid color, so " ff8000" becomes "#FF8000";
    /// anything unparsable returns the default ink string.
    /// </summary>
    public static string NormalizeTransparentInkColor(string? value)
    {
        return TryParseTransparentInkColor(value, out var color)
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : DefaultTransparentInkColor;
    }

    /// <summary>
    /// Accepts exactly six hex digits after trimming and dropping one leading '#': " #ff8000 "
    /// gives (255, 128, 0), while "#fff" or "#ff800000" fail on length. On failure color stays
    /// AppPalette.Title.
    /// </summary>
    public static bool TryParseTransparentInkColor(string? value, out Color color)
    {
        color = AppPalette.Title;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var normalized = value.Trim();
        if (normalized.StartsWith('#'))
        {
            normalized = normalized[1..];
        }
        // The last clause assigns color and always matches, so color changes only after all three
        // bytes parsed.
        return normalized.Length == 6 &&
               byte.TryParse(normalized[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) &&
               byte.TryParse(normalized.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) &&
               byte.TryParse(normalized[4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue) &&
               (color = Color.FromRgb(red, green, blue)) is var _;
    }

    /// <summary>
    /// Casts whatever Apply last stored under the key; because each Apply stores new brush objects,
    /// a brush fetched before a later Apply keeps its old color.
    /// </summary>
    public static SolidColorBrush Brush(string key)
    {
        return (SolidColorBrush)Application.Current.Resources[key];
    }

    /// <summary>
    /// A new brush each call replaces the previous entry instead of changing the old brush in
    /// place.
    /// </summary>
    private static void SetBrush(string key, Color color)
    {
        Application.Current.Resources[key] = new SolidColorBrush(color);
    }

    private static void SetValue(string key, double value)
    {
        Application.Current.Resources[key] = value;
    }

    /// <summary>
    /// Falls back to AppPalette.Title, not to the default hex string NormalizeTransparentInkColor
    /// returns.
    /// </summary>
    private static Color ParseTransparentInkColor(string value)
    {
        return TryParseTransparentInkColor(value, out var color) ? color : AppPalette.Title;
    }

    /// <summary>
    /// In transparent mode the result is the ink at the ink opacity; in opaque mode the given color
    /// comes back as it is.
    /// </summary>
    private static Color TransparentForeground(Color color, double opacity = 1.0)
    {
        return IsTransparent
            ? AppPalette.WithOpacity(TransparentInkColor, TransparentInkOpacity)
            : color;
    }

    /// <summary>
    /// Transparent mode swaps in the ink and scales the alpha by ink opacity, so base 0.28 at ink
    /// opacity 0.5 gives ink at 0.14; opaque mode keeps the color at the clamped base alpha.
    /// </summary>
    private static Color TransparentColor(Color color, double baseAlpha)
    {
        return AppPalette.WithOpacity(IsTransparent ? TransparentInkColor : color, ScaleTransparentAlpha(baseAlpha));
    }

    /// <summary>
    /// Transparent mode gives the ink at ink opacity whatever baseAlpha is; opaque mode gives the
    /// color at baseAlpha, unscaled and unclamped.
    /// </summary>
    private static Color HeaderColor(Color color, double baseAlpha)
    {
        return AppPalette.WithOpacity(
            IsTransparent ? TransparentInkColor : color,
            IsTransparent ? TransparentInkOpacity : baseAlpha);
    }

    /// <summary>
    /// The invariant culture keeps the decimal point a dot, and the format keeps at most three
    /// decimals: (255, 128, 0) at 0.11 gives "rgba(255, 128, 0, 0.11)".
    /// </summary>
    private static string CssColor(Color color, double opacity)
    {
        return string.Create(CultureInfo.InvariantCulture, $"rgba({color.R}, {color.G}, {color.B}, {opacity:0.###})");
    }
}
