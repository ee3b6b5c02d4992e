/*
 * Runs a label compliance check and shows the results. It collects the elements and page size from
 * _vm, reads UDI data from the first DataMatrix barcode, and builds GHS settings from the volume
 * box, the H and P boxes and the signal combo. It passes these to ComplianceChecker.CheckAll and
 * lists the findings in the results panel. It then builds a ComplianceCheckInput from the same
 * data and starts CacheComplianceLogAsync. Last, it adds a report button whose handler prefers a
 * service-side check over the local findings and also stores _lastComplianceLogId and
 * _lastCompliancePassed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelreLia.Hosting;
using BelreLia.Models;
using BelreLia.Abp.Localization;
using BelreLia.Core.Compliance;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BelreLia.Views;

public partial class PreviewDialog : UserControl
{
    private async Task CheckComplianceAsync(TextBox volumeBox, TextBox hBox, TextBox pBox, StackPanel results, ComboBox signalCombo)
    {
        // ToList fixes which elements this run sees, so later changes to _vm.Elements do not alter
        // the collection passed to the checker.
        var elements = _vm.Elements.ToList();
        var wMm = _vm.PageWidthMm; var hMm = _vm.PageHeightMm;
        // Only the first barcode whose symbology contains "DataMatrix", in any letter case, is
        // used. With none, gs stays null and udi gets no data.
        var barcode = elements.OfType<BarcodeElement>().FirstOrDefault(b => b.Symbology.Contains("DataMatrix", StringComparison.OrdinalIgnoreCase));
        var gs = barcode == null ? null : Gs1ElementString.Parse(barcode.DisplayValue);
        var udi = new UdiSettings();
        if (gs != null)
            foreach (var (ai, val) in gs.Data)
                udi.Data.Add((ai, val));
        // The volume falls back to 1 when the text does not parse or is not positive. For example,
        // "abc" and "0" both give 1, while "2.5" gives 2.5.
        var volume = double.TryParse(volumeBox.Text, out var lit) && lit > 0 ? lit : 1;
        var ghs = new GhsSettings { VolumeLiters = volume };
        foreach (var h in GhsCodeExtractor.ExtractH(hBox.Text)) ghs.HCodes.Add(h);
        foreach (var p in GhsCodeExtractor.ExtractP(pBox.Text)) ghs.PCodes.Add(p);
        // Each H code is looked up for its pictogram, and misses are dropped. Distinct keeps a
        // pictogram shared by two H codes from being added twice.
        foreach (var pict in ghs.HCodes.Select(c => GhsStatements.Find(c)?.Pictogram).Where(p => p != null).Distinct()) ghs.Pictograms.Add(pict!);
        // Index 0, or -1 when nothing is selected, falls to the default arm and infers the word
        // from the H codes.
        ghs.SignalWord = signalCombo.SelectedIndex switch
        {
            1 => "Danger",
            2 => "Warning",
            3 => "None",
            _ => GhsCodeExtractor.InferSignalWord(ghs.HCodes)
        };
        var gmp = new GmpSettings { IsTemplateSealed = false };
        var ctx = new ComplianceContext { Elements = elements, WidthMm = wMm, HeightMm = hMm, Udi = udi, Ghs = ghs, Gmp = gmp };
        var all = ComplianceChecker.CheckAll(ctx);
        // Clearing first means each run replaces the earlier findings, button and hint instead of
        // stacking below them.
        results.Children.Clear();
        if (barcode == null)
            results.Children.Add(Label("标签里没有 DataMatrix，UDI 按「缺载体」处理。"));
        if (gs?.Ambiguous == true)
            results.Children.Add(Label(gs.Note ?? "UDI 内容缺少 FNC1 分隔符，解析可能被截断。"));
        results.Children.Add(new TextBlock { Text = $"共 {all.Count} 条（Error {all.Count(x => x.Severity == ComplianceSeverity.Error)} / Warn {all.Count(x => x.Severity == ComplianceSeverity.Warn)} / Info {all.Count(x => x.Severity == ComplianceSeverity.Info)}）", FontSize = 12, FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
        // Findings are ordered by the descending numeric value of Severity. Any severity other
        // than Error or Warn gets the last brush.
        foreach (var v in all.OrderByDescending(x => x.Severity))
        {
            results.Children.Add(new TextBlock
            {
                Text = $"{v.Code}　{v.Message}",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Avalonia.Media.Brush.Parse(v.Severity switch
                {
                    ComplianceSeverity.Error => "#C62828",
                    ComplianceSeverity.Warn => "#EF6C00",
                    _ => "#1565C0"
                })
            });
        }
        // This message follows the summary line, which then reads a total of 0.
        if (all.Count == 0)
            results.Children.Add(Label("未发现问题。"));

        // Each Has* flag is true unless the local run raised that code. For example, a "UDI-HRI"
        // finding makes HasHriText false.
        var checkInput = new Labeling.Compliance.ComplianceCheckInput
        {
            Standard = "All",
            WidthMm = wMm,
            HeightMm = hMm,
            VolumeLiters = ghs.VolumeLiters,
            SignalWord = ghs.SignalWord,
            HCodes = ghs.HCodes.ToList(),
            PCodes = ghs.PCodes.ToList(),
            Pictograms = ghs.Pictograms.ToList(),
            RequireEmergencyPhone = ghs.RequireEmergencyPhone,
            HasEmergencyPhoneText = !all.Any(v => v.Code == "GHS-PHONE"),
            UdiData = udi.Data.Select(d => new Labeling.Compliance.ComplianceUdiItem { Ai = d.Ai, Value = d.Value }).ToList(),
            RequireHri = udi.RequireHri,
            HasHriText = !all.Any(v => v.Code == "UDI-HRI"),
            RequireDataMatrix = udi.RequireDataMatrix,
            HasDataMatrixSymbol = !all.Any(v => v.Code == "UDI-SYMBOL"),
            HasBatchField = !all.Any(v => v.Code == "GMP-BATCH"),
            HasExpiryField = !all.Any(v => v.Code == "GMP-EXPIRY")
        };
        // The returned task is discarded, so the findings stay on screen without waiting for the
        // cache call to finish.
        _ = CacheComplianceLogAsync(checkInput);

        // The hint stays hidden until a report attempt fails or is refused.
        var reportHint = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#49454F"),
            IsVisible = false
        };
        var cmd = new Button
        {
            Content = Loc.T("Preview:ComplianceReport"),
            Classes = { "mud-btn-outlined" },
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        // The handler captures this run's findings, check input and the three texts they came
        // from, so edits made after the check stay out of this report.
        var (volumeText, hText, pText) = (volumeBox.Text ?? "", hBox.Text ?? "", pBox.Text ?? "");
        cmd.Click += async (_, _) =>
        {

            try
            {
                // Without a report service, no report can be issued, so the handler shows the
                // failure hint and returns.
                var reportApp = ServiceLocator.TryGetService<Labeling.Compliance.IComplianceReportAppService>();
                if (reportApp == null)
                {
                    reportHint.Text = Loc.T("Preview:ComplianceReportCheckFailed");
                    reportHint.IsVisible = true;
                    return;
                }

                // The local findings are the default items, with each Severity written as its enum
                // name.
                var items = all.Select(v => new Labeling.Compliance.ComplianceReportItem
                {
                    Severity = v.Severity.ToString(),
                    Code = v.Code,
                    Message = v.Message
                }).ToList();
                // When the compliance service succeeds, its violations replace the local items,
                // and its log id and pass flag are kept in the dialog's fields. Any exception
                // leaves the local items in place.
                var complianceApp = ServiceLocator.TryGetService<Labeling.Compliance.IComplianceAppService>();
                if (complianceApp != null)
                {
                    try
                    {
                        var checkResult = await complianceApp.CheckAsync(checkInput);
                        _lastComplianceLogId = checkResult.LogId;
                        _lastCompliancePassed = checkResult.Passed;
                        items = checkResult.Violations.Select(v => new Labeling.Compliance.ComplianceReportItem
                        {
                            Severity = v.Severity,
                            Code = v.Code,
                            Message = v.Message
                        }).ToList();
                    }
                    catch { /* fallback to local check result */ }
                }

                // The report carries the raw text captured at check time, not the current box
                // contents.
                var input = new Labeling.Compliance.IssueComplianceReportInput
                {
                    WidthMm = wMm,
                    HeightMm = hMm,
                    Volume = volumeText,
                    HCodes = hText,
                    PCodes = pText,
                    Items = items
                };
                // A failure in IssueAsync or SaveComplianceReportAsync is caught below, and the
                // user sees it only as the hint.
                var report = await reportApp.IssueAsync(input);
                await SaveComplianceReportAsync(report.FileName, report.Content);
            }
            catch (Volo.Abp.Http.Client.AbpRemoteCallException ex) when (ex.Error?.Code == "Membership:MemberLevelRequired")
            {
                reportHint.Text = Loc.T("Preview:ComplianceReportLocked");
                reportHint.IsVisible = true;
            }
            catch
            {
                reportHint.Text = Loc.T("Preview:ComplianceReportCheckFailed");
                reportHint.IsVisible = true;
            }
        };

        // The button and hint go after the findings, so they always come last in the panel.
        results.Children.Add(cmd);
        results.Children.Add(reportHint);
    }
}
