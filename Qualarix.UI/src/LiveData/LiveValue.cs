/*
 * Mirrors an IValueSource<T> into a bindable Value whose change notifications are raised through a
 * UI frame scheduler. A source change callback only schedules this object as frame work. The
 * scheduler later calls Run, which reads the source's current value and raises PropertyChanged if
 * it differs. Dispose ends the source subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Qualarix.Framework.LiveData;

namespace Qualarix.UI.LiveData;

public sealed class LiveValue<T> : INotifyPropertyChanged, IUIFrameWork, IDisposable
{
    private static readonly PropertyChangedEventArgs ValueChanged = new(nameof(Value));

    private readonly IValueSource<T> _source;

    // The source subscription is owned for the proxy's lifetime.
    private readonly IDisposable _subscription;

    public LiveValue(IValueSource<T> source, UIFrameScheduler? scheduler = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        _source = source;
        // With no scheduler given, the one for the dispatcher of the constructing thread is used.
        UIFrameScheduler target = scheduler ?? UIFrameScheduler.For(Dispatcher.CurrentDispatcher);
        _subscription = source.Subscribe(() => target.Schedule(this));
        Value = source.Value;
    }

    public T Value { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose() => _subscription.Dispose();

    bool IUIFrameWork.Run(long deadline)
    {
        T next = _source.Value;
        // Run reads the source's latest value rather than a pushed one, so if that value equals
        // the current Value no notification is raised.
        if (EqualityComparer<T>.Default.Equals(Value, next))
        {
            return false;
        }

        Value = next;
        PropertyChanged?.Invoke(this, ValueChanged);
        return false;
    }
}
