using System.Globalization;

using Qualarix.AppFirewall.Core;
using Qualarix.Design.Windowing;

namespace Qualarix.AppFirewall;

internal sealed partial class TrayHost
{
    private readonly FirewallStore _firewall = new();
    /// <summary>
    /// Keys decided on but not yet answered: the service still lists them, and a poll meanwhile
    /// must not open their window again.
    /// </summary>
    private readonly HashSet<string> _answering = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Answers the service for a prompt window the user decided on. Allow once asks for a
    /// temporary rule; Allow and Block make the user's choice a lasting intent and then clear the
    /// prompt; Later keeps the program quiet until the prompt queue is cleared. async void
    /// because it runs from the window's close: every failure is shown here, none escapes.
    /// </summary>
    private async void OnDecided(PromptWindow window, PromptDecision decision)
    {
        string key = PromptKey(window.Prompt);
        // A withdrawn window never decides, so the entry still belongs to this window.
        if (_windows.TryGetValue(key, out PromptWindow? open) && open == window)
        {
            _windows.Remove(key);
            Arrange();
        }
        _answering.Add(key);
        try
        {
            if (decision == PromptDecision.AllowOnce)
            {
                await _writer.RequestAsync<bool>("allowOnce", new DismissRequest(key, false), _stop.Token);
                return;
            }
            if (decision is PromptDecision.Allow or PromptDecision.Block)
            {
                Prompt prompt = window.Prompt;
                // A packaged app's choice covers the whole package, as its prompt does.
                string family = prompt.PackageSid.Length > 0 ? PackageIdentity.FamilyNameFromPath(prompt.Path) : "";
                (string kind, string target) = family.Length > 0 ? (IntentKind.Package, family) : (IntentKind.Program, prompt.Path);
                bool allow = decision == PromptDecision.Allow;
                string warning = string.Format(CultureInfo.CurrentCulture,
                    allow ? Properties.Resources.PromptAllowed : Properties.Resources.ProgramBlockBody, target);
                ProgramInfo info = await Task.Run(() => Info(prompt), _stop.Token);
                RuleSnapshot snapshot = await _firewall.ReadAsync(_stop.Token);
                await IntentActions.SetAsync(_writer, snapshot, kind, target, info.Name, allow, warning, _stop.Token);
            }
            await _writer.RequestAsync<bool>("dismiss",
                new DismissRequest(key, decision == PromptDecision.Later), _stop.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            MessageWindow.Show(Properties.Resources.OperationFailed, ex.Message);
        }
        finally
        {
            _answering.Remove(key);
        }
    }
}
