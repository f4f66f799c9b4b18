/*
 * Declares the kernel32, user32 and uxtheme functions, flag values and structs needed to start a
 * child process with chosen standard handles and environment, wait for it, read its exit code or
 * end it, bring a window forward, and set menu theming. Callers fill SECURITY_ATTRIBUTES and
 * STARTUPINFO and pass them by ref. The process, thread and file handles these calls return must
 * be closed with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Quavonix
{
    // The Win32 calls the tray makes, with Windows' own signatures.
    internal static class Native
    {
        /// <summary>
        /// Passed to WaitForSingleObject to wait with no timeout.
        /// </summary>
        public const uint INFINITE = 0xFFFFFFFF;
        public const uint DUPLICATE_SAME_ACCESS = 0x2;
        public const uint FILE_SHARE_READ = 0x1, FILE_SHARE_WRITE = 0x2, FILE_SHARE_DELETE = 0x4;
        public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
        public const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Set in STARTUPINFO.dwFlags so the child takes hStdInput, hStdOutput and hStdError; those
        /// handles must be inheritable and CreateProcess called with bInheritHandles true.
        /// </summary>
        public const int STARTF_USESTDHANDLES = 0x100;
        /// <summary>
        /// Combined with | into dwCreationFlags; the Unicode flag is required when lpEnvironment
        /// points to a UTF-16 block.
        /// </summary>
        public const uint CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x08000000;
        public const int SW_RESTORE = 9;
        /// <summary>
        /// CreateFile signals failure with this value, not with zero, so its result must be
        /// compared against it.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Must hold the struct's size, from Marshal.SizeOf.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            /// <summary>
            /// Must hold Marshal.SizeOf of this struct before CreateProcess reads it.
            /// </summary>
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// Returns a pseudo-handle that needs no CloseHandle and can serve as either process in
        /// DuplicateHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        // The machine the process runs as comes first, then the native one.
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool IsWow64Process2(IntPtr hProcess, out ushort processMachine, out ushort nativeMachine);

        /// <summary>
        /// With DUPLICATE_SAME_ACCESS, dwDesiredAccess is ignored; bInheritHandle true yields a
        /// copy a child can inherit.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DuplicateHandle(IntPtr hSourceProcessHandle, IntPtr hSourceHandle, IntPtr hTargetProcessHandle,
            out IntPtr lpTargetHandle, uint dwDesiredAccess, bool bInheritHandle, uint dwOptions);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            ref SECURITY_ATTRIBUTES lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The command line is a StringBuilder because CreateProcessW may write into that buffer;
        /// PROCESS_INFORMATION comes back holding two open handles.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateProcess(string lpApplicationName, StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        /// <summary>
        /// IsIconic reports a minimized window, which ShowWindow with SW_RESTORE brings back before
        /// SetForegroundWindow.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        // Exported by ordinal only.
        [DllImport("uxtheme.dll", EntryPoint = "#135")]
        public static extern int SetPreferredAppMode(int mode);

        [DllImport("uxtheme.dll", EntryPoint = "#136")]
        public static extern void FlushMenuThemes();
    }
}
