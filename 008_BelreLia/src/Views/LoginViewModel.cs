/*
 * TryAutoLogin starts a one-time silent sign-in if settings allow it and the previous callback
 * carried no error. LoginAsync, also exposed as a command, calls the auth service behind an IsBusy
 * guard. If a persistent flow returns with neither an exception nor a login, the waiting state
 * stays on while WatchNavigationAsync counts a grace period. If the call throws,
 * ScheduleAutoRetryIfNeeded may run it again. The shared _attempt counter caps the retries and
 * marks stale watchers.
 */
using System;
using System.Threading.Tasks;
using BelreLia.Abp.Localization;
using BelreLia.Configuration;
using BelreLia.Core.Integration;
using BelreLia.Hosting;
using BelreLia.Services.Auth;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.Views
{
    public sealed partial class LoginViewModel : ObservableObject
    {
        private readonly IAuthService _authService;
        /// <summary>
        /// Set when the silent sign-in starts; it also permits automatic retries and switches the
        /// button to retry wording.
        /// </summary>
        private bool _autoLoginTried;
        // 登录尝试次数，防止自动重试无限循环
        private int _attempt;

        public LoginViewModel()
        {
            _authService = ServiceLocator.GetRequiredService<IAuthService>();
        }

        [ObservableProperty] private bool _isBusy;

        [ObservableProperty] private string _errorText = string.Empty;

        public bool HasError => !string.IsNullOrEmpty(ErrorText);

        // 自动重试倒计时提示
        private bool _autoRetryScheduled;
        private const int MaxAutoLoginAttempts = 3;
        private static readonly TimeSpan AutoRetryDelay = TimeSpan.FromSeconds(3);

        public bool ShowRetryHint => _autoRetryScheduled;
        public string RetryHintText => $"{AutoRetryDelay.TotalSeconds:0} 秒后自动重试…";

        // 静默登录中：登录页不可见，显示等待动画
        [ObservableProperty] private bool _isAutoLoggingIn;

        /// <summary>
        /// Reads the plain field _autoLoginTried, so its change is announced by hand in
        /// TryAutoLogin and OnIsAutoLoggingInChanged.
        /// </summary>
        public string LoginButtonText => _autoLoginTried
            ? Loc.T("Msg:MiscRetrySignIn")
            : Loc.T("Msg:MiscSignIn");

        // 打开登录页后超过此宽限时长仍未登录，在登录页就地提示（已登录时 IsLoggedIn 为真不会误报）
        private static readonly TimeSpan NavigationGracePeriod = TimeSpan.FromSeconds(8);

        public void TryAutoLogin()
        {
            // Passes at most once per instance, because _autoLoginTried is set below. The early
            // returns leave that field false, so a later attach checks again.
            if (_autoLoginTried || IsBusy || IsAutoLoggingIn || _authService.IsLoggedIn)
            {
                return;
            }

            var settings = ServiceLocator.TryGetService<AppSettings>();
            if (settings is not { AutoLoginOnStartup: true })
            {
                return;
            }

            // 上一次从登录流程返回即携带错误参数：直接呈现登录页并提示，不再自动重试
            // （否则会立刻再打开浏览器，造成登录 → 错误 → 登录的死循环）
            if (JustReturnedWithLoginError())
            {
                ErrorText = Loc.T("Msg:MiscPreviousLoginCanceledOrFailed");
                return;
            }

            _autoLoginTried = true;
            OnPropertyChanged(nameof(LoginButtonText));
            IsAutoLoggingIn = true;
            // Fire-and-forget. IsAutoLoggingIn is set first so the waiting state shows at once,
            // and LoginAsync clears it unless the grace-period watcher takes over.
            _ = LoginAsync();
        }

        // 上一次持久化回环捕获的落地 URL 是否携带 error 参数
        private static bool JustReturnedWithLoginError()
        {
            var flow = ServiceLocator.TryGetService<IPersistentLoginFlow>();
            if (flow is null)
            {
                return false;
            }

            try
            {
                var url = flow.GetCurrentCallbackUrl();
                // Any exception while reading the URL, including a null result, counts as no error
                // and lets auto login proceed.
                return url.Contains("error=", StringComparison.OrdinalIgnoreCase) ||
                       url.Contains("error_description=", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        [RelayCommand]
        private async Task LoginAsync()
        {
            if (IsBusy)
            {
                return;
            }

            // Manual and automatic runs both increment it. The watcher uses it as a generation
            // number, and the retry limit compares against it.
            _attempt++;
            IsBusy = true;
            ErrorText = string.Empty;
            Exception? failure = null;
            var persistentFlow = ServiceLocator.TryGetService<IPersistentLoginFlow>() is not null;

            try
            {
                await _authService.LoginAsync();
            }
            catch (Exception ex)
            {
                failure = ex;
                System.Console.WriteLine(Loc.T("Msg:MiscLoginFailed") + ex.Message);
                ErrorText = UserFacingError.Describe(ex, Loc.T("Msg:MiscSignInFailedRetryLater"));
            }
            finally
            {
                IsBusy = false;
                // No exception but still not logged in means the persistent flow may still finish,
                // so the waiting state stays until the watcher decides.
                if (persistentFlow && failure is null && !_authService.IsLoggedIn)
                {
                    // 已打开浏览器但登录未完成：保持等待状态，宽限时长后再提示
                    WatchNavigationAsync();
                }
                else
                {
                    IsAutoLoggingIn = false;
                }
            }

            if (failure is not null)
            {
                ScheduleAutoRetryIfNeeded(failure);
            }
        }

        // 打开后导航宽限时长走完（手动重试代际已过期则放弃；已登录 IsLoggedIn 为真自然为否）
        private void WatchNavigationAsync()
        {
            var attempt = _attempt;
            // If another LoginAsync runs within the grace period, _attempt moves on and this
            // watcher does nothing. The delay continuation runs off the UI thread, so the updates
            // are posted to the dispatcher.
            _ = Task.Delay(NavigationGracePeriod).ContinueWith(_ =>
                Dispatcher.UIThread.Post(() =>
                {
                    if (_attempt == attempt && !_authService.IsLoggedIn)
                    {
                        IsAutoLoggingIn = false;
                        ErrorText = Loc.T("Msg:MiscLoginPageOpenFailed");
                    }
                }));
        }

        // 登录不可用时 3 秒后自动重试，最多 3 次
        private void ScheduleAutoRetryIfNeeded(Exception failure)
        {
            // With no manual clicks, failed runs with _attempt 1 and 2 are retried, and the run
            // that sets _attempt to 3 stops, so there are at most three automatic runs.
            if (!_autoLoginTried || _authService.IsLoggedIn || _attempt >= MaxAutoLoginAttempts)
            {
                return;
            }

            // Cancellation and timeout leave the error text shown without rescheduling.
            if (failure is OperationCanceledException or TimeoutException)
            {
                return;
            }

            _autoRetryScheduled = true;
            OnPropertyChanged(nameof(ShowRetryHint));
            _ = Task.Delay(AutoRetryDelay).ContinueWith(_ =>
                Dispatcher.UIThread.Post(() =>
                {
                    _autoRetryScheduled = false;
                    OnPropertyChanged(nameof(ShowRetryHint));
                    // Checked again after the delay because a manual click may have logged in or
                    // started a login in the meantime.
                    if (!_authService.IsLoggedIn && !IsBusy)
                    {
                        IsAutoLoggingIn = true;
                        _ = LoginAsync();
                    }
                }));
        }

        partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasError));

        /// <summary>
        /// Refreshes the button text and retry hint bindings whenever the waiting state toggles.
        /// </summary>
        partial void OnIsAutoLoggingInChanged(bool value)
        {
            OnPropertyChanged(nameof(LoginButtonText));
            OnPropertyChanged(nameof(ShowRetryHint));
        }
    }
}
