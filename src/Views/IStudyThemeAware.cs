/*
 * A callback contract for views reacting to study-theme changes, plus two HTML content styles.
 */
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;
using Microsoft.Web.WebView2.Core;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace IxmeVel.Windows.Views;

public interface IStudyThemeAware
{
    void OnStudyThemeChanged();
}

public enum HtmlContentStyle
{
    Standard,
    QuestionOption
}
