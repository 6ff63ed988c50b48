/*
 * Declares the native token and security-descriptor calls, and safe handle classes that own what
 * those calls return. OpenProcessToken gives a SafeHTOKEN; GetInfo reads fixed-size token
 * information from it; disposing the handle closes the token. Security descriptors and SID strings
 * from the system are freed with LocalFree when their handles are disposed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;

namespace ElleZo.UserInterface.TunnelCommunication;

/// <summary>
/// The advapi32 token and security descriptor calls NamedPipesFactory makes.
/// </summary>
internal static class AdvApi32
{
    /// <summary>
    /// Flags, so access rights can be combined.
    /// </summary>
    [Flags]
    public enum TokenAccess : uint
    {
        TOKEN_QUERY = 0x0008,
    }

    public enum TOKEN_INFORMATION_CLASS
    {
        TokenSessionId = 12,
        TokenAppContainerSid = 31,
    }

    /// <summary>
    /// Sequential layout matches the native struct, so Marshal.PtrToStructure can read it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_APPCONTAINER_INFORMATION
    {
        public PSID TokenAppContainer;
    }

    public sealed class SafeHTOKEN : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle own the token and release it on dispose.
        /// </summary>
        public SafeHTOKEN() : base(true)
        {
        }

        /// <summary>
        /// Allocates exactly SizeOf&lt;T&gt; unmanaged bytes, has the system fill them, then copies
        /// them into T. For TokenSessionId read as uint, that is 4 bytes.
        /// </summary>
        public T GetInfo<T>(TOKEN_INFORMATION_CLASS informationClass) where T : unmanaged
        {
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            try
            {
                // SetLastError lets the parameterless Win32Exception pick up the call's error
                // code.
                if (!GetTokenInformation(this, informationClass, buffer, Marshal.SizeOf<T>(), out _))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                return Marshal.PtrToStructure<T>(buffer);
            }
            finally
            {
                // The buffer is freed on success and on throw alike.
                Marshal.FreeHGlobal(buffer);
            }
        }

        protected override bool ReleaseHandle() => CloseHandle(handle);
    }

    public sealed class SafePSECURITY_DESCRIPTOR : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafePSECURITY_DESCRIPTOR() : base(true)
        {
        }

        /// <summary>
        /// Only the conversion below sets it, from the size the system reports.
        /// </summary>
        public uint Size { get; internal set; }

        /// <summary>
        /// LocalFree returns null on success, so the comparison reports whether the release worked.
        /// </summary>
        protected override bool ReleaseHandle() => LocalFree(handle) == IntPtr.Zero;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(SafeHandle processHandle, TokenAccess desiredAccess, out SafeHTOKEN tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(SafeHTOKEN tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

    /// <summary>
    /// EntryPoint is needed because the managed name differs from the exported W function.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW")]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorNative(string stringSecurityDescriptor, uint stringSdRevision, out SafePSECURITY_DESCRIPTOR securityDescriptor, out uint securityDescriptorSize);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertSidToStringSid(PSID sid, out SafeLocalString stringSid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// SDDL revision 1 is the only one there is.
    /// </summary>
    public static SafePSECURITY_DESCRIPTOR ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl)
    {
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorNative(sddl, 1, out var securityDescriptor, out var size))
        {
            throw new System.ComponentModel.Win32Exception();
        }
        securityDescriptor.Size = size;
        return securityDescriptor;
    }

    /// <summary>
    /// The SID in its "S-1-…" string form (the only format used, "D").
    /// </summary>
    public static string ToString(this PSID sid, string format)
    {
        // The system allocates the string; SafeLocalString frees it with LocalFree.
        if (!ConvertSidToStringSid(sid, out var stringSid))
        {
            throw new System.ComponentModel.Win32Exception();
        }
        // The handle is disposed only after the text is copied into a managed string.
        using (stringSid)
        {
            return Marshal.PtrToStringUni(stringSid.DangerousGetHandle());
        }
    }

    private sealed class SafeLocalString : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeLocalString() : base(true)
        {
        }

        protected override bool ReleaseHandle() => LocalFree(handle) == IntPtr.Zero;
    }
}
