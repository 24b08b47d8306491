/*
 * Holds back change notifications while one or more deferral tokens are open, then replaces them
 * with one summary when the last token is disposed. Each call to DeferNotifications raises a
 * nesting depth and hands out a token whose disposal lowers it. While the depth is above zero,
 * collection events are dropped and only flags remember that items, Count or the indexer changed.
 * Closing the outermost token raises the Count and "Item[]" property changes and then a single
 * Reset, so listeners rebuild once per batch.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Qualarix.Framework;

public class BatchObservableCollection<T> : ObservableCollection<T>, IDeferCollectionNotifications
{
    /// <summary>
    /// Nesting depth of open tokens; above zero, every notification is held back.
    /// </summary>
    private int _deferLevel;
    private bool _hasChanges;
    private bool _hasCountChange;
    private bool _hasIndexerChange;

    public IDisposable DeferNotifications()
    {
        _deferLevel++;
        return new DeferToken(this);
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (_deferLevel > 0)
        {
            // The event arguments are discarded, so listeners never see per-item Add or Remove
            // details, only the Reset raised when the batch ends.
            _hasChanges = true;
            return;
        }

        base.OnCollectionChanged(e);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        if (_deferLevel > 0)
        {
            // The flags are OR-ed so that a later notification for another property cannot clear
            // an earlier Count or indexer change.
            _hasCountChange |= e.PropertyName == nameof(Count);
            _hasIndexerChange |= e.PropertyName == "Item[]";
            return;
        }

        base.OnPropertyChanged(e);
    }

    private void EndDefer()
    {
        _deferLevel--;

        // Inner tokens only decrement the depth; only the disposal that brings it to zero flushes,
        // and only when something changed.
        if (_deferLevel == 0 && (_hasChanges || _hasCountChange || _hasIndexerChange))
        {
            if (_hasCountChange)
            {
                base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            }

            if (_hasIndexerChange)
            {
                base.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            }

            if (_hasChanges)
            {
                base.OnCollectionChanged(
                    new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Reset));
            }

            // The flags are cleared after raising so the next batch starts from nothing pending.
            _hasChanges = false;
            _hasCountChange = false;
            _hasIndexerChange = false;
        }
    }

    private sealed class DeferToken : IDisposable
    {
        private BatchObservableCollection<T>? _owner;

        public DeferToken(BatchObservableCollection<T> owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            _owner?.EndDefer();
            // Dropping the owner makes a second Dispose a no-op, so one token cannot lower the
            // depth twice.
            _owner = null;
        }
    }
}
