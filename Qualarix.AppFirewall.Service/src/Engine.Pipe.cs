using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

internal sealed partial class Engine
{
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, [Out] char[] path, ref uint size);

	/// <summary>
	/// One client connection: authorization is decided once, plans live only as long as the
	/// connection, and replies are written in the language the client named in its hello. A failed
	/// request is answered with its message; a broken frame or the client leaving ends the
	/// connection, and nothing escapes, as DisposeAsync waits on this task.
	/// </summary>
	private async Task ServeAsync(NamedPipeServerStream pipe)
	{
		await using (pipe.ConfigureAwait(false))
		{
			try
			{
				(bool authorized, string refusal) = Authorize(pipe);
				Dictionary<string, ChangePlan> plans = [];
				CultureInfo? culture = null;
				while (!_stop.IsCancellationRequested)
				{
					RpcRequest request = await PipeWire.ReadAsync<RpcRequest>(pipe, _stop.Token).ConfigureAwait(false);
					if (request.Method == "hello")
						culture = ClientCulture(request) ?? culture;
					if (culture is not null)
						CultureInfo.CurrentUICulture = culture;
					RpcResponse response;
					try
					{
						if (!ValidId(request.Id))
							throw new IOException(Strings.RequestIdInvalid);
						if (!authorized && request.Method is not ("hello" or "status"))
							throw new IOException((Strings.OnlyAdministratorsCanChange + " " + refusal).TrimEnd());
						object result = await HandleAsync(request, plans, authorized).ConfigureAwait(false);
						response = new RpcResponse(request.Id, true, DataJson.Element(result));
					}
					catch (Exception exception) when (!_stop.IsCancellationRequested)
					{
						// A default JsonElement cannot be written, so a failure carries a JSON null.
						response = new RpcResponse(request.Id ?? "", false, DataJson.Element(null), exception.Message);
					}
					await PipeWire.WriteAsync(pipe, response, _stop.Token).ConfigureAwait(false);
				}
			}
			catch (Exception)
			{
			}
		}
	}

	// The app sends "hello" for its handshake and a GUID in "N" form for every other request.
	private static bool ValidId(string? id) =>
		id == "hello" || Guid.TryParseExact(id, "N", out _);

	/// <summary>
	/// Authorized means an administrator running this install's app: the client's token is read
	/// through its identification-level impersonation, and its process image must be
	/// ServiceIdentity.ShellPath. Off Windows no Windows identity can be read, so no caller is
	/// authorized there.
	/// </summary>
	private static (bool Authorized, string Reason) Authorize(NamedPipeServerStream pipe)
	{
		if (!OperatingSystem.IsWindows())
			return (false, Strings.ClientTokenUnreadable);
		bool administrator = false;
		try
		{
			pipe.RunAsClient(() => administrator = OperatingSystem.IsWindows() && IsAdministrator());
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
			or System.Security.SecurityException)
		{
			return (false, Strings.ClientTokenUnreadable);
		}
		if (!administrator)
			return (false, "");
		if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint pid))
			return (false, Strings.ClientProcessUnreadable);
		// Query-limited access is enough for the image name, even for elevated clients.
		using SafeProcessHandle process = OpenProcess(0x1000, false, pid);
		if (process.IsInvalid)
			return (false, Strings.ClientProcessOpenFailedPrefix + new Win32Exception().Message);
		char[] buffer = new char[32768];
		uint length = (uint)buffer.Length;
		if (!QueryFullProcessImageNameW(process, 0, buffer, ref length))
			return (false, Strings.ClientImageUnreadable);
		return new string(buffer, 0, (int)length).Equals(ServiceIdentity.ShellPath, StringComparison.OrdinalIgnoreCase)
			? (true, "")
			: (false, Strings.ClientNotProductApp);
	}

	[SupportedOSPlatform("windows")]
	private static bool IsAdministrator()
	{
		using WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
		return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
	}
}
