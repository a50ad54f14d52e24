/*
 * Suspends and resumes all threads of a process through the ntdll functions NtSuspendProcess and
 * NtResumeProcess, using a process handle supplied by the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace MultiFormatConverter.Utils
{
    public static class NativeProcessApi
    {
        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtSuspendProcess(IntPtr processHandle);

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int NtResumeProcess(IntPtr processHandle);

        public static bool SuspendProcess(IntPtr processHandle)
        {
            try
            {
                int ntStatus = NtSuspendProcess(processHandle);
                // An NTSTATUS of 0 means success. Any other status, or an exception such as a
                // failure to find the entry point, gives false.
                return ntStatus == 0;
            }
            catch
            {
                return false;
            }
        }

        public static bool ResumeProcess(IntPtr processHandle)
        {
            try
            {
                int ntStatus = NtResumeProcess(processHandle);
                return ntStatus == 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
