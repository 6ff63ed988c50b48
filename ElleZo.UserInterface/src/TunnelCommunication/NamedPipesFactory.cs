/*
 * Creates and opens the Windows named pipes that this UI process uses to talk to the VPN plug-in
 * background task and to other UI processes in the same logon session. The tunnel server finds the
 * one plug-in task host whose executable sits in the folder two levels above this executable,
 * reads its AppContainer SID and session ID from its token, and uses them to build both the pipe
 * path and its security descriptor. The front-to-front server and client both build a pipe name
 * that ends with the current process's session ID, so they reach each other. Every server pipe
 * goes through CreateNamedPipeServerStream.
 */
using Microsoft.Win32.SafeHandles;
using ElleZo.Shared.Native;
using ElleZo.Shared.NamedPipes;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.Kernel32;
using static ElleZo.Shared.Native.NativeMethods;

namespace ElleZo.UserInterface.TunnelCommunication
{
	public sealed class NamedPipesFactory : INamedPipesFactory
	{
		(NamedPipeServerStream namedPipeServerStream, int remoteProcessId) INamedPipesFactory.CreateTunnelToFrontNamedPipeServer(Func<int, string> getBasePipeNameFromProcessId)
		{
			string baseDirectoryPath;
			using (var currentProcess = Process.GetCurrentProcess())
			{
				var currentProcessPath = ProcessHelpers.GetExecutablePathForProcessId(currentProcess.Id);
				if (currentProcessPath == null)
				{
					throw new InvalidOperationException("Could not find path for executable");
				}

				// Two GetDirectoryName calls strip the file name and then one folder; for
				// X\A\app.exe the base directory is X.
				baseDirectoryPath = Path.GetDirectoryName(Path.GetDirectoryName(currentProcessPath));

				var vpnPluginProcesses = Process.GetProcessesByName("ElleZo.VpnPlugin.TaskHost");
				// SingleOrDefault throws InvalidOperationException if more than one task host runs
				// from the base directory, and returns null if none does.
				using var process = vpnPluginProcesses.SingleOrDefault(x =>
				{
					var processPath = ProcessHelpers.GetExecutablePathForProcessId(x.Id);
					if (processPath == null)
					{
						return false;
					}

					var folder = Path.GetDirectoryName(processPath);
					return string.Equals(baseDirectoryPath, folder, StringComparison.OrdinalIgnoreCase);
				});

				if (process == null)
				{
					throw new InvalidOperationException("Could not find background task process for VPN plugin");
				}

				var namedPipeBaseName = getBasePipeNameFromProcessId(process.Id);

				// Limited query rights are enough to open the token; the true argument makes the
				// safe handle close the process handle on dispose.
				using var processHandle = new SafeHPROCESS(new HPROCESS(NativeMethods.OpenProcess(ProcessAccessFlags.PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id)), true);
				if (processHandle.IsInvalid)
				{
					throw new Win32Exception();
				}

				if (!AdvApi32.OpenProcessToken(processHandle, AdvApi32.TokenAccess.TOKEN_QUERY, out var processToken))
				{
					throw new Win32Exception();
				}

				using (processToken)
				{
					var appContainerSid = GetAppContainerSidStringFromProcessToken(processToken);
					uint sessionId = processToken.GetInfo<uint>(AdvApi32.TOKEN_INFORMATION_CLASS.TokenSessionId);

					// In SDDL terms this grants generic all to Everyone, to all application
					// packages and to the plug-in's AppContainer SID, and sets a low mandatory
					// integrity label, so the sandboxed plug-in can open the pipe.
					var sddl = $@"D:(A;;GA;;;WD)(A;;GA;;;AC)(A;;GA;;;{appContainerSid})S:(ML;;;;;LW)";
					// The pipe is created inside the plug-in's per-session AppContainer
					// named-object namespace, which is the namespace the plug-in sees as its own
					// pipe names.
					var fullPipeName = $@"\\?\pipe\Sessions\{sessionId}\AppContainerNamedObjects\{appContainerSid}\{namedPipeBaseName}";

					var namedPipeServerStream = CreateNamedPipeServerStream(fullPipeName, sddl, 1);

					return (namedPipeServerStream, remoteProcessId: process.Id);
				}
			}
		}

		NamedPipeServerStream INamedPipesFactory.CreateFrontToFrontNamedPipeServer(string basePipeName)
		{
			uint sessionId = GetSessionIdForCurrentProcess();

			var sddl = @"D:(A;;GA;;;WD)(A;;GA;;;AC)S:(ML;;;;;LW)";
			var frontIntercomPipeName = PipeNames.GetFrontIntercomPipeName();
			var fullPipeName = $@"\\?\pipe\{frontIntercomPipeName}-session-{sessionId}";

			// Up to four instances of this pipe may exist at once, unlike the single-instance
			// tunnel pipe.
			var namedPipeServerStream = CreateNamedPipeServerStream(fullPipeName, sddl, 4);
			return namedPipeServerStream;
		}

