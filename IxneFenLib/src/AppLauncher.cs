using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IxneFenLib
{
    /// <summary>
    /// Starts a program in the active console session, as its logged-on user, from a service.
    /// </summary>
    public static class AppLauncher
    {
        const uint noSession = 0xFFFFFFFF;
        const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("userenv.dll", SetLastError = true)]
        static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Runs cmdLine in the user's own environment, not the caller's. Throws
        /// NoUserSessionException when no user is logged on; true when the process started.
        /// </summary>
        public static bool StartProcessAsCurrentUser(string cmdLine, string workDir)
        {
            IntPtr userToken;
            uint sessionId = WTSGetActiveConsoleSessionId();
            if ((noSession == sessionId) || !WTSQueryUserToken(sessionId, out userToken))
            {
                throw new NoUserSessionException("No user is logged on");
            }

            IntPtr environment = IntPtr.Zero;
            bool started = false;
            try
            {
                if (CreateEnvironmentBlock(out environment, userToken, false))
                {
                    STARTUPINFO startupInfo = new STARTUPINFO();
                    startupInfo.cb = Marshal.SizeOf(startupInfo);
                    startupInfo.lpDesktop = @"winsta0\default";
                    PROCESS_INFORMATION processInfo;
                    started = CreateProcessAsUser(userToken, null, new StringBuilder(cmdLine), IntPtr.Zero, IntPtr.Zero, false,
                        CREATE_UNICODE_ENVIRONMENT, environment, workDir, ref startupInfo, out processInfo);
                    if (started)
                    {
                        CloseHandle(processInfo.hThread);
                        CloseHandle(processInfo.hProcess);
                    }
                }
            }
            finally
            {
                if (IntPtr.Zero != environment)
                {
                    DestroyEnvironmentBlock(environment);
                }
                CloseHandle(userToken);
            }
            return started;
        }
    }
}
