/*
 * Runs the payment-page side of the membership dialog: a mock payment for the current order, the
 * return to the plan list, reading the chosen channel, turning a base64 data URL into a bitmap,
 * and showing status text. It shares `_busy` and `_order` with the rest of the dialog, and `_busy`
 * blocks a second payment while one is running.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Hosting;
using BelreLia.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using Payment.Recharge;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Http.Client;

namespace BelreLia.Views;

// 会员 / 充值弹窗：套餐浏览页 + 扫码支付页。
public partial class MembershipDialog : UserControl, IOverlayPageBack
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private async void OnMockPayClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Nothing happens while another action is busy or before an order exists.
        if (_busy || _order == null) return;
        var svc = ServiceLocator.TryGetService<IRechargeAppService>();
        if (svc == null) return;
        _busy = true;
        SetStatus(Loc.T("Msg:EntSimulatingPayment"));
        try
        {
            var paid = await svc.MockPayAsync(_order.Id);
            _order = paid;
            UpdateOrderText(paid);
            // Polling stops because the returned order is already paid.
            StopPolling();
            await OnPaidAsync(paid);
        }
        catch (Exception ex)
        {
            SetStatus("模拟支付失败：" + Describe(ex), true);
        }
        finally
        {
            // The flag is cleared even after a failure, so the user can try again.
            _busy = false;
        }
    }

    private void OnBackToBrowseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ReturnToBrowse();

    private void ReturnToBrowse()
    {
        StopPolling();
        var browse = this.FindControl<ScrollViewer>("BrowsePanel");
        if (browse != null) browse.IsVisible = true;
        var pay = this.FindControl<ScrollViewer>("PayPanel");
        // The pay panel slides out only if it is showing; the browse panel is already visible
        // underneath it.
        if (pay != null && pay.IsVisible) _ = SlideOutAsync(pay, SlideOffset);
    }

    // —— 工具 ——
    // Pay 选中的支付渠道：积分购卡页用「购卡支付方式」下拉，会员页用「充值渠道」下拉。
    private string SelectedChannelCode()
    {
        var credits = this.FindControl<StackPanel>("CreditsArea");
        // The credits purchase area, when visible, has its own channel combo.
        var combo = this.FindControl<ComboBox>(credits != null && credits.IsVisible ? "CreditsChannelCombo" : "ChannelCombo");
        // With no combo or no selection, the code falls back to "Mock".
        return (combo?.SelectedItem as PaymentChannelOption)?.Code ?? "Mock";
    }
    private static Bitmap? DecodeDataUrl(string dataUrl)
    {
        if (string.IsNullOrWhiteSpace(dataUrl)) return null;
        var i = dataUrl.IndexOf(',');
        // For "data:image/png;base64,XYZ", this keeps "XYZ"; without a comma the whole string is
        // treated as base64.
        var b64 = i >= 0 ? dataUrl[(i + 1)..] : dataUrl;
        // Bad base64 or unreadable image data gives null instead of throwing.
        try { return new Bitmap(new MemoryStream(Convert.FromBase64String(b64))); } catch { return null; }
    }

    private void SetStatus(string text, bool isError = false)
    {
        var sb = this.FindControl<TextBlock>("StatusText");
        if (sb == null) return;
        sb.Text = text ?? string.Empty;
        sb.Foreground = new SolidColorBrush(Color.Parse(isError ? "#C62828" : "#1B7F3B"));
    }

    private static string Describe(Exception ex) => ex switch
    {
        BusinessException b => b.Message,
        AbpRemoteCallException r => r.Error?.Message ?? r.Message,
        _ => ex.Message
    };
}
