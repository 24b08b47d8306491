namespace Qualarix.AppFirewall;

/// <summary>
/// The service as the windows see it: one request at a time over the pipe. MainWindow takes any
/// implementation, so a host can give it a client other than the pipe one.
/// </summary>
public interface IServiceClient : IAsyncDisposable {
	/// <summary>
	/// True while a connection that passed the identity and build checks is open.
	/// </summary>
	bool Connected { get; }

	/// <summary>
	/// Sends one request and returns its reply; a failed reply or a broken pipe throws IOException.
	/// </summary>
	Task<T> RequestAsync<T>(string method, object? data, CancellationToken token);
}

/// <summary>
/// Why the service can't be used; each value gets its own banner or message.
/// </summary>
public enum ServiceProblem {
	/// <summary>Installed here but not running or not answering: Start service can help.</summary>
	NotRunning,
	NotInstalled,
	/// <summary>The registered service runs from another folder than this app's.</summary>
	Elsewhere,
	/// <summary>The pipe is owned by a process other than the registered service.</summary>
	IdentityMismatch,
	/// <summary>The service answered the hello with another build.</summary>
	VersionMismatch,
}

/// <summary>
/// The user's answer in a prompt window; closing the window without a button is Later.
/// </summary>
public enum PromptDecision {
	Allow,
	AllowOnce,
	Block,
	Later,
}
