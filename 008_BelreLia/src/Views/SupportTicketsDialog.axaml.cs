/*
 * Renders a support ticket's details and message thread, and handles the new, submit, reply, close
 * and back commands against an ISupportTicketAppService fetched from ServiceLocator. Three named
 * views (list, compose, detail) share one dialog, and ShowView makes exactly one of them visible.
 * A single StatusText line reports progress and errors for every command. The async handlers share
 * a _busy flag so only one request runs at a time, and the reply and close commands act on the
 * ticket held in _detail. Exceptions become user-facing text through Describe.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelreLia.Abp.Localization;
using BelreLia.Controls;
using BelreLia.Hosting;
using BelreLia.Models;
using Support.Tickets;
using Volo.Abp;
using Volo.Abp.Http.Client;

namespace BelreLia.Views
{
    public partial class SupportTicketsDialog : UserControl, IOverlayPageEnter
    {
        /// <summary>
        /// Static brushes are shared by every instance of the dialog. The eight-digit value on
        /// TextSecondary is parsed alpha-first, which gives a translucent black.
        /// </summary>
        private static readonly IBrush TextPrimary = new SolidColorBrush(Color.Parse("#424242"));
        private static readonly IBrush TextSecondary = new SolidColorBrush(Color.Parse("#8A000000"));
        private static readonly IBrush TextMuted = new SolidColorBrush(Color.Parse("#666666"));
        /// <summary>
        /// BuildThread uses these two backgrounds to tell support replies apart from the user's own
        /// messages.
        /// </summary>
        private static readonly IBrush AdminBubble = new SolidColorBrush(Color.Parse("#E8F0FE"));
        private static readonly IBrush UserBubble = new SolidColorBrush(Color.Parse("#F5F5F5"));

        private static readonly string[] ChipColorClasses = ["st-chip-primary", "st-chip-warning", "st-chip-info", "st-chip-success", "st-chip-dark", "st-chip-default"];

        /// <summary>
        /// Clears the panel before refilling it, so calling this again after a refresh replaces the
        /// entries instead of appending duplicates. If the panel cannot be found, it returns
        /// without doing anything. Both timestamps are converted to local time and formatted to the
        /// minute.
        /// </summary>
        private void BuildDetailMeta(SupportTicketDetailDto detail)
        {
            var panel = this.FindControl<WrapPanel>("DetailMetaPanel");
            if (panel is null) return;
            panel.Children.Clear();
            panel.Children.Add(MetaItem("工单号", detail.TicketNo));
            panel.Children.Add(MetaItem(Loc.T("Ticket:Category"), detail.CategoryDisplayName));
            panel.Children.Add(MetaItem(Loc.T("Ticket:Priority"), detail.PriorityDisplayName));
            panel.Children.Add(MetaChip(Loc.T("Ent:Status"), detail.Status, detail.StatusDisplayName));
            panel.Children.Add(MetaItem("提交时间", detail.CreationTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
            panel.Children.Add(MetaItem("最后活动", detail.LastActivityTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        }

        /// <summary>
        /// Stacks a small secondary caption above a larger primary value. The 24-unit right margin
        /// spaces the items apart inside the WrapPanel.
        /// </summary>
        private static Control MetaItem(string caption, string value)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 24, 6) };
            stack.Children.Add(new TextBlock { Text = caption, FontSize = 12, Foreground = TextSecondary });
            stack.Children.Add(new TextBlock { Text = value, FontSize = 14, Foreground = TextPrimary, Margin = new Thickness(0, 2, 0, 0) });
            return stack;
        }

        /// <summary>
        /// Uses the same caption layout as MetaItem, but shows the value as a status chip. Left
        /// alignment keeps the chip at its natural width instead of stretching it across the stack.
        /// </summary>
        private static Control MetaChip(string caption, int status, string text)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 24, 6) };
            stack.Children.Add(new TextBlock { Text = caption, FontSize = 12, Foreground = TextSecondary });
            var chip = BuildStatusChip(status, text);
            chip.Margin = new Thickness(0, 4, 0, 0);
            chip.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(chip);
            return stack;
        }

        /// <summary>
        /// Rebuilds the whole thread from scratch, one bubble per message, in the order the list
        /// supplies.
        /// </summary>
        private void BuildThread(IReadOnlyList<SupportTicketMessageDto> messages)
        {
            var panel = this.FindControl<StackPanel>("ThreadPanel");
            if (panel is null) return;
            panel.Children.Clear();

            foreach (var msg in messages)
            {
                // Anything not from an admin counts as the user's own message, so it gets the user
                // background, right alignment and the "me" caption.
                bool mine = !msg.IsFromAdmin; // 工单正文（User）视为「我」靠右，客服回复靠左
                var bubble = new Border
                {
                    Background = mine ? UserBubble : AdminBubble,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10),
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                };
                var inner = new StackPanel { Spacing = 4 };
                inner.Children.Add(new TextBlock
                {
                    Text = mine ? $"我 · {msg.CreationTime.ToLocalTime():yyyy-MM-dd HH:mm}" : $"客服 · {msg.CreationTime.ToLocalTime():yyyy-MM-dd HH:mm}",
                    FontSize = 12,
                    Foreground = TextSecondary,
                });
                inner.Children.Add(new TextBlock
                {
                    Text = msg.Content,
                    FontSize = 14,
                    Foreground = TextPrimary,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
                bubble.Child = inner;
                panel.Children.Add(bubble);
            }

            // The scroll is posted at Background priority so it runs after layout has measured the
            // new bubbles. Scrolling immediately would use the old Extent and stop short of the
            // latest message.
            var scroll = this.FindControl<ScrollViewer>("ThreadScroll");
            if (scroll is not null)
                Dispatcher.UIThread.Post(() => scroll.Offset = new Vector(0, scroll.Extent.Height), DispatcherPriority.Background);
        }

        // ----- 命令 -----

        private void OnNewClick(object? sender, RoutedEventArgs e)
        {
            // The pattern blocks composing only when a quota object exists and reports CanCreate
            // false. A null quota lets the form open.
            if (_quota is { CanCreate: false }) return;
            if (this.FindControl<TextBox>("TitleBox") is { } title) title.Text = string.Empty;
            if (this.FindControl<TextBox>("ContentBox") is { } content) content.Text = string.Empty;
            // These indices set the form defaults: the first category and the second priority.
            // OnSubmitClick falls back to "Other" and 1 when the selection is not of the expected
            // option type.
            if (this.FindControl<ComboBox>("CategoryCombo") is { } category) category.SelectedIndex = 0;
            if (this.FindControl<ComboBox>("PriorityCombo") is { } priority) priority.SelectedIndex = 1;
            SetStatus(string.Empty);
            ShowView("ComposeView");
        }

        private async void OnSubmitClick(object? sender, RoutedEventArgs e)
        {
            // The async void handlers set _busy before their first await and clear it in finally,
            // so a failed request still re-enables the commands.
            if (_busy) return;
            var svc = ServiceLocator.TryGetService<ISupportTicketAppService>();
            // A missing service is reported to the user here, while the reply and close handlers
            // return silently in the same case.
            if (svc is null) { SetStatus(Loc.T("Msg:PrintServerErrCannotSubmitTicket"), true); return; }

            var title = this.FindControl<TextBox>("TitleBox")?.Text?.Trim() ?? string.Empty;
            var content = this.FindControl<TextBox>("ContentBox")?.Text?.Trim() ?? string.Empty;
            var category = (this.FindControl<ComboBox>("CategoryCombo")?.SelectedItem as SupportCategoryOption)?.Value ?? "Other";
            var priority = (this.FindControl<ComboBox>("PriorityCombo")?.SelectedItem as SupportValueOption)?.Value ?? 1;

            // Input is trimmed first, so a title or description made only of whitespace counts as
            // empty and is rejected.
            if (title.Length == 0 || content.Length == 0)
            {
                SetStatus(Loc.T("Msg:PrintTitleAndDescriptionRequired"), true);
                return;
            }

            _busy = true;
            SetStatus(Loc.T("Msg:PrintSubmitting"));
            try
            {
                var created = await svc.CreateAsync(new CreateSupportTicketDto { Title = title, Content = content, Category = category, Priority = priority });
                SetStatus($"工单 {created.TicketNo} 已提交，客服会尽快回复。");
                // The list reload is awaited before switching views, so the list already includes
                // the new ticket when it appears.
                await LoadAsync();
                ShowView("ListView");
            }
            catch (Exception ex)
            {
                SetStatus($"提交失败：{Describe(ex)}", true);
            }
            finally { _busy = false;  }
        }

        private async void OnReplyClick(object? sender, RoutedEventArgs e)
        {
            // Replying needs an open ticket, because its Id comes from _detail.
            if (_busy || _detail is null) return;
            var svc = ServiceLocator.TryGetService<ISupportTicketAppService>();
            if (svc is null) return;
            var content = this.FindControl<TextBox>("ReplyBox")?.Text?.Trim() ?? string.Empty;
            if (content.Length == 0) { SetStatus(Loc.T("Msg:PrintReplyEmpty"), true); return; }

            _busy = true;
            SetStatus(Loc.T("Msg:PrintSending"));
            try
            {
                await svc.ReplyMyTicketAsync(_detail.Id, new CreateSupportTicketReplyDto { Content = content });
                // Reopens the detail so the thread is rebuilt and shows the message just sent.
                await OpenDetailAsync(_detail.Id);
                SetStatus(Loc.T("Msg:PrintSent"));
            }
            catch (Exception ex)
            {
                SetStatus($"发送失败：{Describe(ex)}", true);
            }
            finally { _busy = false; }
        }

        private async void OnCloseTicketClick(object? sender, RoutedEventArgs e)
        {
            if (_busy || _detail is null) return;
            var svc = ServiceLocator.TryGetService<ISupportTicketAppService>();
            if (svc is null) return;

            _busy = true;
            SetStatus(Loc.T("Msg:PrintClosingTicket"));
            try
            {
                // After closing, the list is reloaded first and then the same ticket's detail is
                // reopened, so both show the new status.
                await svc.CloseMyTicketAsync(_detail.Id);
                await LoadAsync();
                await OpenDetailAsync(_detail.Id);
                SetStatus(Loc.T("Ticket:ClosedHint"));
            }
            catch (Exception ex)
            {
                SetStatus($"关闭失败：{Describe(ex)}", true);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// The view switches right away. The refresh is started but not awaited, and the discard
        /// marks it as fire-and-forget.
        /// </summary>
        private void OnBackToListClick(object? sender, RoutedEventArgs e)
        {
            SetStatus(string.Empty);
            ShowView("ListView");
            // 返回列表刷新，以反映工单可能新增了客服回复
            _ = ReloadListAsync();
        }

        /// <summary>
        /// Each view's visibility is set to whether its name matches the one requested, so a name
        /// outside the three hides all of them.
        /// </summary>
        private void ShowView(string name)
        {
            foreach (var n in new[] { "ListView", "ComposeView", "DetailView" })
            {
                if (this.FindControl<Control>(n) is { } c) c.IsVisible = n == name;
            }
        }

        /// <summary>
        /// Passing an empty string clears the message. Each call creates a new brush: red for
        /// errors, green otherwise.
        /// </summary>
        private void SetStatus(string text, bool isError = false)
        {
            var tb = this.FindControl<TextBlock>("StatusText");
            if (tb is null) return;
            tb.Text = text ?? string.Empty;
            tb.Foreground = new SolidColorBrush(Color.Parse(isError ? "#C62828" : "#1B7F3B"));
        }

        /// <summary>
        /// For an AbpRemoteCallException, the server's error message is preferred and the
        /// exception's own Message is the fallback. A BusinessException and every other exception
        /// show their Message directly.
        /// </summary>
        private static string Describe(Exception ex) => ex switch
        {
            BusinessException be => be.Message,
            AbpRemoteCallException rc => rc.Error?.Message ?? rc.Message,
            _ => ex.Message,
        };
    }
}
