/*
 * Shows a confirmation overlay over a TopLevel through DialogHost and returns the user's choice as
 * a task. ShowAsync attaches the control, hooks Escape on the host, and, for a Window, hooks its
 * Closed event. It then awaits a TaskCompletionSource. The three buttons, Escape and window
 * closing all route to CloseWithResult. CloseWithResult is the single exit: it sets the result,
 * unhooks both handlers and detaches the overlay.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.Threading.Tasks;
using BelreLia.Models;

namespace BelreLia.Controls
{
    public partial class ConfirmDialogControl : UserControl
    {
        /// <summary>
        /// Created once per instance, so the result can be set only once in the control's lifetime.
        /// </summary>
        private readonly TaskCompletionSource<ConfirmResult> _tcs;
        private TopLevel? _host;
        private Avalonia.Controls.Window? _ownerWindow;
        private EventHandler<KeyEventArgs>? _escHandler;
        private EventHandler? _hostClosedHandler;

        public ConfirmDialogControl()
        {
            _tcs = new TaskCompletionSource<ConfirmResult>();
            InitializeComponent();
            // Each lookup is null-checked, so a button that is not found is simply left unwired.
            var cancelBtn = this.FindControl<Button>("CancelBtn");
            var deleteBtn = this.FindControl<Button>("DeleteBtn");
            var saveDeleteBtn = this.FindControl<Button>("SaveDeleteBtn");
            if (cancelBtn != null) cancelBtn.Click += CancelBtn_Click;
            if (deleteBtn != null) deleteBtn.Click += DeleteBtn_Click;
            if (saveDeleteBtn != null) saveDeleteBtn.Click += SaveDeleteBtn_Click;
        }

        // 重载：支持自定义按钮文本与标题/消息；传入 null/空可隐藏对应按钮
        public ConfirmDialogControl(string title, string message, string? saveAndDeleteText = "保存并删除", string? deleteText = "直接删除")
            : this()
        {
            // 更新标题和消息
            var titleBlock = this.FindControl<TextBlock>("TitleBlock");
            var messageBlock = this.FindControl<TextBlock>("MessageBlock");
            if (titleBlock != null) titleBlock.Text = title;
            if (messageBlock != null) messageBlock.Text = message;

            // 更新按钮文本（空文本隐藏对应按钮）
            var deleteBtn = this.FindControl<Button>("DeleteBtn");
            var saveDeleteBtn = this.FindControl<Button>("SaveDeleteBtn");
            if (deleteBtn != null)
            {
                // Null or empty text hides the button; for example, passing deleteText as null
                // leaves only Cancel and the save-and-delete button.
                if (string.IsNullOrEmpty(deleteText)) deleteBtn.IsVisible = false;
                else deleteBtn.Content = deleteText;
            }
            if (saveDeleteBtn != null)
            {
                if (string.IsNullOrEmpty(saveAndDeleteText)) saveDeleteBtn.IsVisible = false;
                else saveDeleteBtn.Content = saveAndDeleteText;
            }
        }

        private void CancelBtn_Click(object? sender, RoutedEventArgs e)
            => CloseWithResult(ConfirmResult.Cancel);

        private void DeleteBtn_Click(object? sender, RoutedEventArgs e)
            => CloseWithResult(ConfirmResult.Delete);

        private void SaveDeleteBtn_Click(object? sender, RoutedEventArgs e)
            => CloseWithResult(ConfirmResult.SaveAndDelete);

        private void CloseWithResult(ConfirmResult r)
        {
            // The first close wins; for example, if Escape completes with Cancel, a later Closed
            // event cannot change the result.
            if (!_tcs.Task.IsCompleted) _tcs.TrySetResult(r);
            // Handlers are removed before detaching, so a later window close or key press no
            // longer reaches this instance.
            if (_ownerWindow is not null && _hostClosedHandler is not null)
            {
                _ownerWindow.Closed -= _hostClosedHandler;
                _hostClosedHandler = null;
            }
            if (_host is not null && _escHandler is not null)
            {
                _host.RemoveHandler(InputElement.KeyDownEvent, _escHandler);
                _escHandler = null;
            }
            _ownerWindow = null;
            _host = null;
            DialogHost.Detach(this);
        }

        /// <summary>
        /// 显示对话框并返回用户选择（默认按钮、Esc 视为取消）
        /// </summary>
        public async Task<ConfirmResult> ShowAsync(TopLevel host)
        {
            // A null host or a failed attach returns Cancel at once, without registering any
            // handlers.
            if (host is null)
            {
                return ConfirmResult.Cancel;
            }

            _host = host;
            if (!DialogHost.Attach(host, this))
            {
                return ConfirmResult.Cancel;
            }

            // Kept in a field so CloseWithResult can remove exactly this delegate.
            _escHandler = (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                CloseWithResult(ConfirmResult.Cancel);
            };
            // Tunnel routing lets the host see Escape before focused children; marking it handled
            // stops it from reaching them.
            host.AddHandler(InputElement.KeyDownEvent, _escHandler, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            // 窗口关闭（任务栏/键盘等）视为取消，避免遮罩无法点击
            if (host is Avalonia.Controls.Window ownerWindow)
            {
                _ownerWindow = ownerWindow;
                _hostClosedHandler = (_, _) => CloseWithResult(ConfirmResult.Cancel);
                ownerWindow.Closed += _hostClosedHandler;
            }

            // Completes when CloseWithResult sets the result.
            return await _tcs.Task;
        }
    }
}
