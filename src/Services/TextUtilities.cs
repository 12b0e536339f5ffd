/*
 * Turns an HTML fragment into plain text. Line-break and block-end tags become newlines, all other
 * tags are removed, and entities are decoded.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace IxmeVel.Windows.Services;

public static partial class TextUtilities
{
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex HtmlTagRegex();

    [GeneratedRegex(@"<br\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreakTagRegex();

    public static string HtmlToPlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Breaks are inserted before tags are stripped so block boundaries survive:
        // "<p>A</p><p>B</p>" becomes "A\nB".
        var withBreaks = LineBreakTagRegex().Replace(html, "\n")
            .Replace("</p>", "\n", System.StringComparison.OrdinalIgnoreCase)
            .Replace("</div>", "\n", System.StringComparison.OrdinalIgnoreCase);
        // Tags are stripped before entities are decoded, so "&lt;b&gt;" ends up as literal "<b>"
        // text rather than being removed.
        return WebUtility.HtmlDecode(HtmlTagRegex().Replace(withBreaks, "")).Trim();
    }
}
