/*
 * Win32 calls behind the profile actions: whether a tracked PID is still the app it was, a
 * profile's whole process tree, the top-level windows of a set of processes, bringing one to the
 * front, and asking every window of a set to close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static class WinWindowHelper
{
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const uint STILL_ACTIVE = 259;
    const uint TH32CS_SNAPPROCESS = 0x2;
    const uint GW_OWNER = 4;
    const int SW_SHOW = 5, SW_RESTORE = 9;
    const uint WM_CLOSE = 0x0010;
    static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    public static bool IsLiveProcessInDir(int pid, string dir)
    {
        try
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                uint code;
                if (!GetExitCodeProcess(h, out code) || code != STILL_ACTIVE) return false;
                StringBuilder sb = new StringBuilder(1024);
                int size = sb.Capacity;
                if (!QueryFullProcessImageNameW(h, 0, sb, ref size)) return false;
                // The trailing separator keeps App from matching a sibling such as App2.
                string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(sb.ToString(0, size)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            finally { CloseHandle(h); }
        }
        catch { return false; }
    }

    public static HashSet<int> ExpandProcessTree(HashSet<int> seeds)
    {
        HashSet<int> tree = new HashSet<int>(seeds);
        // One snapshot gives every process with its parent; the tree is then grown until a pass
        // adds nothing, so grandchildren listed before their parents are found too.
        List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>();
        IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snap == INVALID_HANDLE_VALUE || snap == IntPtr.Zero) return tree;
        try
        {
            PROCESSENTRY32W e = new PROCESSENTRY32W();
            e.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W));
            for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                pairs.Add(new KeyValuePair<int, int>((int)e.th32ProcessID, (int)e.th32ParentProcessID));
        }
        finally { CloseHandle(snap); }
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (KeyValuePair<int, int> pair in pairs)
            {
                // A process that is its own parent (the idle process) would otherwise pull in pid 0.
                if (pair.Key != pair.Value && tree.Contains(pair.Value) && tree.Add(pair.Key)) grew = true;
            }
        }
        return tree;
    }

    static List<KeyValuePair<IntPtr, int>> TopWindows(HashSet<int> pids)
    {
        List<KeyValuePair<IntPtr, int>> found = new List<KeyValuePair<IntPtr, int>>();
        EnumWindowsProc cb = delegate(IntPtr hwnd, IntPtr lParam)
        {
            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            if (pids.Contains((int)pid)) found.Add(new KeyValuePair<IntPtr, int>(hwnd, (int)pid));
            return true;
        };
        EnumWindows(cb, IntPtr.Zero);
        GC.KeepAlive(cb);
        return found;
    }

    public static List<IntPtr> FindTopWindowsForPids(HashSet<int> pids)
    {
        List<IntPtr> windows = new List<IntPtr>();
        foreach (KeyValuePair<IntPtr, int> w in TopWindows(pids))
        {
            if (IsWindowVisible(w.Key) && GetWindow(w.Key, GW_OWNER) == IntPtr.Zero) windows.Add(w.Key);
        }
        return windows;
    }

    public static void FocusWindow(IntPtr hwnd)
    {
        ShowWindow(hwnd, IsIconic(hwnd) ? SW_RESTORE : SW_SHOW);
        SetForegroundWindow(hwnd);
    }

    public static List<int> SignalTrayCleanup(HashSet<int> pids)
    {
        List<int> signalled = new List<int>();
        foreach (KeyValuePair<IntPtr, int> w in TopWindows(pids))
        {
            PostMessageW(w.Key, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            if (!signalled.Contains(w.Value)) signalled.Add(w.Value);
        }
        return signalled;
    }
}
