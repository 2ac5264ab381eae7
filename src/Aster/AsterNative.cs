/*
 * Declares the Win32 and native imports the scanner needs, plus helpers that wrap them. ImagePath
 * opens a query-only process handle, reads the image path and closes the handle. TestSigningOn and
 * KernelDebuggerOn query NtQuerySystemInformation into small unmanaged buffers that they free
 * themselves, and return false on any non-zero status. LoadedDrivers uses a two-call pattern: one
 * call to size the buffer, a second to fill it. The helpers report API failures with empty or
 * false results instead of exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Aster
{
    /// <summary>P/Invoke surface used by the scanner.</summary>
    internal static class AsterNative
    {
        internal const uint PROCESS_TERMINATE = 0x0001;
        internal const uint PROCESS_VM_OPERATION = 0x0008;
        internal const uint PROCESS_VM_READ = 0x0010;
        internal const uint PROCESS_VM_WRITE = 0x0020;
        internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        internal const uint SYNCHRONIZE = 0x00100000;
        internal const uint LIST_MODULES_ALL = 0x03;
        internal const int SE_KERNEL_OBJECT = 6;
        internal const uint DACL_SECURITY_INFORMATION = 0x00000004;
        internal const uint PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000;
        internal const int SystemKernelDebuggerInformation = 35;
        internal const int SystemExtendedHandleInformation = 64;
        internal const int SystemCodeIntegrityInformation = 103;
        internal const uint CODEINTEGRITY_OPTION_TESTSIGN = 0x02;
        /// <summary>
        /// The unchecked cast is needed because 0xC0000004 is larger than int.MaxValue; NTSTATUS
        /// values are negative when read as int.
        /// </summary>
        internal const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);

        internal delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// One entry of the extended system handle table; the field order and sizes must stay as
        /// they are, because sequential layout maps them byte for byte onto native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HandleEntryEx
        {
            public IntPtr Object;
            public IntPtr UniqueProcessId;
            public IntPtr HandleValue;
            public uint GrantedAccess;
            public ushort CreatorBackTraceIndex;
            public ushort ObjectTypeIndex;
            public uint HandleAttributes;
            public uint Reserved;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CheckRemoteDebuggerPresent(IntPtr h, out bool present);
        [DllImport("kernel32.dll")]
        internal static extern bool IsDebuggerPresent();
        [DllImport("psapi.dll", SetLastError = true)]
        internal static extern bool EnumProcessModulesEx(IntPtr h, [Out] IntPtr[] mods, int cb, out int needed, uint filter);
        [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint GetModuleFileNameEx(IntPtr h, IntPtr mod, StringBuilder name, int size);
        [DllImport("psapi.dll", SetLastError = true)]
        internal static extern bool EnumDeviceDrivers([Out] IntPtr[] bases, int cb, out int needed);
        [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint GetDeviceDriverBaseName(IntPtr imageBase, StringBuilder name, int size);
        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, int revision, out IntPtr sd, out uint size);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool GetSecurityDescriptorDacl(IntPtr sd, out bool present, out IntPtr dacl, out bool defaulted);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern uint SetSecurityInfo(IntPtr handle, int objectType, uint securityInfo, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);
        [DllImport("kernel32.dll")]
        internal static extern IntPtr LocalFree(IntPtr p);
        [DllImport("ntdll.dll")]
        internal static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int returnLength);

        /// <summary>Full image path of a process (empty if not readable).</summary>
        internal static string ImagePath(int pid)
        {
            // Asks only for limited query rights, which is enough for QueryFullProcessImageName;
            // when the process cannot be opened (exited or protected), the result is "".
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return "";
            // The finally block closes the handle even if the path query throws.
            try { return ImagePathOf(h); } finally { CloseHandle(h); }
        }

        internal static string ImagePathOf(IntPtr h)
        {
            var sb = new StringBuilder(1024);
            // size is passed in as the buffer capacity in characters and comes back as the number
            // of characters written, so ToString(0, size) returns exactly the path.
            int size = sb.Capacity;
            if (!QueryFullProcessImageName(h, 0, sb, ref size)) return "";
            return sb.ToString(0, size);
        }

        /// <summary>Kernel code-integrity reports testsigning on (kernel allowed unsigned drivers).</summary>
        internal static bool TestSigningOn()
        {
            IntPtr buf = Marshal.AllocHGlobal(8);
            try
            {
                // The struct's first field is its own byte length and must be set to 8 before the
                // call.
                Marshal.WriteInt32(buf, 8);    // Length
                Marshal.WriteInt32(buf, 4, 0); // CodeIntegrityOptions
                int len;
                // Any non-zero NTSTATUS, including an access failure, is reported as test signing
                // off.
                if (NtQuerySystemInformation(SystemCodeIntegrityInformation, buf, 8, out len) != 0) return false;
                return (Marshal.ReadInt32(buf, 4) & CODEINTEGRITY_OPTION_TESTSIGN) != 0;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>SystemKernelDebuggerInformation: present && !not-allowed.</summary>
        internal static bool KernelDebuggerOn()
        {
            IntPtr buf = Marshal.AllocHGlobal(2);
            try
            {
                int len;
                // Two one-byte flags are read: the result is true only when the first byte is
                // non-zero and the second byte is zero.
                if (NtQuerySystemInformation(SystemKernelDebuggerInformation, buf, 2, out len) != 0) return false;
                byte enabled = Marshal.ReadByte(buf, 0), notAllowed = Marshal.ReadByte(buf, 1);
                return enabled != 0 && notAllowed == 0;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>Loaded kernel driver base names.</summary>
        internal static string[] LoadedDrivers()
        {
            int needed;
            // The first call passes no buffer and only reports the needed byte count.
            EnumDeviceDrivers(null, 0, out needed);
            if (needed <= 0) return new string[0];
            // Sixteen extra slots allow for drivers that load between the two calls; with needed =
            // 1600 on 64-bit, 200 + 16 = 216 slots.
            var bases = new IntPtr[needed / IntPtr.Size + 16];
            if (!EnumDeviceDrivers(bases, bases.Length * IntPtr.Size, out needed)) return new string[0];
            // Min keeps count inside the array if needed grew larger than the buffer.
            int count = Math.Min(bases.Length, needed / IntPtr.Size);
            var names = new string[count];
            var sb = new StringBuilder(260);
            for (int i = 0; i < count; i++)
            {
                sb.Clear();
                // Names that cannot be read are left as ""; RunningDriverNames filters them out.
                names[i] = GetDeviceDriverBaseName(bases[i], sb, sb.Capacity) > 0 ? sb.ToString() : "";
            }
            return names;
        }
    }
}
