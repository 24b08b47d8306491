/*
 * A bindable row holding a key and a value, which may start as an unloaded placeholder and be
 * filled in later. Load sets all three properties and notifies for each one, while SetValue
 * replaces only the value and notifies only when it differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Qualarix.UI.LiveData;

public sealed class LiveRow<TKey, T> : INotifyPropertyChanged
{
    private static readonly PropertyChangedEventArgs ValueChanged = new(nameof(Value));
    private static readonly PropertyChangedEventArgs LoadedChanged = new(nameof(IsLoaded));
    private static readonly PropertyChangedEventArgs KeyChanged = new(nameof(Key));

    internal LiveRow(TKey key, T value)
    {
        Key = key;
        Value = value;
        IsLoaded = true;
    }

    /// <summary>
    /// Placeholder constructor: IsLoaded stays false, and Key and Value hold defaults until Load is
    /// called.
    /// </summary>
    internal LiveRow()
    {
        Key = default!;
        Value = default!;
    }

    public TKey Key { get; private set; }

    public T Value { get; private set; }

    public bool IsLoaded { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An unloaded row or a null value formats as an empty string.
    /// </summary>
    public override string ToString() => IsLoaded ? Value?.ToString() ?? string.Empty : string.Empty;

    internal void SetValue(T value)
    {
        if (EqualityComparer<T>.Default.Equals(Value, value))
        {
            return;
        }

        Value = value;
        PropertyChanged?.Invoke(this, ValueChanged);
    }

    internal void Load(TKey key, T value)
    {
        Key = key;
        Value = value;
        IsLoaded = true;

        // All three notifications fire even when the key or value equals the previous one.
        PropertyChanged?.Invoke(this, KeyChanged);
        PropertyChanged?.Invoke(this, ValueChanged);
        PropertyChanged?.Invoke(this, LoadedChanged);
    }
}
