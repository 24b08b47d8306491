/*
 * Runs a tray icon that keeps polling a local service for its settings and pending prompts,
 * opening one stacked prompt window per program awaiting a decision and showing a balloon for
 * newly seen programs. Start builds the icon and launches LoopAsync. LoopAsync uses _writer for
 * status, settings and seeding, and _poller for the prompts poll, passing back the last version it
 * received. Settings from each status reply or menu change go through Apply, which refreshes the
 * tooltip and shuts the app down once ask mode, lockdown and notifications are all off. Exit
 * cancels the shared token, withdraws every window, disposes the icon and shuts the application
 * down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

using Qualarix.AppFirewall.Core;
using Qualarix.Design.Windowing;

namespace Qualarix.AppFirewall;

/// <summary>
/// Notifies the user when a new process accesses the internet.
/// </summary>
internal sealed partial class TrayHost(Application app)
{
    private readonly Application _app = app;
    private readonly ServiceClient _poller = new();
    private readonly ServiceClient _writer = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, PromptWindow> _windows = new(StringComparer.OrdinalIgnoreCase);
    private TrayIcon? _icon;
    /// <summary>
    /// Starts at -1, so the first prompts request carries -1; each reply's Version replaces it and
    /// is sent on the next poll.
    /// </summary>
    private long _promptsVersion = -1;
    private bool _askMode, _lockdown, _notify;
    /// <summary>
    /// Keeps the seed to one run per process, even if later status replies still report KnownSeeded
    /// as false.
    /// </summary>
    private bool _seedTried;
    /// <summary>
    /// Path from the last single-program balloon, or null when the balloon listed several; a
    /// balloon click passes it to OpenMainWindow.
    /// </summary>
    private string? _newProgram;

    public void Start()
    {
        _icon = new TrayIcon(Properties.Resources.ProductDisplayName, OpenMainWindow,
            new TrayMenuItem(Properties.Resources.TrayOpen, OpenMainWindow),
            new TrayMenuItem(Properties.Resources.TrayLockdown, ToggleLockdown, Checked: () => _lockdown),
            new TrayMenuItem(Properties.Resources.NotifyTitle, ToggleNotify, Checked: () => _notify),
            new TrayMenuItem(Properties.Resources.TrayDisableAskMode, DisableAskMode, Visible: () => _askMode),
            new TrayMenuItem(Properties.Resources.TrayExit, ExitByUser))
        {
            BalloonClicked = () => OpenMainWindow(_newProgram),
        };
        // The loop runs until _stop is cancelled or it calls Exit; its task is discarded.
        _ = LoopAsync();
    }

    private static void OpenMainWindow() => OpenMainWindow(null);

    private static void OpenMainWindow(string? program)
    {
        try
        {
            // Starts the shell executable directly, adding --program and a path only when a
            // specific program should be shown.
            ProcessStartInfo start = new(ServiceIdentity.ShellPath) { UseShellExecute = false };
            if (program is not null)
            {
                start.ArgumentList.Add("--program");
                start.ArgumentList.Add(program);
            }
            // Only the Process handle is released; the started shell keeps running.
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// A null result from ChangeSettingsAsync makes Apply return true without touching any state.
    /// </summary>
    private async void DisableAskMode()
    {
        Apply(await ChangeSettingsAsync(new(AskMode: false)));
    }

    private async void ToggleLockdown()
    {
        // Toggles from the last known value; the service's reply then overwrites _lockdown through
        // Apply.
        Apply(await ChangeSettingsAsync(new(Lockdown: !_lockdown)));
    }

    private async void ToggleNotify()
    {
        Apply(await ChangeSettingsAsync(new(NotifyNewPrograms: !_notify)));
    }

    /// <summary>
    /// An IOException is shown to the user and cancellation is silent; both return null, which
    /// Apply treats as no change.
    /// </summary>
    private async Task<ServiceSettings?> ChangeSettingsAsync(SettingsRequest request)
    {
        try
        {
            return await _writer.RequestAsync<ServiceSettings>("settings", request, _stop.Token);
        }
        catch (IOException ex)
        {
            MessageWindow.Show(Properties.Resources.OperationFailed, ex.Message);
            return null;
        }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Returns false only after calling Exit. Lockdown wins the tooltip suffix over ask mode; with
    /// neither on, the tip is just the product name.
    /// </summary>
    private bool Apply(ServiceSettings? settings)
    {
        if (settings is null)
        {
            return true;
        }
        _askMode = settings.AskMode;
        _lockdown = settings.Lockdown;
        _notify = settings.NotifyNewPrograms;
        _icon?.SetTip(Properties.Resources.ProductDisplayName
            + (_lockdown ? " · " + Properties.Resources.TrayTipLockdown
            : _askMode ? " · " + Properties.Resources.TrayTipAskMode : null));
        // With all three features off the tray has nothing to do, so the app exits.
        if (_askMode || _lockdown || _notify)
        {
            return true;
        }
        Exit();
        return false;
    }

    private async Task LoopAsync()
    {
        // Counts consecutive IOExceptions; it resets only after a full successful pass.
        int failures = 0;
        while (!_stop.IsCancellationRequested)
        {
            StatusResponse status;
            try
            {
                status = await _writer.RequestAsync<StatusResponse>(
                    "status", new StatusRequest(Live: false), _stop.Token);
                // A status reply with CanChange false shuts the tray down.
                if (!status.CanChange)
                {
                    Exit();
                    return;
                }
                if (!Apply(status.Settings))
                {
                    return;
                }
                if (status.Settings.NotifyNewPrograms && !status.Settings.KnownSeeded && !_seedTried)
                {
                    _seedTried = true;
                    await NewProgramSeed.RunAsync(_writer, _stop.Token);
                }
                PromptsResponse poll = await _poller.RequestAsync<PromptsResponse>(
                    "prompts", new PromptsRequest(_promptsVersion), _stop.Token);
                _promptsVersion = poll.Version;
                if (poll.NewPrograms.Length > 0)
                {
                    await ShowNewProgramsAsync(poll.NewPrograms);
                }
                Prompt[] prompts = poll.Prompts;
                // Keeps only prompts that have no open window, one per key, so program info is
                // looked up once for each new key.
                Prompt[] fresh = prompts
                    .Where(prompt => !_windows.ContainsKey(PromptKey(prompt)))
                    .DistinctBy(PromptKey, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Looks up program info off the UI thread; Show then runs back on the awaiting
                // context.
                var infos = await Task.Run(() =>
                    fresh.ToDictionary(PromptKey, Info, StringComparer.OrdinalIgnoreCase), _stop.Token);
                Show(prompts, infos);
                failures = 0;
            }
            catch (OperationCanceledException) { return; }
            catch (ServiceVersionMismatchException)
            {
                Exit();
                return;
            }
            catch (IOException)
            {
                // The 61st consecutive failure exits, which takes roughly five minutes of 5-second
                // waits plus request time.
                if (++failures > 60)
                {
                    Exit();
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
    }

    /// <summary>
    /// Closes windows whose prompt the service no longer lists, restacking the rest, then opens one
    /// window per new key.
    /// Duplicate keys in the list reuse the first window.
    /// </summary>
    private void Show(Prompt[] prompts, Dictionary<string, ProgramInfo> infos)
    {
        var keys = prompts.Select(PromptKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes a snapshot because removing from _windows while enumerating it would throw.
        foreach (KeyValuePair<string, PromptWindow> pair in _windows.Where(pair => !keys.Contains(pair.Key)).ToArray())
        {
            _windows.Remove(pair.Key);
            pair.Value.Withdraw();
            // Restacks after each removal so the remaining windows close the gap.
            Arrange();
        }
        foreach (Prompt prompt in prompts)
        {
            string key = PromptKey(prompt);
            if (_windows.ContainsKey(key) || _answering.Contains(key))
            {
                continue;
            }
            // Falls back to computing info on the UI thread when the key is not in infos.
            PromptWindow window = new(prompt, infos.TryGetValue(key, out ProgramInfo? info) ? info : Info(prompt));
            window.Decided += OnDecided;
            _windows[key] = window;
            window.Show();
            Arrange();
        }
    }

    private async Task ShowNewProgramsAsync(NewProgram[] programs)
    {
        // Names are made distinct, so there can be fewer names than programs; with one program,
        // names[0] always exists.
        string[] names = await Task.Run(() => programs
            .Select(program => ProgramInfoCache.Program(program.Path).Name)
            .Distinct().ToArray(), _stop.Token);
        if (programs.Length == 1)
        {
            _newProgram = programs[0].Path;
            // With an empty Domain, the balloon text shows the program path instead.
            _icon?.ShowBalloon(
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.NewProgramTitle, names[0]),
                programs[0].Domain.Length > 0
                    ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.NewProgramText, programs[0].Domain)
                    : programs[0].Path);
        }
        else
        {
            _newProgram = null;
            // The count comes from programs.Length, so two entries with the same name give a count
            // of 2 but list the name once.
            _icon?.ShowBalloon(
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.NewProgramsTitle, programs.Length),
                string.Join(Properties.Resources.ListSeparator, names));
        }
    }

    /// <summary>
    /// Packaged apps are keyed by package SID, so every path of a package shares one window; other
    /// programs are keyed by path. Keys are compared case-insensitively throughout.
    /// </summary>
    private static string PromptKey(Prompt prompt) =>
        prompt.PackageSid.Length > 0 ? prompt.PackageSid : prompt.Path;

    /// <summary>
    /// Package info is used only when there is a SID and a non-empty family name from the path;
    /// otherwise info comes from the path.
    /// </summary>
    private static ProgramInfo Info(Prompt prompt) =>
        prompt.PackageSid.Length > 0
            && PackageIdentity.FamilyNameFromPath(prompt.Path) is { Length: > 0 } family
            ? ProgramInfoCache.Package(family)
            : ProgramInfoCache.Program(prompt.Path);

    /// <summary>
    /// Stacks windows upward from the bottom-right of the work area. For example, with Bottom 1040
    /// and a first window 200 high: bottom = 1028, Top = 828, and the next window starts at 820.
    /// </summary>
    private void Arrange()
    {
        Rect work = SystemParameters.WorkArea;
        double bottom = work.Bottom - 12;
        foreach (PromptWindow window in _windows.Values)
        {
            window.UpdateLayout();
            // Uses 240 when the window has not been measured yet.
            double height = window.ActualHeight > 0 ? window.ActualHeight : 240;
            window.Left = work.Right - window.ActualWidth - 12;
            // Clamps to the top of the work area, so windows that do not fit pile up there and
            // overlap.
            window.Top = Math.Max(work.Top, bottom - height);
            bottom -= height + 8;
        }
    }

    private void ExitByUser()
    {
        // Asks for confirmation only in ask mode; Cancel leaves everything running.
        if (_askMode && !MessageWindow.Confirm(Properties.Resources.ExitAskModeTitle, Properties.Resources.ExitAskModeBody,
            Properties.Resources.TrayExit, Properties.Resources.Cancel))
        {
            return;
        }
        // Only this console session: Fast User Switching creates another instance in each one.
        using Process current = Process.GetCurrentProcess();
        foreach (Process other in Process.GetProcessesByName(current.ProcessName))
        {
            using (other)
            {
                // Skips this process by Id and only closes instances that have a main window.
                if (other.Id != current.Id && other.SessionId == current.SessionId
                    && other.MainWindowHandle != IntPtr.Zero)
                {
                    other.CloseMainWindow();
                }
            }
        }
        Exit();
    }

    private void Exit()
    {
        // Cancels first, so the loop and any pending requests stop before the windows go.
        _stop.Cancel();
        // Copies the windows before withdrawing each one, then clears the map.
        foreach (PromptWindow window in _windows.Values.ToArray())
        {
            window.Withdraw();
        }
        _windows.Clear();
        _icon?.Dispose();
        _icon = null;
        _app.Shutdown();
    }
}
