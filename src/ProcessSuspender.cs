using System.Diagnostics;
using System.Runtime.InteropServices;

namespace App.Stages;

/// <summary>
/// Suspends / resumes registered processes together with their process trees.
/// On resume, only the processes this instance suspended are resumed.
///
/// Implemented via PROCESS_SUSPEND_RESUME access on each PID; each member of the
/// tree is suspended individually.
/// </summary>
internal sealed class ProcessSuspender
{
    // ─── Process & module P/Invoke ───────────────────────────────────────────
    const uint PROCESS_SUSPEND_RESUME = 0x0800;
    /// <summary>
    /// Snapshots every process in the system; the PID argument is ignored for this flag, hence 0.
    /// </summary>
    const uint TH32CS_SNAPPROCESS = 0x02;

    bool _isSuspended;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessEntry
    {
        public uint Size, Usage, ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId, ThreadCount;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Process32FirstW(IntPtr snap, ref ProcessEntry pe);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Process32NextW(IntPtr snap, ref ProcessEntry pe);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    [DllImport("ntdll.dll")]
    static extern int NtSuspendProcess(IntPtr h);

    [DllImport("ntdll.dll")]
    static extern int NtResumeProcess(IntPtr h);

    /// <summary>Add a root process PID. Its children are discovered at suspend time.</summary>
    public void AddProcess(int pid)
    {
        lock (_lock)
        {
            _registered.Add(pid);
            // A root added while suspended is stopped at once instead of running until the next
            // toggle.
            if (_isSuspended) SuspendTree(pid);
        }
    }

    /// <summary>Remove a PID when the process exits — stops further suspend calls on it.</summary>
    public void RemoveProcess(int pid)
    {
        lock (_lock)
        {
            // Only the root leaves _suspended; its descendants stay listed and are still resumed
            // on the next SetSuspended(false).
            _registered.Remove(pid);
            _suspended.Remove(pid);
        }
    }

    /// <summary>
    /// Toggle the suspension. When true: walk the process tree from each registered
    /// root and suspend every process (children first, then the parent). When false:
    /// resume only the processes we ourselves suspended — leaves processes someone else
    /// may have suspended alone.
    /// </summary>
    public void SetSuspended(bool value)
    {
        lock (_lock)
        {
            // Repeating the current state is a no-op, so a second true never suspends the tree
            // again.
            if (_isSuspended == value) return;
            _isSuspended = value;

            if (value)
            {
                foreach (var pid in _registered.ToArray())
                    SuspendTree(pid);
            }
            else
            {
                foreach (var pid in _suspended.ToArray())
                    ResumeOne(pid);
                // Cleared even for PIDs whose resume could not open a handle.
                _suspended.Clear();
            }
        }
    }

    /// <summary>Walk the tree rooted at <paramref name="rootPid"/> and suspend each member, deepest first.</summary>
    void SuspendTree(int rootPid)
    {
        // GetProcessTree returns BFS order with the root first, so reversing it suspends the
        // deepest processes first and the root last. For example, root 100 → child 200 →
        // grandchild 300 are suspended as 300, 200, 100.
        foreach (var pid in GetProcessTree(rootPid).Reverse())
        {
            // Skipping known PIDs keeps overlapping trees, or an AddProcess while already
            // suspended, from suspending the same process twice.
            if (_suspended.Contains(pid)) continue;
            // A PID is recorded only when the suspend succeeded, so resume touches nothing this
            // instance did not stop.
            if (SuspendOne(pid)) _suspended.Add(pid);
        }
    }

    /// <summary>
    /// Snapshot all running processes and return the closure of (rootPid + descendants),
    /// in BFS order starting with the root.
    /// </summary>
    static IReadOnlyList<int> GetProcessTree(int rootPid)
    {
        var parentMap = new Dictionary<int, int>();

        var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // If the snapshot fails, only the root itself gets suspended.
        if (snap == INVALID_HANDLE_VALUE)
            return new[] { rootPid };

        try
        {
            // Size has to hold the struct size before Process32FirstW, or the walk returns
            // nothing.
            var pe = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            if (Process32FirstW(snap, ref pe))
            {
                do
                {
                    parentMap[(int)pe.ProcessId] = (int)pe.ParentProcessId;
                    pe.Size = (uint)Marshal.SizeOf<ProcessEntry>();
                } while (Process32NextW(snap, ref pe));
            }
        }
        finally { CloseHandle(snap); }

        var descendants = new List<int> { rootPid };
        // The list grows while it is scanned, which yields BFS. The Contains check keeps a parent
        // link that loops back from adding a PID twice. A process started before its listed parent
        // is no child of it: its real parent exited and the PID was reused.
        for (int i = 0; i < descendants.Count; i++)
        {
            int current = descendants[i];
            foreach (var (pid, parent) in parentMap)
                if (parent == current && !descendants.Contains(pid) && !(StartTime(pid) < StartTime(current)))
                    descendants.Add(pid);
        }
        return descendants;
    }

    /// <summary>The process's start time, or null when it cannot be read.</summary>
    static DateTime? StartTime(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.StartTime; }
        catch { return null; }
    }

    static bool SuspendOne(int pid)
    {
        var h = OpenProcess(PROCESS_SUSPEND_RESUME, false, pid);
        // Fails for exited processes or when access is denied; the PID is then not recorded.
        if (h == IntPtr.Zero) return false;
        // An NTSTATUS of 0 means success.
        try   { return NtSuspendProcess(h) == 0; }
        finally { CloseHandle(h); }
    }

    static void ResumeOne(int pid)
    {
        var h = OpenProcess(PROCESS_SUSPEND_RESUME, false, pid);
        if (h == IntPtr.Zero) return;
        try   { NtResumeProcess(h); }
        finally { CloseHandle(h); }
    }

    readonly object _lock = new();
    readonly HashSet<int> _registered = new();  // roots we're responsible for (parents)
    readonly HashSet<int> _suspended  = new();  // PIDs we've actually suspended
    static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);
}
