using System;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// Represents the result of a paging fetch. 
/// Using a record allows for "with" expressions to easily create error states or retry states.
/// </summary>
public sealed record PagedListStatus(
    PagedListState State, 
    Exception? Error = null, 
    long Generation = 0);
