namespace Qualarix.UI.LiveData;

/// <summary>
/// Work that UIFrameScheduler runs on the UI thread, within the time budget of one frame.
/// </summary>
public interface IUIFrameWork
{
    /// <summary>
    /// Runs until done or until Stopwatch.GetTimestamp() reaches deadline. True means work
    /// remains, and the item runs again in the next frame.
    /// </summary>
    bool Run(long deadline);
}
