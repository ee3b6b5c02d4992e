/*
 * Builds the membership page's plan cards and benefit comparison grid in code, and runs the
 * purchase flow. Each visible plan becomes a card button. Clicking a card sets _selectedPlan,
 * after which SyncPlanCardSelection restyles the cards and UpdateSelection shows the matching buy
 * button, contact hint and features. The benefit matrix is fetched from the plan service and drawn
 * cell by cell; if it is empty or the fetch fails, the plain benefits card is shown instead.
 * Purchases go through CreateOrderAsync, which holds the shared _busy flag, keeps the session and
 * order, switches to the pay panel, starts order polling and may open the payment URL.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Hosting;
using BelreLia.Models;
using Membership.Membership;
using Payment.Recharge;
using System;
using System.Linq;
using System.Threading.Tasks;

using BelreLia.Controls;
namespace BelreLia.Views;

/// <summary>会员中心页。</summary>
public partial class MembershipDialog : UserControl, IOverlayPageBack
{
    // —— 页面切入动画：先变透明再恢复可见 ——
    private static Task FadeInAsync(Control page, double fromOpacity)
        => UiMotion.RunAsync(page, 0, 0, fromOpacity, 1, SlideDurationMs);

    /// <summary>
    /// Rebuilds the plan card row from _visiblePlans with one star-sized column per plan, so every
    /// card gets an equal share of the width; for example, three plans give three equal columns. If
    /// the host grid is not in the template, the method returns early and _planCardButtons stays
    /// empty.
    /// </summary>
    private void RenderPlanCards()
    {
        // The list is cleared before the host lookup, so a stale button list never outlives the
        // cards it pointed to, even when the host is missing.
        _planCardButtons.Clear();
        if (this.FindControl<Grid>("PlanCardsHost") is not { } host)
        {
            return;
        }

        // Both the children and the column definitions are cleared, so re-rendering does not
        // append new columns after the old ones.
        host.Children.Clear();
        host.ColumnDefinitions.Clear();
        for (var i = 0; i < _visiblePlans.Count; i++)
        {
            // Declared inside the loop body, so each click handler captures its own plan rather
            // than a shared loop value.
            var plan = _visiblePlans[i];
            host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            var button = new Button { Focusable = false };
            button.Classes.Add("plan-card-button");
            button.Content = BuildPlanCardVisual(plan);
            button.Click += (_, _) =>
            {
                // A click only changes the field; the two calls that follow push the new selection
                // to the card styling and to the action area.
                _selectedPlan = plan;
                SyncPlanCardSelection();
                UpdateSelection();
            };
            Grid.SetColumn(button, i);
            host.Children.Add(button);
            _planCardButtons.Add((button, plan));
        }

        // Called after the cards are built, so a _selectedPlan kept from an earlier render is
        // marked again and the action area matches it, even before any click.
        SyncPlanCardSelection();
        UpdateSelection();
    }

    /// <summary>套餐卡：有原价时附带删除线原价栏，并加“超值”角标。</summary>
    private static Control BuildPlanCardVisual(MembershipPlanCard plan)
    {
        // 正文区（左右留内边距，保证两边对称）
        var body = new StackPanel { Margin = new Avalonia.Thickness(14, 14, 14, 12) };
        // The title, price and optional bonus stack from top to bottom; the title is trimmed with
        // an ellipsis rather than wrapped, so a long title stays on one line.
        body.Children.Add(new TextBlock
        {
            Text = plan.DurationTitle,
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            Foreground = new SolidColorBrush(Color.Parse("#4A4A4A")),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        body.Children.Add(new TextBlock { Text = plan.PriceText, Classes = { "plan-price" }, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
        if (plan.HasBonus)
        {
            body.Children.Add(new TextBlock
            {
                Text = plan.BonusText,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#8A000000")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
        }
        // 有原价：卡片底部一条原价栏。
        var barred = new DockPanel();
        // The original-price bar is built only when the plan has an original price, and its text
        // is drawn with a strikethrough.
        if (plan.HasOriginalPrice)
        {
            var originalBar = new Border
            {
                Child = new TextBlock
                {
                    Text = BelreLia.Abp.Localization.Loc.T("Member:OriginalPrice") + " " + plan.OriginalPriceText,
                    TextDecorations = TextDecorations.Strikethrough
                },
                Classes = { "plan-orig" }
            };
            DockPanel.SetDock(originalBar, Dock.Bottom);
            barred.Children.Add(originalBar);
        }
        // The body is added after the bottom-docked bar because DockPanel fills the remaining
        // space with its last child, so the body takes whatever room is left above the bar.
        barred.Children.Add(body);
        // ClipToBounds keeps the bottom bar's background inside the card's border.
        var card = new Border
        {
            Child = barred,
            Padding = new Avalonia.Thickness(0),
            ClipToBounds = true
        };
        card.Classes.Add("plan-card");

        // Plans without an original price return the bare card; only those with an original price
        // get the highlight class and the badge.
        if (!plan.HasOriginalPrice)
        {
            return card;
        }

        card.Classes.Add("highlight");
        var badge = new Border
        {
            Child = new TextBlock { Text = BelreLia.Abp.Localization.Loc.T("Member:BestValue") },
            Classes = { "plan-badge" }
        };
        // The card and the badge share one Grid cell, so the badge is drawn on top of the card;
        // its placement comes from the plan-badge style.
        var panel = new Grid();
        panel.Children.Add(card);
        panel.Children.Add(badge);
        return panel;
    }

    /// <summary>
    /// Marks the card whose plan is the same instance as _selectedPlan. Because the comparison is
    /// by reference, a plan that is equal in value but comes from a different load stays unmarked.
    /// Classes.Set both adds and removes the active class, so earlier selections are cleared.
    /// </summary>
    private void SyncPlanCardSelection()
    {
        foreach (var (button, plan) in _planCardButtons)
        {
            button.Classes.Set("active", ReferenceEquals(plan, _selectedPlan));
        }
    }

    // —— 权益对比矩阵（纵轴权益项，横轴等级，打钩打叉）——
    private async Task LoadBenefitMatrixAsync(IMembershipPlanAppService planService)
    {
        // Any exception from the service hides the matrix and restores the plain benefits view,
        // rather than showing an error.
        try
        {
            var matrix = await planService.GetBenefitMatrixAsync();
            // _benefitMatrix keeps the last matrix that loaded successfully.
            _benefitMatrix = matrix;
            RenderBenefitMatrix(matrix);
        }
        catch
        {
            HideBenefitMatrix();
        }
    }

    /// <summary>
    /// Draws a grid with one flexible benefit-name column, one 84-pixel column per tier, a header
    /// row and one row per benefit. While shown, the matrix card replaces the plain benefits title
    /// and card, which are hidden here and restored by HideBenefitMatrix.
    /// </summary>
    private void RenderBenefitMatrix(MembershipBenefitMatrixDto matrix)
    {
        var matrixCard = this.FindControl<Border>("BenefitMatrixCard");
        var matrixGrid = this.FindControl<Grid>("BenefitMatrixGrid");
        var compareTitle = this.FindControl<TextBlock>("BenefitsCompareTitle");
        // Without the card or the grid there is nothing to draw, and the current view is left as
        // it is.
        if (matrixCard is null || matrixGrid is null)
        {
            return;
        }

        // Cleared before the empty check, so an empty matrix does not leave rows from a previous
        // render inside the hidden grid.
        matrixGrid.Children.Clear();
        matrixGrid.ColumnDefinitions.Clear();
        matrixGrid.RowDefinitions.Clear();

        if (matrix.Tiers.Count == 0 || matrix.Rows.Count == 0)
        {
            HideBenefitMatrix();
            return;
        }

        matrixCard.IsVisible = true;
        if (compareTitle is not null)
        {
            compareTitle.IsVisible = true;
            compareTitle.Text = BelreLia.Abp.Localization.Loc.T("Member:BenefitsTitle");
        }
        if (this.FindControl<TextBlock>("BenefitsTitle") is { } benefitsTitle)
        {
            benefitsTitle.IsVisible = false;
        }
        if (this.FindControl<Border>("BenefitsCard") is { } benefitsCard)
        {
            benefitsCard.IsVisible = false;
        }

        // Column 0 holds the benefit names, so the tier at index i sits in grid column i + 1, and
        // 0 here means no tier matched _currentLevel and nothing is highlighted. For example,
        // tiers [Free, Pro] with a current level of "pro" give column 2 through the
        // case-insensitive match.
        var currentLevelColumn = 0;
        for (var i = 0; i < matrix.Tiers.Count; i++)
        {
            if (string.Equals(matrix.Tiers[i].LevelDisplayName, _currentLevel, StringComparison.OrdinalIgnoreCase))
            {
                currentLevelColumn = i + 1;
                break;
            }
        }

        matrixGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        foreach (var _ in matrix.Tiers)
        {
            matrixGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(84)));
        }

        matrixGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        AddMatrixCell(matrixGrid, 0, 0, BelreLia.Abp.Localization.Loc.T("Member:BenefitColumnName"),
            isHeader: true, included: true, highlight: false, alignment: HorizontalAlignment.Left);
        for (var col = 0; col < matrix.Tiers.Count; col++)
        {
            var highlight = col + 1 == currentLevelColumn;
            AddMatrixCell(matrixGrid, 0, col + 1, matrix.Tiers[col].LevelDisplayName,
                isHeader: true, included: true, highlight: highlight, alignment: HorizontalAlignment.Center);
        }

        for (var row = 0; row < matrix.Rows.Count; row++)
        {
            matrixGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var benefitRow = matrix.Rows[row];
            AddMatrixCell(matrixGrid, row + 1, 0, benefitRow.Name,
                isHeader: false, included: true, highlight: false, alignment: HorizontalAlignment.Left);

            // The loop is bounded by both the row's cell count and the tier count. A short row
            // leaves its trailing columns blank, and cells beyond the last tier are dropped.
            for (var col = 0; col < benefitRow.Cells.Count && col < matrix.Tiers.Count; col++)
            {
                var cell = benefitRow.Cells[col];
                // An included cell shows its own text if it has any, otherwise a check mark. An
                // excluded cell always shows a cross, which AddMatrixCell draws in the lighter
                // color.
                var text = cell.Included
                    ? (string.IsNullOrWhiteSpace(cell.Text) ? "✓" : cell.Text!)
                    : "✕";
                AddMatrixCell(matrixGrid, row + 1, col + 1, text,
                    isHeader: false, included: cell.Included, highlight: col + 1 == currentLevelColumn,
                    alignment: HorizontalAlignment.Center);
            }
        }
    }

    private void HideBenefitMatrix()
    {
        if (this.FindControl<Border>("BenefitMatrixCard") is { } matrixCard)
        {
            matrixCard.IsVisible = false;
        }
        if (this.FindControl<TextBlock>("BenefitsCompareTitle") is { } compareTitle)
        {
            compareTitle.IsVisible = false;
        }
        if (this.FindControl<TextBlock>("BenefitsTitle") is { } benefitsTitle)
        {
            benefitsTitle.IsVisible = true;
        }
        if (this.FindControl<Border>("BenefitsCard") is { } benefitsCard)
        {
            benefitsCard.IsVisible = true;
        }
    }

    /// <summary>
    /// Places one bordered label at the given row and column. Text is left-aligned only when Left
    /// alignment is requested, and header and highlighted cells get their own weight, text color
    /// and background, so the current tier stands out from the header down to the last row. Border
    /// lines are drawn only on the left and top and are skipped for column 0 and row 0, which gives
    /// inner cells single separators without an outer frame.
    /// </summary>
    private static void AddMatrixCell(
        Grid grid,
        int row,
        int column,
        string text,
        bool isHeader = false,
        bool included = true,
        bool highlight = false,
        HorizontalAlignment alignment = HorizontalAlignment.Center)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = alignment,
            TextAlignment = alignment == HorizontalAlignment.Left ? TextAlignment.Left : TextAlignment.Center,
            FontWeight = isHeader ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = isHeader
                ? new SolidColorBrush(Color.Parse(highlight ? "#B26A00" : "#424242"))
                : included
                    ? new SolidColorBrush(Color.Parse("#424242"))
                    : new SolidColorBrush(Color.Parse("#C9C9C9"))
        };

        // The first column gets wider horizontal padding than the tier columns (10 against 6).
        var cell = new Border
        {
            Child = label,
            Padding = new Avalonia.Thickness(column == 0 ? 10 : 6, 10),
            Background = new SolidColorBrush(Color.Parse(highlight ? (isHeader ? "#FFFFFF" : "#FFF8EC") : (isHeader ? "#F5F5F5" : "#00000000"))),
            BorderBrush = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderThickness = new Avalonia.Thickness(
                column == 0 ? 0 : 1,
                row == 0 ? 0 : 1,
                0,
                0)
        };

        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>选中变化后按标志控制按钮/提示/列表的可见性。</summary>
    private void UpdateSelection()
    {
        // A null selection hides the buy button, the contact hint and the benefits card, and
        // clears the feature text.
        var tier = _selectedPlan;

        if (this.FindControl<Button>("BuyPlanButton") is { } buyPlanButton)
        {
            buyPlanButton.IsVisible = tier?.CanBuy ?? false;
        }
        if (this.FindControl<TextBlock>("ContactSalesText") is { } contactSalesText)
        {
            contactSalesText.IsVisible = tier?.RequiresContact ?? false;
        }
        if (this.FindControl<Border>("BenefitsCard") is { } benefitsCard)
        {
            // 有套餐权益时显示该区块。
            benefitsCard.IsVisible = tier is { HasFeatures: true };
        }
        if (this.FindControl<TextBlock>("FeatureText") is { } featureText)
        {
            // Features are listed one per line, each with a check mark in front; for example, [A,
            // B] becomes "✓ A" and "✓ B" on two lines.
            featureText.Text = tier is { HasFeatures: true }
                ? string.Join("\n", tier.Plan.Features.Select(f => "✓ " + f))
                : string.Empty;
        }
        if (this.FindControl<TextBlock>("PlanEmptyText") is { } planEmptyText)
        {
            // The empty-plans hint depends on _allPlans rather than on the selection, so it shows
            // only when no plans were loaded at all.
            planEmptyText.IsVisible = _allPlans.Count == 0;
        }
    }

    // —— 购买等级 / 充值积分 ——
    private async void OnBuyPlanClick(object? sender, RoutedEventArgs e)
    {
        // _busy blocks a second order while one is being created or an app payment is running.
        if (_busy || _selectedPlan is null)
        {
            return;
        }
        await CreateOrderAsync(new CreateRechargeOrderDto
        {
            PlanId = _selectedPlan.Plan.Id,
            Channel = SelectedChannelCode()
        });
    }

    private async void OnBuyCustomClick(object? sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // If the amount control is missing or holds no value, the amount becomes 0 and is sent as
        // it is.
        var amount = this.FindControl<NumericUpDown>("CustomAmount")?.Value ?? 0m;
        await CreateOrderAsync(new CreateRechargeOrderDto { AmountYuan = amount, Channel = SelectedChannelCode() });
    }

    private async Task CreateOrderAsync(CreateRechargeOrderDto input)
    {
        // Without a registered recharge service, the method reports the error and returns before
        // touching _busy.
        if (ServiceLocator.TryGetService<IRechargeAppService>() is not { } recharge)
        {
            SetStatus(Loc.T("Msg:EntServerErrCannotPlaceOrder"), isError: true);
            return;
        }

        // _busy is set before any await and cleared in the finally block, so it is released even
        // when order creation throws.
        _busy = true;
        SetStatus(Loc.T("Msg:EntCreatingOrder"), isError: false);
        // 支付宝且原生 SDK 可用时，让服务器下发 App 支付订单串。
        input.UseAppPay = string.Equals(input.Channel, "Alipay", StringComparison.OrdinalIgnoreCase)
            && BelreLia.Hosting.ServiceLocator.TryGetService<BelreLia.Services.Payments.IAlipayAppPayer>() is not null;
        try
        {
            var session = await recharge.CreateOrderAsync(input);
            // The session and order are stored before the panel is shown because the refresh,
            // open-URL and app-pay handlers read them later.
            _session = session;
            _order = session.Order;
            ShowPayPanel(session);
            SetStatus(string.Empty, isError: false);

            // 跳转类支付自动用系统浏览器打开 payUrl。
            await TryAutoOpenPayUrlAsync(session);
        }
        catch (Exception ex)
        {
            SetStatus($"下单失败：{Describe(ex)}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Switches from the browse panel to the pay panel and picks the payment method to show. The QR
    /// box appears when the mode is QrCode and the image decodes. The redirect box appears when the
    /// mode is neither QR nor mock and a pay URL exists. The mock button appears only for the Mock
    /// channel.
    /// </summary>
    private void ShowPayPanel(PaymentSessionDto session)
    {
        var order = session.Order;
        if (this.FindControl<ScrollViewer>("BrowsePanel") is { } browsePanel)
        {
            browsePanel.IsVisible = false;
        }
        if (this.FindControl<ScrollViewer>("PayPanel") is { } payPanel)
        {
            payPanel.IsVisible = true;
            SlideInAsync(payPanel, SlideOffset);
        }
        if (this.FindControl<TextBlock>("PayTitle") is { } title)
        {
            title.Text = order.OrderType == "Membership"
                ? "请完成会员购买支付"
                : "请完成积分充值支付";
        }

        var useQr = string.Equals(session.Mode, "QrCode", StringComparison.OrdinalIgnoreCase);
        var isMock = string.Equals(order.Channel, "Mock", StringComparison.OrdinalIgnoreCase);
        // If the QR data URL cannot be decoded, qrBitmap is null and the QR box stays hidden; the
        // redirect box stays hidden as well because useQr is still true.
        var qrBitmap = useQr ? DecodeDataUrl(session.QrCodeImage) : null;
        if (this.FindControl<Border>("QrBox") is { } qrBox)
        {
            qrBox.IsVisible = qrBitmap is not null;
        }
        if (this.FindControl<Image>("QrImage") is { } qrImage)
        {
            qrImage.Source = qrBitmap;
        }
        if (this.FindControl<TextBlock>("QrHint") is { } qrHint)
        {
            qrHint.Text = "请使用「" + order.ChannelDisplayName + "」扫码支付";
        }

        var showRedirect = !useQr && !isMock && !string.IsNullOrWhiteSpace(session.PayUrl);
        if (this.FindControl<StackPanel>("RedirectBox") is { } redirect)
        {
            redirect.IsVisible = showRedirect;
        }
        if (this.FindControl<Button>("MockPayButton") is { } mockBtn)
        {
            mockBtn.IsVisible = isMock;
        }

        UpdateOrderText(order);
        // Polling starts as soon as the panel is shown and replaces any timer left from a previous
        // order.
        StartPolling(order.Id);
    }

    private void UpdateOrderText(RechargeOrderDto order)
    {
        if (this.FindControl<TextBlock>("OrderNoText") is { } no)
        {
            no.Text = "订单号：" + order.OrderNo;
        }
        if (this.FindControl<TextBlock>("OrderSubjectText") is { } subject)
        {
            subject.Text = "商品：" + order.Subject;
        }
        if (this.FindControl<TextBlock>("OrderAmountText") is { } amt)
        {
            amt.Text = $"金额：¥{order.AmountYuan:0.##}（到账 {order.Points:N0} 积分）";
        }
        if (this.FindControl<TextBlock>("OrderStatusText") is { } status)
        {
            status.Text = "状态：" + order.StatusDisplayName;
        }
    }

    /// <summary>
    /// StopPolling runs first, so only one timer ever exists, and each tick silently refreshes this
    /// order at PollInterval.
    /// </summary>
    private void StartPolling(Guid orderId)
    {
        StopPolling();
        _pollTimer = new DispatcherTimer { Interval = PollInterval };
        _pollTimer.Tick += async (_, _) => await RefreshOrderAsync(orderId, silent: true);
        _pollTimer.Start();
    }

    private void StopPolling()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
    }

    /// <summary>
    /// Unlike timer ticks, a manual refresh is not silent; without a current order the click does
    /// nothing.
    /// </summary>
    private async void OnRefreshOrderClick(object? sender, RoutedEventArgs e)
    {
        if (_order is null)
        {
            return;
        }
        await RefreshOrderAsync(_order.Id, silent: false);
    }

    // —— 跳转类支付：自动唤起浏览器打开 payUrl ——

    private async Task TryAutoOpenPayUrlAsync(PaymentSessionDto session)
    {
        // Browser builds skip the launcher path entirely.
        if (OperatingSystem.IsBrowser())
        {
            return;
        }
        // 只有跳转（Redirect）类支付需要浏览器；扫码(QrCode) / 模拟(Mock) 不走这里。
        if (!string.Equals(session.Mode, "Redirect", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (string.Equals(session.Order.Channel, "Mock", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var payUrl = session.PayUrl;
        // Only absolute http or https URLs are opened, so other schemes in the session's URL are
        // never passed to the launcher.
        if (string.IsNullOrWhiteSpace(payUrl)
            || !Uri.TryCreate(payUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is null)
        {
            return;
        }
        try
        {
            // LaunchUriAsync returns false when the browser could not be opened, and that result
            // is shown as an error pointing to the manual button.
            var ok = await launcher.LaunchUriAsync(uri);
            SetStatus(ok ? "已在浏览器打开支付页面，支付完成后会自动到账。" : "未能自动打开浏览器，请点击「打开支付页面」。",
                isError: !ok);
        }
        catch (Exception ex)
        {
            SetStatus($"自动打开支付页面失败：{ex.Message}，请点击「打开支付页面」。", isError: true);
        }
    }

    private async void OnOpenPayUrlClick(object? sender, RoutedEventArgs e)
    {
        // In App mode, the same PayUrl value is handed to the native payer as its order string
        // instead of being opened as a web address.
        var payUrl = _session?.PayUrl;
        if (string.IsNullOrWhiteSpace(payUrl))
        {
            return;
        }

        // App 模式：用支付宝原生 SDK 唤起
        if (string.Equals(_session?.Mode, "App", StringComparison.OrdinalIgnoreCase)
            && BelreLia.Hosting.ServiceLocator.TryGetService<BelreLia.Services.Payments.IAlipayAppPayer>() is { } payer)
        {
            await PayWithAlipayAppAsync(payer, payUrl);
            return;
        }

        // Otherwise the URL is opened in the system browser; a malformed URL makes the Uri
        // constructor throw, and the catch below turns that into a status message.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is null)
        {
            SetStatus(Loc.T("Msg:EntCannotOpenExternalBrowser"), isError: true);
            return;
        }
        try
        {
            await launcher.LaunchUriAsync(new Uri(payUrl));
        }
        catch (Exception ex)
        {
            SetStatus($"打开支付页面失败：{ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Shares the _busy flag with order creation, so an app payment cannot start while an order is
    /// being created or another payment is running.
    /// </summary>
    private async Task PayWithAlipayAppAsync(BelreLia.Services.Payments.IAlipayAppPayer payer, string orderInfo)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        SetStatus("正在唤起支付宝…", isError: false);
        try
        {
            // No cancellation token is passed, so the call runs until the payer returns.
            var result = await payer.PayAsync(orderInfo, default);
            if (result.IsSuccess)
            {
                SetStatus("支付宝返回支付成功，正在确认到账…", isError: false);
                // Success reported by the payer only triggers a non-silent order refresh; whether
                // the payment has arrived is decided by the server's order status.
                if (_order is not null)
                {
                    // 以服务器查询为准确认到账
                    await RefreshOrderAsync(_order.Id, silent: false);
                }
            }
            else if (result.IsCanceled)
            {
                SetStatus("已取消支付。", isError: false);
            }
            else
            {
                // Memo is shown when present, with Status as the fallback.
                SetStatus($"支付未完成：{result.Memo ?? result.Status}", isError: true);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"唤起支付宝失败：{ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }
}
