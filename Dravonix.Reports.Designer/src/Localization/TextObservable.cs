/*
 * Turns a TextEntry into an observable string stream: each subscriber gets the current value at
 * once, then again on every PropertyChanged, until it disposes its subscription.
 */
using System.ComponentModel;

namespace Dravonix.Reports.Designer.Localization;

internal sealed class TextObservable : IObservable<string>
{
    private readonly TextEntry entry;

    public TextObservable(TextEntry entry)
    {
        this.entry = entry;
    }

    public IDisposable Subscribe(IObserver<string> observer)
    {
        observer.OnNext(entry.Value);

        void Handler(object? sender, PropertyChangedEventArgs e) =>
            observer.OnNext(entry.Value);

        entry.PropertyChanged += Handler;
        // Disposing detaches only this subscriber's handler, leaving other subscribers attached.
        return new Unsubscribe(() => entry.PropertyChanged -= Handler);
    }

    private sealed class Unsubscribe : IDisposable
    {
        private readonly Action action;

        public Unsubscribe(Action action)
        {
            this.action = action;
        }

        public void Dispose() => action();
    }
}
