/*
 * Sends pasted EPC/TID pairs to the RFID application service in one bind call and shows a
 * localized, coloured summary in the result text block. Submission stops with an error message
 * when no pairs parse or the service can't be resolved, and backend rejection reason codes are
 * mapped to localized templates.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Core.Integration;
using BelreLia.Core.Rfid;
using BelreLia.Hosting;
using Avalonia.Media;
using Labeling.Rfid;

namespace BelreLia.Views;

/// <summary>
/// Binds TIDs to EPCs in bulk: "EPC TID" pairs are pasted or typed into a batch box, one per line,
/// and submitted together; the result line reports accepted and rejected pairs.
/// </summary>
public partial class RfidTidDialog : UserControl
{
    public RfidTidDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Checks run before the button is disabled, so early returns leave it enabled; the finally
    /// block re-enables it whether the bind call succeeded or threw.
    /// </summary>
    private async void OnSubmitClick(object? sender, RoutedEventArgs e)
    {
        var result = this.FindControl<TextBlock>("ResultText");
        if (result is null)
        {
            return;
        }

        // When the parser yields no pairs, nothing is sent to the service.
        var scans = TidScanParser.Parse(this.FindControl<TextBox>("ScanInput")?.Text);
        if (scans.Count == 0)
        {
            SetMessage(result, Loc.T("Ui:RfidTidEmpty"), isError: true);
            return;
        }

        var rfid = ServiceLocator.TryGetService<IRfidAppService>();
        if (rfid is null)
        {
            SetMessage(result, Loc.T("Ui:RfidTidNoService"), isError: true);
            return;
        }

        // Disabling the clicked button blocks a second submit while the await is pending.
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }

        try
        {
            var bind = await rfid.BindTidAsync(new RfidTidBindInput
            {
                Items = scans.Select(p => new RfidTidItemInput { Epc = p.Epc, Tid = p.Tid }).ToList(),
            });

            var summary = string.Format(Loc.T("Ui:RfidTidResult"), bind.Accepted, bind.Rejected);
            if (bind.Rejections.Count > 0)
            {
                var first = bind.Rejections[0];
                // Only the first rejection is described; with three rejected pairs the summary
                // still names one EPC and its reason.
                summary += " " + Loc.T("Ui:RfidTidFirstReject") + " " + first.Epc + " / " + DescribeRejection(first);
            }

            // Error colour only when nothing was accepted and something was rejected: 0 accepted
            // and 2 rejected is an error, 2 and 1 is shown as success, and 0 and 0 is not an
            // error.
            SetMessage(result, summary, isError: bind.Accepted == 0 && bind.Rejected > 0);
        }
        catch (Exception ex)
        {
            SetMessage(result, Loc.T("Ui:RfidTidFailed") + " " + UserFacingError.Describe(ex), isError: true);
        }
        finally
        {
            if (sender is Button done)
            {
                done.IsEnabled = true;
            }
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => DialogHost.CloseDialog(this);

    /// <summary>Human-readable text for one skipped line using the backend reason code.</summary>
    private static string DescribeRejection(RfidTidRejectionDto rejection)
    {
        var key = rejection.ReasonCode switch
        {
            "InvalidHex" => "Ui:RfidTidReasonInvalidHex",
            "DuplicateEpc" => "Ui:RfidTidReasonDuplicateEpc",
            "DuplicateTid" => "Ui:RfidTidReasonDuplicateTid",
            "RecordNotFound" => "Ui:RfidTidReasonRecordNotFound",
            "TidTaken" => "Ui:RfidTidReasonTidTaken",
            _ => null,
        };
        // Unknown reason codes fall back to the backend's own Reason text.
        if (key is null)
        {
            return rejection.Reason;
        }

        var template = Loc.T(key);
        // A blank ReasonArg returns the template as is; otherwise the argument fills its
        // placeholder.
        return string.IsNullOrWhiteSpace(rejection.ReasonArg) ? template : string.Format(template, rejection.ReasonArg);
    }

    private static void SetMessage(TextBlock target, string text, bool isError)
    {
        target.Text = text;
        target.Foreground = new SolidColorBrush(Color.Parse(isError ? "#D32F2F" : "#2E7D32"));
    }
}
