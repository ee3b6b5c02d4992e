/*
 * Opens a ticket's detail view when a ticket row is clicked. The row button's Tag carries the
 * ticket id, the detail is fetched through the service locator and stored in _detail, then the
 * named detail controls are filled in. For a closed ticket the reply panel is hidden, the closed
 * notice is shown, and the reply and close buttons are disabled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BelreLia.Controls;
using BelreLia.Hosting;
using Support;
using Support.Tickets;

namespace BelreLia.Views
{
    public partial class SupportTicketsDialog : UserControl, IOverlayPageEnter
    {
        private async void OnTicketRowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs _)
        {
            // Clicks from non-buttons, or from buttons whose Tag is not a Guid, are ignored.
            if (sender is Button b && b.Tag is Guid id)
                await OpenDetailAsync(id);
        }

        private async System.Threading.Tasks.Task OpenDetailAsync(Guid id)
        {
            var svc = ServiceLocator.TryGetService<ISupportTicketAppService>();
            // With no registered service, nothing changes and no status is shown.
            if (svc == null) return;
            // On failure the status line reports the error, the current view stays, and _detail
            // keeps its previous value.
            try { _detail = await svc.GetMyDetailAsync(id); }
            catch (Exception ex) { SetStatus("加载工单详情失败：" + Describe(ex), isError: true); return; }
            ShowView("DetailView");
            var d = _detail!;
            var title = this.FindControl<TextBlock>("DetailTitle");
            if (title != null) title.Text = $"{d.TicketNo}｜{d.Title}";
            BuildDetailMeta(d);
            var closed = d.Status == SupportTicketStatuses.Closed;
            var reply = this.FindControl<TextBox>("ReplyBox");
            // Clearing the reply box keeps text typed for a previously opened ticket out of this
            // one.
            if (reply != null) reply.Text = string.Empty;
            var rp = this.FindControl<StackPanel>("ReplyPanel");
            if (rp != null) rp.IsVisible = !closed;
            var closedBox = this.FindControl<Border>("DetailClosedBox");
            if (closedBox != null) closedBox.IsVisible = closed;
            var rb = this.FindControl<Button>("ReplyButton");
            if (rb != null) rb.IsEnabled = !closed;
            var cb = this.FindControl<Button>("CloseTicketButton");
            if (cb != null) cb.IsEnabled = !closed;
            BuildThread(d.Messages);
        }
    }
}
