/*
 * Names individual applications with implicit sequential values, so Default is zero and inserting
 * a member renumbers every later one.
 */
namespace Qualarix.Design.Theming;

public enum QualarixApp
{
    Default,
    ScreenRecorder,
    ClientForGit,
    Player,
    Archiver,
    Scratchpad,
    FileCompare,
    AppFirewall,
    Backup,
    Screenshot,
    DownloadManager,
    FileSearch,
    PcTransfer,
    VideoEditor,
    MediaConverter,
    MusicStudio,
    ImageViewer,
    ImageEditor,
    Pinyin,
    Transcriber,
    ClipboardManager,
    Notepad
}
