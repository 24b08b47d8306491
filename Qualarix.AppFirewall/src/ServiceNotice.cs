using Qualarix.AppFirewall.Core;
using BannerSeverity = Qualarix.Design.Controls.BannerSeverity;
using Resources = Qualarix.AppFirewall.Properties.Resources;

namespace Qualarix.AppFirewall
{
    /// <summary>
    /// What the UI shows above the content when the service can't be controlled
    /// fully - telling the two problems apart is most of the point, since they have
    /// different answers. Built here rather than in the view so the wording is
    /// decided where it is testable.
    /// </summary>
    /// <param name="Severity">How serious the banner should look.</param>
    /// <param name="Title">Short heading.</param>
    /// <param name="Message">Explanation and what to do about it.</param>
    /// <param name="CanStartService">Whether the Start Service button has anything to
    /// act on.</param>
    public sealed record ServiceNotice(
        BannerSeverity Severity,
        string Title,
        string Message,
        bool CanStartService)
    {
        /// <summary>
        /// The notice for the given live status and refresh error, or <see langword="null" />
        /// when there is nothing to say - the service answered and controls write.
        /// </summary>
        public static ServiceNotice? For(
            StatusResponse? live,
            System.IO.IOException? error)
        {
            // A live status takes precedence. Once the service has answered, any refresh error
            // passed with it is ignored.
            if (live is not null)
            {
                // The service is running here, so Start Service has nothing to act on, and the
                // only thing to report is missing write permission.
                return live.CanChange ? null : new ServiceNotice(
                    BannerSeverity.Informational,
                    Resources.ReadOnlyTitle,
                    Resources.AdminRequired,
                    CanStartService: false);
            }

            // Arm order matters. The specific Problem cases must come before "not null", which
            // would otherwise catch every ServiceUnavailableException. Any other Problem value or
            // other IOException shows its own message as it stands. With no status and no error,
            // no banner is shown.
            return error switch
            {
                ServiceUnavailableException { Problem: ServiceProblem.NotRunning } => new ServiceNotice(
                    BannerSeverity.Warning,
                    Resources.ServiceNotRunningTitle,
                    Resources.ServiceFeaturesUnavailable,
                    CanStartService: true),
                ServiceUnavailableException { Problem: ServiceProblem.NotInstalled } => new ServiceNotice(
                    BannerSeverity.Warning,
                    Resources.ServiceNotInstalledTitle,
                    Resources.ServiceNotInstalledMessage,
                    CanStartService: false),
                not null => new ServiceNotice(
                    BannerSeverity.Warning,
                    Resources.ReadOnlyTitle,
                    error.Message,
                    CanStartService: false),
                _ => null
            };
        }

        /// <summary>
        /// The reason shown in the Firewall tab when a write is refused, matching the
        /// app-level notice - the service not running and missing permission are
        /// different problems with different fixes, and the user shouldn't have to
        /// remember what the app-level banner said.
        /// </summary>
        public static string Reason(StatusResponse? live, System.IO.IOException? error) =>
            live is { CanChange: false }
                ? Resources.AdminRequired
                : error?.Message ?? Resources.ServiceUnavailable;
    }
}
