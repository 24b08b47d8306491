namespace Qualarix.UI.LiveData;

/// <summary>
/// A list source that wants to know which of its rows are on screen, so that only those need to
/// be kept current.
/// </summary>
public interface ILiveList
{
    void ReportViewport(int first, int count);
}
