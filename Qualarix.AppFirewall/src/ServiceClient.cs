/*
 * Connects the UI to the local firewall service over one named pipe and carries its prompts.
 * ServiceClient runs one request/reply exchange at a time behind a one-slot semaphore and connects
 * on demand. It finds the service through the service manager, checks that the pipe's server
 * process has that service's PID, and requires a hello reply reporting this exact build. When the
 * service cannot be reached, the error is a ServiceUnavailableException whose ServiceProblem lets
 * the UI choose between repair and start. NewProgramSeed sends recent usage through such a client,
 * and PromptWindow raises Decided at most once per window.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall;

internal static class NewProgramSeed {
	// Mark every program seen in the last 30 days as known.
	public static async Task RunAsync(IServiceClient service, CancellationToken token)
	{
		// Read usage and collect paths on a pooled thread.
		var paths = await Task.Run(async () => {
			// A single timestamp serves as both ends of the range, so the window is exactly thirty
			// days back from the same instant.
			var range = DateTimeOffset.Now;
			// Each row is keyed by its path, or by its Id when the path is empty and the Id is a
			// package family name. Rows with neither are dropped, and duplicates are removed
			// case-insensitively.
			return (await SystemUsage
				.ReadAsync(range.AddDays(-30), range, token)
				.ConfigureAwait(false))
				.Rows
				.Select(row => row.Path.Length > 0 ? row.Path
					: PackageIdentity.IsFamilyName(row.Id) ? row.Id : "")
				.Where(key => key.Length > 0)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray();
		}, token);
		// The bool reply is discarded; a failure still surfaces as an exception from RequestAsync.
		await service.RequestAsync<bool>(
			"seedKnown", new SeedRequest(paths), token);
	}
}

// Decision window. Closing reports Later unless a decision was already
// made, so closing for a repair broadcast can't also report a Later decision.
public partial class PromptWindow : Qualarix.Design.Windowing.AppWindow {
	/// <summary>
	/// Set by the first decision or by Withdraw; after that, Decide does nothing.
	/// </summary>
	bool _decided;

	public PromptWindow(Prompt prompt, ProgramInfo info) {
		InitializeComponent();
		Prompt = prompt;
		ProgramIcon.Source = info.Icon;
		Headline.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
			Properties.Resources.PromptTitle, info.Name);
		Title = Headline.Text;
		Publisher.Text = info.Publisher;
		// The publisher line takes no space when the publisher is empty.
		Publisher.Visibility = info.Publisher.Length > 0
			? Visibility.Visible : Visibility.Collapsed;
		// Standard host:port presentation (no URI brackets for IPv6).
		var target = prompt.RemotePort > 0
			? prompt.RemoteAddress + ":" + prompt.RemotePort.ToString(
				System.Globalization.CultureInfo.InvariantCulture)
			: prompt.RemoteAddress;
		Target.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
			Properties.Resources.PromptTarget, target);
		ProgramPath.Text = prompt.Path;
	}

	public Prompt Prompt { get; }
	public event Action<PromptWindow, PromptDecision>? Decided;
	/// <summary>
	/// Returns true only for the first call. The button handlers close the window only then, so a
	/// click after a decision or after Withdraw neither raises Decided again nor closes twice.
	/// </summary>
	bool Decide(PromptDecision decision) {
		if (_decided) return false;
		_decided = true;
		Decided?.Invoke(this, decision);
		return true;
	}

	void Allow_Click(object sender, RoutedEventArgs e)
	{ if (Decide(PromptDecision.Allow)) Close(); }

	void AllowOnce_Click(object sender, RoutedEventArgs e)
	{ if (Decide(PromptDecision.AllowOnce)) Close(); }

	void Block_Click(object sender, RoutedEventArgs e)
	{ if (Decide(PromptDecision.Block)) Close(); }

	/// <summary>
	/// Any close that did not come from a button reports Later. After a button or Withdraw, this
	/// Decide call returns false and raises nothing.
	/// </summary>
	protected override void OnClosed(EventArgs e) {
		Decide(PromptDecision.Later);
		base.OnClosed(e);
	}

	// Repair: this window's resolver is being wiped out; answering it
	// can no longer be correct.
	public void Withdraw() {
		// Decided is never raised for a withdrawn window, so listeners must not wait for it.
		_decided = true;
		Close();
	}
}

// Service unreachable: distinct from genuine I/O failures so the UI can
// offer repair/start.
public class ServiceUnavailableException : IOException {
	public ServiceUnavailableException(ServiceProblem problem, string message,
		Exception? inner = null) : base(message, inner) {
		Problem = problem;
	}

	public ServiceProblem Problem { get; }
}

/// <summary>
/// Reported when the hello reply names a different build. It carries Problem VersionMismatch, so
/// handlers catching the base type receive it too.
/// </summary>
public sealed class ServiceVersionMismatchException : ServiceUnavailableException {
	public ServiceVersionMismatchException(string message)
		: base(ServiceProblem.VersionMismatch, message, null) {
	}
}

public sealed class ServiceClient : IServiceClient, IAsyncDisposable {
	/// <summary>
	/// Only one exchange may use the shared pipe at a time. Each reply is read before the next
	/// request is written, which is what the id check relies on.
	/// </summary>
	readonly SemaphoreSlim _gate = new(1);
	/// <summary>
	/// Null until a connection passes every check, and reset to null whenever the connection is
	/// found broken or out of step.
	/// </summary>
	NamedPipeClientStream? _pipe;

	[System.Runtime.InteropServices.DllImport(
		"kernel32.dll", SetLastError = true)]
	static extern bool GetNamedPipeServerProcessId(
		Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);

	const uint ScManagerConnect = 1, ServiceQueryConfig = 1, ServiceQueryStatus = 4;
	const int ErrorServiceDoesNotExist = 1060, ErrorServiceAlreadyRunning = 1056,
		ErrorCancelled = 1223, ErrorInsufficientBuffer = 122;
	[System.Runtime.InteropServices.DllImport(
		"advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
		SetLastError = true)]
	static extern nint OpenSCManagerW(string? machine, string? database, uint access);
	[System.Runtime.InteropServices.DllImport(
		"advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
		SetLastError = true)]
	static extern nint OpenServiceW(nint manager, string name, uint access);
	[System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
	static extern bool QueryServiceStatusEx(
		nint service, int level, byte[] buffer, int size, out int needed);
	[System.Runtime.InteropServices.DllImport(
		"advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
		SetLastError = true)]
	static extern bool QueryServiceConfigW(nint service, nint config, int size,
		out int needed);
	[System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = false)]
	static extern bool CloseServiceHandle(nint handle);

	/// <summary>
	/// Reflects only the pipe state; it does not query the service.
	/// </summary>
	public bool Connected => _pipe?.IsConnected ?? false;

	public async Task<T> RequestAsync<T>(string method, object? data, CancellationToken token) {
		// The wait happens before the try, so a cancelled wait never reaches the Release for a
		// slot it does not hold.
		await _gate.WaitAsync(token);
		try {
			await ConnectAsync(token);
			var id = Guid.NewGuid().ToString("N");
			await PipeWire.WriteAsync(_pipe!, new RpcRequest(
				id, method, DataJson.Element(data)), token);
			var response = await PipeWire.ReadAsync<RpcResponse>(_pipe!, token);
			// Each request carries a fresh id; a reply with another id belongs to an earlier
			// exchange, so the stream is out of step and the connection is dropped.
			if (response.Id != id) {
				_pipe?.Dispose();
				_pipe = null;
				throw new IOException(Properties.Resources.ServiceResponseGenerationMismatch);
			}
			// The service's error text becomes an IOException; the catch below keeps the pipe,
			// because it is still connected.
			if (!response.Success)
				throw new IOException(response.Error);
			// A JSON null result counts as an error, so a successful call never returns null.
			return response.Data.Deserialize<T>(DataJson.Options)
				?? throw new IOException(Properties.Resources.ServiceResponseEmpty);
		} catch (OperationCanceledException) {
			// Cancellation can leave a request written and its reply unread, so the pipe is
			// discarded rather than reused out of step.
			_pipe?.Dispose();
			_pipe = null;
			throw;
		} catch (IOException) {
			// Drop the pipe only when it is broken; service errors keep the
			// healthy connection.
			if (_pipe?.IsConnected != true) {
				_pipe?.Dispose();
				_pipe = null;
			}
			throw;
		} finally {
			_gate.Release();
		}
	}

	async Task ConnectAsync(CancellationToken token) {
		if (_pipe?.IsConnected ?? false) return;
		_pipe?.Dispose();
		_pipe = null;
		// Looking the service up first means not installed, installed elsewhere and stopped are
		// reported as such, rather than as a connect timeout.
		var registered = RegisteredService();
		const PipeAccessRights rights = PipeAccessRights.ReadData
			| PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
			| PipeAccessRights.WriteAttributes;
		// Identification level lets the server learn the client's identity but not act as it.
		var pipe = new NamedPipeClientStream(".", "Qualarix.AppFirewall.Service.v1",
			rights, PipeOptions.Asynchronous,
			System.Security.Principal.TokenImpersonationLevel.Identification,
			HandleInheritability.None);
		try {
			using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
			// Connecting is limited to one second; the linked source still honours the caller's
			// token.
			limit.CancelAfter(TimeSpan.FromSeconds(1));
			await pipe.ConnectAsync(limit.Token);
		} catch (Exception ex) when (ex is OperationCanceledException or TimeoutException
				or IOException or UnauthorizedAccessException) {
			pipe.Dispose();
			// A cancellation by the caller propagates as such; a timeout, I/O or access failure
			// becomes NotRunning.
			token.ThrowIfCancellationRequested();
			throw NotRunning(ex);
		}
		// Native pipe owner == the registered service process.
		if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)
				|| (pid != registered.Pid && pid != RegisteredService().Pid)) {
			// The owner PID is compared with the lookup made before connecting and, only if that
			// differs, with a fresh lookup, which covers a service restarted in between. A pipe
			// served by any other process is refused.
			pipe.Dispose();
			throw new ServiceUnavailableException(ServiceProblem.IdentityMismatch,
				Properties.Resources.ServiceIdentityMismatch);
		}
		// Check the service build with a hello exchange.
		try {
			using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
			limit.CancelAfter(TimeSpan.FromSeconds(5));
			// The hello carries this UI's build and its UI culture name, within a five-second
			// limit of its own.
			await PipeWire.WriteAsync(pipe, new RpcRequest("hello", "hello",
				DataJson.Element(new HelloRequest(ServiceIdentity.Build,
					System.Globalization.CultureInfo.CurrentUICulture.Name))), limit.Token);
			var hello = await PipeWire.ReadAsync<RpcResponse>(pipe, limit.Token);
			var build = hello.Success
				? hello.Data.Deserialize<HelloResponse>(DataJson.Options)?.Build
				: null;
			// The service must run exactly this build.
			if (build != ServiceIdentity.Build)
				throw new ServiceVersionMismatchException(Properties.Resources.ServiceVersionMismatch);
		} catch (Exception ex) when (ex is not ServiceVersionMismatchException) {
			// Any other failure, including the five-second limit, becomes NotRunning unless the
			// caller cancelled.
			pipe.Dispose();
			token.ThrowIfCancellationRequested();
			throw NotRunning(ex);
		} catch {
			// A version mismatch is passed on to the caller.
			pipe.Dispose();
			throw;
		}
		// The pipe is stored only after both the PID check and the build check pass.
		_pipe = pipe;
	}

	static ServiceUnavailableException NotRunning(Exception? inner = null) =>
		new(ServiceProblem.NotRunning, Properties.Resources.ServiceUnavailable, inner);

	// Service manager lookup: distinguishes not installed, installed
	// elsewhere and not running; returns the service's PID and binary path.
	static (uint Pid, string Path) RegisteredService() {
		var manager = OpenSCManagerW(null, null, ScManagerConnect);
		if (manager == 0) throw NotRunning();
		try {
			var service = OpenServiceW(manager, "Qualarix.AppFirewall",
				ServiceQueryConfig | ServiceQueryStatus);
			// Error 1060 means not installed; any other failure to open, such as access denied, is
			// reported as not running.
			if (service == 0) {
				var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				throw error == ErrorServiceDoesNotExist
					? new ServiceUnavailableException(
						ServiceProblem.NotInstalled,
						Properties.Resources.ServiceNotInstalled)
					: NotRunning();
			}
			try {
				// A path that differs (ignoring case) from the expected one means another
				// installation; the message names that installation's directory.
				var path = BinaryPath(service);
				if (!path.Equals(ServiceIdentity.ServicePath,
						StringComparison.OrdinalIgnoreCase))
					throw new ServiceUnavailableException(
						ServiceProblem.Elsewhere,
						string.Format(System.Globalization.CultureInfo.CurrentCulture,
							Properties.Resources.ServiceElsewhere, Path.GetDirectoryName(path)));
				// Nine DWORDs make 36 bytes. Offset 4 holds the current state, where 4 means
				// running, and offset 28 holds the process id.
				var status = new byte[36];
				// SC_STATUS_PROCESS_INFO: SERVICE_STATUS_PROCESS, nine DWORDs.
				if (!QueryServiceStatusEx(service, 0, status, status.Length, out _))
					throw NotRunning();
				// Only a running service (SERVICE_RUNNING) has a usable PID.
				if (BitConverter.ToInt32(status, 4) != 4)
					throw NotRunning();
				return (BitConverter.ToUInt32(status, 28), path);
			} finally {
				// The service handle is closed before the manager handle, in reverse order of
				// opening.
				CloseServiceHandle(service);
			}
		} finally {
			CloseServiceHandle(manager);
		}
	}

	static string BinaryPath(nint service) {
		// The first call, with no buffer, must fail with error 122 and report the size needed; any
		// other outcome counts as not running.
		QueryServiceConfigW(service, 0, 0, out var needed);
		if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() != ErrorInsufficientBuffer
				|| needed <= 0)
			throw NotRunning();
		// The string the struct points to lies inside this same buffer, so the whole reported size
		// is allocated and kept until the read finishes.
		var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(needed);
		try {
			if (!QueryServiceConfigW(service, buffer, needed, out var actual))
				throw NotRunning();
			// QUERY_SERVICE_CONFIGW: DWORD type, DWORD start, DWORD error,
			// pointer binary-path-name at x86/x64 offset 12/16.
			var pointer = System.Runtime.InteropServices.Marshal.ReadIntPtr(
				buffer, IntPtr.Size == 8 ? 16 : 12);
			var value = System.Runtime.InteropServices.Marshal.PtrToStringUni(pointer)
				?? "";
			value = value.Trim();
			// A quoted command keeps the text between the quotes: "C:\Svc\run.exe" -k gives
			// C:\Svc\run.exe, and a missing closing quote just trims the quotes.
			if (value.StartsWith('"')) {
				var quote = value.IndexOf('"', 1);
				return quote > 0 ? value[1..quote] : value.Trim('"');
			}
			// An unquoted command is cut after the first .exe: C:\Svc\run.exe -k gives
			// C:\Svc\run.exe. Without .exe, or with .exe at the very start, the whole string is
			// kept.
			var exe = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
			return exe > 0 ? value[..(exe + 4)] : value;
		} finally {
			System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
		}
	}

	// Start the installed service from an unelevated UI through an
	// elevated `sc start`.
	public static async Task<bool> StartServiceAsync(CancellationToken token) {
		// The runas verb only takes effect through the shell, hence UseShellExecute.
		var info = new ProcessStartInfo(Path.Combine(
			Environment.SystemDirectory, "sc.exe")) {
			UseShellExecute = true,
			Verb = "runas",
			WindowStyle = ProcessWindowStyle.Hidden,
		};
		info.ArgumentList.Add("start");
		info.ArgumentList.Add("Qualarix.AppFirewall");
		Process process;
		try {
			process = Process.Start(info)
				?? throw NotRunning();
		} catch (System.ComponentModel.Win32Exception ex)
			when (ex.NativeErrorCode == ErrorCancelled) {
			// Error 1223 means the user declined elevation; that is reported as false rather than
			// as an error.
			return false;
		}
		using (process) {
			await process.WaitForExitAsync(token);
			// Exit code 1056, already running, counts as success alongside 0; other codes are
			// turned into their system message.
			if (process.ExitCode is not 0 and not ErrorServiceAlreadyRunning)
				throw new IOException(string.Format(
					System.Globalization.CultureInfo.CurrentCulture,
					Properties.Resources.StartServiceFailed,
					new System.ComponentModel.Win32Exception(process.ExitCode).Message));
			return true;
		}
	}

	public ValueTask DisposeAsync() {
		_pipe?.Dispose();
		_pipe = null;
		_gate.Dispose();
		return ValueTask.CompletedTask;
	}
}