		NamedPipeClientStream INamedPipesFactory.CreateFrontToFrontNamedPipeClient(string basePipeName)
		{
			uint sessionId = GetSessionIdForCurrentProcess();

			var frontIntercomPipeName = PipeNames.GetFrontIntercomPipeName();
			// No \\?\pipe\ prefix here, because NamedPipeClientStream builds the pipe path itself
			// from the server "." and this name.
			var fullPipeName = $@"{frontIntercomPipeName}-session-{sessionId}";

			var namedPipeClientStream = new NamedPipeClientStream(".", fullPipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.None, HandleInheritability.None);
			return namedPipeClientStream;
		}

		public int GetRemoteProcessId(NamedPipeServerStream namedPipeServerStream)
		{
			// Win32Exception takes its message from the last Win32 error set by the failed call.
			if (!NativeMethods.GetNamedPipeClientProcessId(namedPipeServerStream.SafePipeHandle.DangerousGetHandle(), out int remoteProcessId))
			{
				throw new Win32Exception();
			}
			return remoteProcessId;
		}

		public int GetRemoteProcessId(NamedPipeClientStream namedPipeClientStream)
		{
			if (!NativeMethods.GetNamedPipeServerProcessId(namedPipeClientStream.SafePipeHandle.DangerousGetHandle(), out int remoteProcessId))
			{
				throw new Win32Exception();
			}
			return remoteProcessId;
		}

		private static uint GetSessionIdForCurrentProcess()
		{
			using (SafeHPROCESS processHandle = new SafeHPROCESS(new HPROCESS(NativeMethods.OpenProcess(ElleZo.Shared.Native.NativeMethods.ProcessAccessFlags.PROCESS_QUERY_LIMITED_INFORMATION, false, Process.GetCurrentProcess().Id)), true))
			{
				if (processHandle.IsInvalid)
				{
					throw new Win32Exception();
				}

				if (!AdvApi32.OpenProcessToken(processHandle, AdvApi32.TokenAccess.TOKEN_QUERY, out var processToken))
				{
					throw new Win32Exception();
				}

				using (processToken)
				{
					uint sessionId = processToken.GetInfo<uint>(AdvApi32.TOKEN_INFORMATION_CLASS.TokenSessionId);
					return sessionId;
				}
			}
		}

		/// <summary>
		/// The pipe is overlapped and duplex, uses blocking mode, refuses remote clients, has 256
		/// KiB (262144-byte) in and out buffers and a 20000 ms default timeout.
		/// </summary>
		private static NamedPipeServerStream CreateNamedPipeServerStream(string fullPipeName, string sddl, uint maxInstances)
		{
			using var securityDescriptor = AdvApi32.ConvertStringSecurityDescriptorToSecurityDescriptor(sddl);
			SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES
			{
				bInheritHandle = false,
				lpSecurityDescriptor = (PSECURITY_DESCRIPTOR)securityDescriptor.DangerousGetHandle(),
				nLength = (int)securityDescriptor.Size
			};

			var safePipeHandle = new SafePipeHandle(NativeMethods.CreateNamedPipe(
			fullPipeName,
			NativeMethods.PipeOpenModeFlags.FILE_FLAG_OVERLAPPED | NativeMethods.PipeOpenModeFlags.PIPE_ACCESS_DUPLEX,
			NativeMethods.PipeModeFlags.PIPE_WAIT | NativeMethods.PipeModeFlags.PIPE_REJECT_REMOTE_CLIENTS,
			maxInstances,
			256 * 1024,
			256 * 1024,
			(uint)TimeSpan.FromSeconds(20).TotalMilliseconds,
			securityAttributes
			), true);
			if (safePipeHandle.IsInvalid)
			{
				throw new Win32Exception();
			}

			try
			{
				var namedPipeServerStream = new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, safePipeHandle);
				// After this line the finally block disposes the handle only if the stream
				// constructor threw, so the handle is closed exactly once.
				safePipeHandle = null; // Ownership transferred to NamedPipeServerStream
				return namedPipeServerStream;
			}
			finally
			{
				if (safePipeHandle is not null)
				{
					safePipeHandle.Dispose();
				}
			}
		}

		private static string GetAppContainerSidStringFromProcessToken(AdvApi32.SafeHTOKEN processToken)
		{
			// Get required length for struct
			if (!AdvApi32.GetTokenInformation(processToken, AdvApi32.TOKEN_INFORMATION_CLASS.TokenAppContainerSid, IntPtr.Zero, 0, out int tokenInformationLength)
				&& Win32Error.GetLastError() is Win32Error e && e != Win32Error.ERROR_INSUFFICIENT_BUFFER && e != Win32Error.ERROR_BAD_LENGTH)
			{
				e.ThrowIfFailed();
			}

			using var tokenAppContainerInformation = new SafeCoTaskMemStruct<AdvApi32.TOKEN_APPCONTAINER_INFORMATION>(tokenInformationLength);
			Win32Error.ThrowLastErrorIfFalse(AdvApi32.GetTokenInformation(processToken, AdvApi32.TOKEN_INFORMATION_CLASS.TokenAppContainerSid, tokenAppContainerInformation, tokenInformationLength, out _));
			AdvApi32.TOKEN_APPCONTAINER_INFORMATION tokenAppContainerInformationValue = tokenAppContainerInformation.Value;

			// The SID string is used in both the SDDL and the pipe path.
			var appContainerSid = tokenAppContainerInformationValue.TokenAppContainer.ToString("D");
			return appContainerSid;
		}
	}
}
