namespace Qualarix.Framework.LiveData;

/// <summary>
/// Reset replaces the whole list, while the other kinds describe a single item.
/// </summary>
public enum ListChangeKind
{
	Insert,
	Remove,
	Update,
	Move,
	Reset,
}

/// <summary>
/// Describes the loading state of random-access paged data.
/// </summary>
public enum PagedListState
{
    /// <summary>
    /// Loading, Ready and Failed describe paged data, which can load again after Ready.
    /// </summary>
    Loading,
    Ready,
    Failed,
}

/// <summary>
/// Describes the lifecycle state of streamed data.
/// </summary>
public enum StreamListState
{
    Loading,
    Complete,
    Failed,
}
