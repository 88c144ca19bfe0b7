using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using App.Text;
using Microsoft.Win32.SafeHandles;

namespace App
{
    internal static class AdminChecker
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivilege state, int length, IntPtr previous, IntPtr returnLength);

        [DllImport("ntdll.dll")]
        private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivilege { public int Count; public long Luid; public int Attributes; }

        /// <summary>
        /// Purges the standby list (system memory list information 80, command 4), which needs the
        /// profile-single-process privilege; any failure is a Win32Exception.
        /// </summary>
        internal static string ClearStandbyList()
        {
            SafeAccessTokenHandle token;
            using (var self = System.Diagnostics.Process.GetCurrentProcess())
                if (!TweakGuard.ElevatedChannel.OpenProcessToken(self.SafeHandle, 0x28, out token)) throw new Win32Exception();
            using (token)
            {
                var privilege = new TokenPrivilege { Count = 1, Attributes = 2 };
                if (!LookupPrivilegeValue(null, "SeProfileSingleProcessPrivilege", out privilege.Luid)
                    || !AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero)
                    || Marshal.GetLastWin32Error() != 0) throw new Win32Exception();
            }
            int command = 4;
            int status = NtSetSystemInformation(80, ref command, sizeof(int));
            if (status != 0) throw new Win32Exception(status);
            return StringTable.LoadText676();
        }
    }
}
