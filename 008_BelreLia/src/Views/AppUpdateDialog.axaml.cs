/*
 * Shows an in-app update dialog that explains an upgrade and offers two routes: installing through
 * a registered IAppUpdateInstaller, or opening an http(s) download page. ShowAsync builds the
 * dialog and calls Configure before handing it to DialogHost, and Configure stores the notice that
 * the click handlers later read. During an install, _busy blocks a second start and SetBusy
 * disables every action except "later". Progress callbacks update the bar until ShowHandedOver
 * sets _handedOver, while ShowError hides progress and may reveal the download-page button. A
 * required notice hides "later" and cannot be dismissed by clicking the overlay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelreLia.Controls;
using BelreLia.Core.AppUpdate;
using BelreLia.Hosting;
using BelreLia.Abp.Localization;
using Avalonia;
using Avalonia.Controls;

namespace BelreLia.Views
{
    /// <summary>版本更新对话框:说明升级、展示下载进度、必要更新不可取消。</summary>
    public partial class AppUpdateDialog : UserControl
    {
        /// <summary>
        /// Set only by Configure; while it is null the click handlers do nothing.
        /// </summary>
        private AppUpdateNotice? _notice;
        private bool _busy;
        /// <summary>
        /// Once true, late progress reports are ignored so the installing message is not
        /// overwritten by a percentage.
        /// </summary>
        private bool _handedOver;

        public AppUpdateDialog()
        {
            InitializeComponent();
        }

        /// <summary>在主界面内(DialogHost 遮罩)显示更新弹窗;必要更新不提供"以后再说"。</summary>
        public static async Task ShowAsync(Visual anchor, AppUpdateNotice notice)
        {
            bool required = notice.Severity == AppUpdateSeverity.Required;

            var dialog = new AppUpdateDialog();
            // Configure runs before the overlay is shown, so buttons have their final visibility
            // on first display.
            dialog.Configure(notice);
            await DialogHost.ShowOverlayAsync(
                anchor,
                dialog,
                Loc.T(required ? "Msg:AppUpdateRequiredTitle" : "Msg:AppUpdateOptionalTitle"),
                showTitleBar: true,
                dismissible: !required);     // 必要:点遮罩不关闭
        }

        private void Configure(AppUpdateNotice notice)
        {
            _notice = notice;
            var required = notice.Severity == AppUpdateSeverity.Required;
            var hasUrl = notice.HasDownloadUrl;
            // True when an installer is registered and either a URL exists or the installer does
            // not need one; e.g. no URL with RequiresDownloadUrl false still shows the install
            // button.
            var hasPatch = ServiceLocator.TryGetService<IAppUpdateInstaller>() is { } patchInstaller
                           && (hasUrl || !patchInstaller.RequiresDownloadUrl);

            if (MessageBlock is not null)
            {
                var template = Loc.T(required ? "Msg:AppUpdateRequiredBody" : "Msg:AppUpdateOptionalBody");
                // The template receives the current version as {0} and the target version as {1}.
                MessageBlock.Text = string.Format(template, notice.CurrentVersion, notice.TargetVersion);
            }

            if (NotesPanel is not null)
            {
                NotesPanel.IsVisible = notice.HasReleaseNotes;
                if (NotesBlock is not null)
                    NotesBlock.Text = notice.ReleaseNotes ?? string.Empty;
            }

            if (NoUrlHintBlock is not null)
                NoUrlHintBlock.IsVisible = !hasUrl && !hasPatch;
            if (InstallButton is not null)
                InstallButton.IsVisible = hasPatch;     // 后台补丁更新:无需链接,可升级时即显示
            if (LaterButton is not null)
                LaterButton.IsVisible = !required;      // 必要更新:不提供"以后再说"
            if (OpenPageButton is not null)
                OpenPageButton.IsVisible = hasUrl && !hasPatch;
            if (ActionsPanel is not null)
                ActionsPanel.IsVisible = !required || hasPatch || hasUrl;
        }

        private void OnLaterClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            DialogHost.CloseDialog(this);
        }

        private async void OnInstallClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_busy || _notice is not { } notice) return;

            var installer = ServiceLocator.TryGetService<IAppUpdateInstaller>();
            if (installer is null)
            {
                // Covers an installer that is no longer resolvable; the page opens only for an
                // http(s) URL.
                await OpenDownloadPageAsync(notice);   // 无补丁更新器 → 退化为打开下载页
                return;
            }

            _busy = true;
            // Reset so a retry after an earlier hand-over shows progress again.
            _handedOver = false;
            SetBusy(true);
            try
            {
                // Progress<T> reports through the synchronization context captured here, so
                // ShowProgress can update controls.
                var progress = new Progress<double>(ShowProgress);
                // Passes an empty string when there is no URL, and with CancellationToken.None,
                // "later" closes the dialog without stopping the install.
                var result = await installer.InstallAsync(notice.DownloadUrl ?? string.Empty, progress, CancellationToken.None);
                if (result.Ok)
                {
                    ShowHandedOver();
                }
                else
                {
                    ShowError(result.Error);
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is shown the same way as a failed result.
                ShowError(ex.Message);
            }
            finally
            {
                // Runs on success too, so the buttons are enabled again after hand-over.
                _busy = false;
                SetBusy(false);
            }
        }

        private async void OnOpenPageClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_notice is { } notice)
                await OpenDownloadPageAsync(notice);
        }

        private async Task OpenDownloadPageAsync(AppUpdateNotice notice)
        {
            var uri = TryResolveHttpUri(notice.DownloadUrl);
            if (uri is null) return;

            // Launcher is null while the control is not attached to a TopLevel.
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher is null) return;

            try
            {
                await launcher.LaunchUriAsync(uri);
            }
            catch (Exception ex)
            {
                // A launch failure is only logged, and the dialog is left unchanged.
                Console.Error.WriteLine($"[AppUpdate] launch failed: {ex.Message}");
            }
        }

        private static Uri? TryResolveHttpUri(string? url)
        {
            // A null, relative or malformed URL yields null.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;

            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                ? uri
                : null;
        }

        private void ShowProgress(double value)
        {
            if (_handedOver) return;
            // E.g. 0.456 gives 45.6 and rounds to 46, while 1.3 is clamped to 1 and gives 100.
            var percent = (int)Math.Round(Math.Clamp(value, 0, 1) * 100);
            if (ProgressPanel is not null) ProgressPanel.IsVisible = true;
            if (ProgressBar is not null) ProgressBar.Value = Math.Clamp(value, 0, 1);
            if (ProgressBlock is not null)
                ProgressBlock.Text = string.Format(Loc.T("Msg:AppUpdateProgress"), percent);
        }

        private void ShowHandedOver()
        {
            _handedOver = true;
            if (ProgressBlock is not null)
                ProgressBlock.Text = Loc.T("Msg:AppUpdateInstalling");
            if (ProgressBar is not null) ProgressBar.IsIndeterminate = false;
            if (ProgressPanel is not null) ProgressPanel.IsVisible = true;
        }

        private void ShowError(string? error)
        {
            // A null or blank error is replaced by the localized unknown-error text.
            var safeError = string.IsNullOrWhiteSpace(error) ? Loc.T("Msg:AppUpdateErrUnknown") : error.Trim();
            if (ErrorBlock is not null)
            {
                ErrorBlock.Text = string.Format(Loc.T("Msg:AppUpdateFailed"), safeError);
                ErrorBlock.IsVisible = true;
            }
            // After a failure the download page is offered whenever a URL exists, even if
            // Configure hid it in favour of installing.
            if (OpenPageButton is not null && _notice?.HasDownloadUrl == true)
                OpenPageButton.IsVisible = true;
            if (ProgressPanel is not null) ProgressPanel.IsVisible = false;
        }

        private void SetBusy(bool busy)
        {
            foreach (var name in new[] { "InstallButton", "OpenPageButton", "LaterButton" })
            {
                if (this.FindControl<Button>(name) is { } b)
                    b.IsEnabled = !busy || name == "LaterButton";   // 补丁更新中仍允许"以后再说"
            }
        }
    }
}
