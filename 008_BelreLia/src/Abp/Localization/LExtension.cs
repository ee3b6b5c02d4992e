/*
 * XAML markup extension that turns a key into live localized text. When a localizer can be found,
 * it returns a binding over an observable that emits the current text and emits again on every
 * localizer property change. With no localizer, the raw key is shown.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using BelreLia.Hosting;
namespace BelreLia.Abp.Localization
{
    public class LExtension : MarkupExtension
    {
        public string Key { get; set; } = string.Empty;

        public LExtension() { }

        public LExtension(string key) { Key = key; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var localizer = UiLocalizer.Current ?? ServiceLocator.TryGetService<IUiLocalizer>();
            if (localizer != null)
                return new LocalizedValue(localizer, Key).ToBinding();
            return Key;
        }
    }

    internal sealed class LocalizedValue : IObservable<string>
    {
        private readonly IUiLocalizer _localizer;
        private readonly string _key;

        public LocalizedValue(IUiLocalizer localizer, string key)
        {
            _localizer = localizer;
            _key = key;
        }

        public IDisposable Subscribe(IObserver<string> observer)
        {
            // The current text is pushed at once, so the bound target has a value before any
            // culture change.
            observer.OnNext(_localizer[_key]);

            void Handler(object? sender, PropertyChangedEventArgs e)
                => observer.OnNext(_localizer[_key]);

            // Each subscription adds its own handler, which stays attached until the returned
            // object is disposed.
            _localizer.PropertyChanged += Handler;
            return new Unsubscribe(() => _localizer.PropertyChanged -= Handler);
        }

        private sealed class Unsubscribe : IDisposable
        {
            private Action? _action;
            public Unsubscribe(Action action) => _action = action;
            public void Dispose()
            {
                _action?.Invoke();
                // Clearing the action means repeated Dispose calls detach the handler only once.
                _action = null;
            }
        }
    }
}
