/*
 * A WPF button that exports the current question list to a PDF file at a path the user picks. A
 * click does nothing until both `Store` and `Model` are set and the list holds at least one
 * question that is not a section intro. After the save dialog, the click disables the button and
 * relabels it, then awaits `PdfExportQuota.ExportAsync`. A message box reports success, or failure
 * with the exception text, and the `finally` block restores the label and re-enables the button.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Services;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace IxmeVel.Windows.Views;

/// <summary>把当前题目列表导出为 PDF（用户自选保存位置）。</summary>
public sealed class PdfExportButton : Button
{
    public SessionStore? Store { get; set; }

    public QuestionModel? Model { get; set; }

    /// <summary>PDF 文件名的标题部分。</summary>
    public string ExportTitle { get; set; } = "练习题";

    public PdfExportButton()
    {
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 12;
        FontWeight = FontWeights.SemiBold;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(8, 0, 8, 0);
        Height = 32;
        Cursor = Cursors.Hand;
        SetResourceReference(ForegroundProperty, "PrimaryBrush");
        Content = "导出 PDF";
        ToolTip = "导出当前列表的题目、答案与解析，每日最多 150 题";
        Click += OnExportClick;
    }

    async void OnExportClick(object? sender, RoutedEventArgs args)
    {
        if (Store == null ||
            Model == null ||
            Model.QuestionList.Where(question => !question.IsSectionIntro).Take(1).Count() == 0)
        {
            return;
        }

        var owner = Window.GetWindow(this);
        var dialog = new SaveFileDialog
        {
            Title = "导出练习 PDF",
            Filter = "PDF 文件 (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = QuestionPdfExporter.FileName(ExportTitle),
            AddExtension = true,
        };
        // `ShowDialog` returns `bool?`, so a closed or cancelled dialog (`null` or `false`) ends
        // the click without exporting.
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }

        // Disabling the button stops a second click from starting another export while this one is
        // awaited.
        IsEnabled = false;
        Content = "正在导出…";
        try
        {
            await PdfExportQuota.ExportAsync(Store, Model, ExportTitle, dialog.FileName);
            MessageBox.Show(owner, "导出成功", "导出 PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "导出失败：" + ex.Message, "导出 PDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Content = "导出 PDF";
            IsEnabled = true;
        }
    }
}
