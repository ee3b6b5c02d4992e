/*
 * Runs the recharge order lifecycle inside the membership dialog. A preset button creates an
 * order, cancelling closes the current one, and a refresh fetches its status and reacts to it.
 * These steps share the `_order` field, the status line and the mock-pay button. A paid order
 * stops polling, returns to browsing and reloads the dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Membership.Membership;
using Payment.Recharge;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BelreLia.Controls;
using BelreLia.Hosting;
using BelreLia.Services;
using BelreLia.Abp.Localization;
using Duende.IdentityModel.OidcClient.Browser;
using Avalonia.Threading;
using ZXing;
using ZXing.Common;
using SkiaSharp;
using Avalonia.Platform;
using Microsoft.Extensions.Options;
using BelreLia.Models;

namespace BelreLia.Views;

/// <summary>
/// Membership center: overlay with plans and the personal-center fields
/// merged in. The current order stays here, so the user can cancel it or
/// poll whether it has been paid.
/// </summary>
public partial class MembershipDialog : UserControl, IOverlayPageBack
{
    private async void OnBuyPresetClick(object? sender, RoutedEventArgs e)
    {
        // The amount comes from the button's Tag, which must be a boxed decimal; clicks while busy
        // or with any other Tag are ignored.
        if (_busy || sender is not Button button || button.Tag is not decimal amount)
            return;

        await CreateOrderAsync(new CreateRechargeOrderDto
        {
            AmountYuan = amount,
            Channel = SelectedChannelCode()
        });
    }

    private async void OnCancelOrderClick(object? sender, RoutedEventArgs e)
    {
        if (_busy || _order == null)
            return;

        // With no recharge service registered, the click does nothing and shows no status.
        var service = ServiceLocator.TryGetService<IRechargeAppService>();
        if (service == null)
            return;

        // `_busy` blocks the buy and cancel clicks until the call returns, and `finally` clears it
        // even when the call throws.
        _busy = true;
        try
        {
            var order = await service.CancelOrderAsync(_order.Id);
            _order = order;
            UpdateOrderText(order);
            // The closed order can no longer be paid, so polling stops and the mock-pay button is
            // hidden.
            StopPolling();
            var mockPay = this.FindControl<Button>("MockPayButton");
            if (mockPay != null)
                mockPay.IsVisible = false;
            SetStatus("订单 " + order.OrderNo + " 已关闭。", false);
        }
        catch (Exception ex)
        {
            SetStatus("取消订单失败：" + Describe(ex), true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OnPaidAsync(RechargeOrderDto order)
    {
        SetStatus($"支付成功：¥{order.AmountYuan:0.##}，到账 {order.Points:N0} 积分。", false);
        var mockPay = this.FindControl<Button>("MockPayButton");
        if (mockPay != null)
            mockPay.IsVisible = false;
        // Leaves the order view first, then LoadAsync reloads the dialog's data.
        ReturnToBrowse();
        await LoadAsync();
    }

    private async Task RefreshOrderAsync(Guid orderId, bool silent)
    {
        var service = ServiceLocator.TryGetService<IRechargeAppService>();
        if (service == null)
            return;

        try
        {
            var order = await service.GetOrderAsync(orderId);
            _order = order;
            UpdateOrderText(order);

            // Status strings must match exactly; any other value falls to default and polling
            // keeps running.
            switch (order.Status)
            {
                case "Paid":
                    StopPolling();
                    await OnPaidAsync(order);
                    break;
                case "Closed":
                case "Failed":
                    StopPolling();
                    var mockPay = this.FindControl<Button>("MockPayButton");
                    if (mockPay != null)
                        mockPay.IsVisible = false;
                    SetStatus("订单" + order.StatusDisplayName + "。", true);
                    break;
                default:
                    // With `silent` set, the awaiting-payment and failure messages are suppressed,
                    // while Paid, Closed and Failed still update the status.
                    if (!silent)
                        SetStatus(Loc.T("Msg:EntOrderAwaitingPayment"), false);
                    break;
            }
        }
        catch (Exception ex)
        {
            if (!silent)
                SetStatus("刷新订单失败：" + Describe(ex), true);
        }
    }
}
