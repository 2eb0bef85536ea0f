/*
 * Declares P/Invoke entry points for logging on a Windows account, impersonating its token and
 * closing that handle; SetLastError lets callers read the failure code through
 * Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace WcfService1TestUploader
{
    // The Windows calls that Service1.impersonateWebUser makes; they exist on Windows only.
    public class ImpersonateWebUserCls
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
