namespace Qualarix.UI.AttachedBehaviors;

/// <summary>
/// The Shift anchor shared by every ListBox bound to one synchronized collection. Each commit
/// raises Version, so a request or checkpoint taken earlier can tell that it went stale. Callers
/// hold GroupGate around every call, so the state needs no lock of its own.
/// </summary>
internal sealed class SelectionAnchorState
{
    private object? _item;
    private long _version;

    public bool HasValue { get; private set; }

    public SelectionAnchorRequest Commit(object item)
    {
        _item = item;
        HasValue = true;
        _version++;
        return new SelectionAnchorRequest(this, item, _version);
    }

    /// <summary>
    /// Null until the first commit, so an unseeded group writes no anchor.
    /// </summary>
    public SelectionAnchorRequest? CaptureRequest() =>
        HasValue ? new SelectionAnchorRequest(this, _item, _version) : null;

    public SelectionAnchorCheckpoint CaptureCheckpoint() => new(this, _version);

    /// <summary>
    /// Commits only when no other commit happened since the checkpoint, so a queued keyboard
    /// commit never overwrites a newer anchor from another ListBox.
    /// </summary>
    public bool TryCommit(SelectionAnchorCheckpoint checkpoint, object item, out SelectionAnchorRequest request)
    {
        if (!ReferenceEquals(checkpoint.Owner, this) || checkpoint.Version != _version)
        {
            request = default;
            return false;
        }

        request = Commit(item);
        return true;
    }

    public bool IsCurrent(SelectionAnchorRequest request) =>
        ReferenceEquals(request.Owner, this) && request.Version == _version;
}
