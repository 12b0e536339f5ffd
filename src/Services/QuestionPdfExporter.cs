/*
 * Exports a QuestionModel as a PDF paper. The questions come first, numbered from 1, and a second
 * part lists each answer and analysis. BuildHtml produces one self-contained HTML document.
 * ExportAsync writes that document to a temp file, loads it into a WebView2 hosted by a hidden
 * off-screen WPF window, and waits until fonts and images are ready. It then prints to a temporary
 * PDF beside the target and moves that file into place. Because it creates a WPF window,
 * ExportAsync has to run on a UI (STA) thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using IxmeVel.Windows.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace IxmeVel.Windows.Services;

public static class QuestionPdfExporter
{
    public static string FileName(string title)
    {
        // Each character invalid in a file name becomes '_', so "A/B" becomes "A_B".
        var safeTitle = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // The timestamp uses local time to the second, so two exports of one title within the same
        // second get the same name.
        return $"{safeTitle}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.pdf";
    }

    public static string BuildHtml(QuestionModel model, string title)
    {
        // Section intros are dropped, so numbering and the answer list count only real questions.
        var questions = model.QuestionList.Where(question => !question.IsSectionIntro).ToList();
        var paper = new StringBuilder(@"<!doctype html><html><head><meta charset='utf-8'><style>");
        // The @page margins of 24mm, 16mm and 18mm match the inch margins set in ExportAsync; for
        // example 24 / 25.4 ≈ 0.9449.
        paper.Append(@"@page{size:A4;margin:24mm 16mm 18mm}body{font-family:'Microsoft YaHei','SimSun',sans-serif;color:#222;font-size:12pt;line-height:1.75}h1{text-align:center;font-size:20pt;margin:0 0 24px}h2{font-size:12pt;margin:0 0 8px}.question{margin:0 0 24px}.question-prefix{font-family:inherit;font-size:inherit;font-weight:700}.question-source{font-family:inherit;font-size:inherit;font-weight:400;color:#aaa}.options{margin-top:10px;padding-left:18px}.option{margin:4px 0;break-inside:avoid}img{display:block;width:100%!important;max-width:100%!important;height:auto!important;max-height:none!important;object-fit:contain;break-inside:avoid;margin:8px auto}table{max-width:100%;border-collapse:collapse}p{margin:6px 0}.answers{break-before:page}.material{margin-bottom:12px}h2{break-after:avoid}footer{display:none}");
        // The header is fixed at -13mm, which places it in the top page margin on every printed
        // page. The watermark sits behind main through a near-transparent colour and a lower
        // z-index.
        paper.Append(@".pdf-header{position:fixed;top:-13mm;right:0;font-size:9pt;color:#777;line-height:1.4}.pdf-watermark{position:fixed;left:50%;top:50%;transform:translate(-50%,-50%) rotate(-45deg);white-space:nowrap;font-size:64pt;font-weight:700;color:rgba(0,0,0,.045);pointer-events:none;z-index:0}main{position:relative;z-index:1}.pdf-header,.pdf-watermark{-webkit-print-color-adjust:exact;print-color-adjust:exact}</style></head><body><header class='pdf-header'>码上成公</header><div class='pdf-watermark' aria-hidden='true'>码上成公</div><main>");
        // The title is HTML-encoded, while material, question, option and analysis content below
        // is appended as markup.
        paper.Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>");

        for (var i = 0; i < questions.Count; i++)
        {
            var question = questions[i];
            paper.Append("<section class='question'>");
            // The material is matched by Id for every question, so each question sharing one
            // material prints it again.
            var material = model.MaterialsList.FirstOrDefault(item => item.Id == question.MaterialsId);
            if (material != null) paper.Append("<div class='material'><strong>").Append(WebUtility.HtmlEncode(TextUtilities.HtmlToPlainText(material.Title))).Append("</strong>").Append(material.Context).Append("</div>");
            // The pattern matches leading whitespace and any run of opening p or div tags. This
            // lets the number go inside the first paragraph: "<p>Text" becomes
            // "<p><span…>1.</span>Text". The match can be empty, so plain text gets the prefix at
            // index 0.
            var openingBlock = Regex.Match(question.Context, @"\A\s*(?:(?:<(?:p|div)\b[^>]*>)\s*)*", RegexOptions.IgnoreCase);
            var prefix = $"<span class='question-prefix'>{i + 1}.</span>";
            var source = string.IsNullOrWhiteSpace(question.QuestionFrom) ? "" : "<div class='question-source'>来源：" + WebUtility.HtmlEncode(TextUtilities.HtmlToPlainText(question.QuestionFrom)) + "</div>";
            paper.Append(question.Context.Insert(openingBlock.Length, prefix)).Append(source).Append("<div class='options'>");
            // Option letters follow the index: 0 becomes A, 2 becomes C.
            for (var option = 0; option < question.QuestionOptions.Count; option++) paper.Append($"<div class='option'>{(char)('A' + option)}. ").Append(question.QuestionOptions[option]).Append("</div>");
            paper.Append("</div></section>");
        }

        // The answers section starts on a new page because of its break-before rule.
        paper.Append("<section class='answers'><h1>答案与解析</h1>");
        for (var i = 0; i < questions.Count; i++)
        {
            var question = questions[i];
            // A blank answer or analysis is replaced by placeholder text. The answer is encoded,
            // while the analysis is inserted as markup.
            paper.Append($"<section class='question'><h2>{i + 1}.【答案】").Append(WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(question.Answer) ? "暂无答案" : question.Answer)).Append("</h2><strong>【解析】</strong>").Append(string.IsNullOrWhiteSpace(question.Analysis) ? "<p>暂无解析</p>" : question.Analysis).Append("</section>");
        }
        return paper.Append("</section></main></body></html>").ToString();
    }

    public static async Task ExportAsync(QuestionModel model, string title, string path)
    {
        using var browser = new WebView2();
        // The window is shown so the control has a window to render in. At -32000, with no taskbar
        // entry and no activation, it stays out of sight and does not take focus.
        var host = new Window
        {
            Width = 800,
            Height = 600,
            Left = -32000,
            Top = -32000,
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStyle = WindowStyle.None,
            Content = browser
        };
        // The temporary PDF sits in the target directory so File.Move stays on the same volume. A
        // failed print leaves any existing target untouched.
        var temporaryPdf = Path.Combine(Path.GetDirectoryName(path)!, $".{Guid.NewGuid():N}.pdf");
        var htmlPath = Path.Combine(Path.GetTempPath(), $"practice-{Guid.NewGuid():N}.html");
        try
        {
            await File.WriteAllTextAsync(htmlPath, BuildHtml(model, title), Encoding.UTF8);
            host.Show();
            await browser.EnsureCoreWebView2Async();
            browser.CoreWebView2.Settings.IsScriptEnabled = false;
            browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the NavigationCompleted handler.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before Navigate, so the completion event cannot be missed.
            browser.CoreWebView2.NavigationCompleted += (_, e) => { if (e.IsSuccess) loaded.TrySetResult(true); else loaded.TrySetException(new IOException("PDF 内容加载失败：" + e.WebErrorStatus)); };
            browser.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
            // WaitAsync throws a TimeoutException if navigation has not finished within 60
            // seconds.
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(60));
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // ExecuteScriptAsync returns its result as JSON text, hence the comparison with the
            // string "true". The check repeats every 100 ms until the 30-second deadline.
            while (await browser.CoreWebView2.ExecuteScriptAsync("document.fonts.status === 'loaded' && Array.from(document.images).every(i=>i.complete)") != "true")
            {
                if (DateTime.UtcNow >= deadline) throw new IOException("图片或字体加载超时，请重试。");
                await Task.Delay(100);
            }
            // An image with naturalWidth 0 failed to decode or load, so the export stops rather
            // than print empty boxes.
            if (await browser.CoreWebView2.ExecuteScriptAsync("Array.from(document.images).some(i=>i.naturalWidth===0)") == "true") throw new IOException("部分题目图片加载失败，请检查网络后重试。");
            // Print settings are in inches: 8.2677 × 11.6929 is A4, 210 × 297 mm.
            var settings = browser.CoreWebView2.Environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.PageWidth = 8.2677;
            settings.PageHeight = 11.6929;
            settings.MarginTop = 0.9449;
            settings.MarginBottom = 0.7087;
            settings.MarginLeft = settings.MarginRight = 0.6299;
            if (!await browser.CoreWebView2.PrintToPdfAsync(temporaryPdf, settings)) throw new IOException("PDF 生成失败，请重试。");
            File.Move(temporaryPdf, path, overwrite: true);
        }
        finally
        {
            // Runs on success and failure alike. After a successful move the temporary PDF is
            // gone, so only the HTML file still needs deleting.
            host.Close();
            if (File.Exists(temporaryPdf)) File.Delete(temporaryPdf);
            if (File.Exists(htmlPath)) File.Delete(htmlPath);
        }
    }
}
