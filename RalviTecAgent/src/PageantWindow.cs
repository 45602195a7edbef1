using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;
using RalviTec.Core.Agent;

namespace RalviTec.Agent;

/// <summary>
/// Talks the Pageant protocol on a hidden window owned by its own thread; PuTTY and WinSCP
/// find it by the well-known class name.
/// </summary>
internal sealed partial class PageantWindow : IDisposable
{
    private readonly KeyAgent _agent;
    private readonly WndProc _proc;
    private readonly Dispatcher _dispatcher;
    private nint _hwnd;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClass
    {
        public uint Style;
        public WndProc Proc;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
    }
    /// <summary>
    /// The layout must match COPYDATASTRUCT field for field.
    /// </summary>
    private struct CopyData { public nint Id; public int Size; public nint Data; } // COPYDATASTRUCT

    private const uint WmCopyData = 0x4A;
    private const uint SeKernelObject = 6u, OwnerInformation = 0x1u; // SE_KERNEL_OBJECT, OWNER_SECURITY_INFORMATION
    private const uint CopyDataId = 0x804E50BA; // PuTTY's request tag

    private delegate nint WndProc(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClass(in WndClass windowClass);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className,
        string title, uint style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string title);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    // returns the owner SID in *owner; LocalFree the descriptor *descriptor
    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityInfo(SafeHandle handle, uint type, uint information,
        out nint owner, nint group, nint dacl, nint sacl, out nint descriptor);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    private const uint FileMapRead = 0x4, FileMapWrite = 0x2;
    /// <summary>The size every Pageant client maps: a four-byte length, then the message.</summary>
    private const int MaxMessage = 8192;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "OpenFileMappingA")]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle OpenFileMapping(uint access, bool inherit, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint MapViewOfFile(SafeHandle mapping, uint access, uint offsetHigh, uint offsetLow, nuint size);

    [DllImport("kernel32.dll")]
    private static extern bool UnmapViewOfFile(nint view);

    /// <summary>
    /// A client names its shared memory in a WM_COPYDATA message; the request is read from it and
    /// the answer written back into it. Memory of another user is not touched. 1 answers, 0 fails.
    /// </summary>
    private nint OnMessage(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message != WmCopyData) return DefWindowProc(hwnd, message, wParam, lParam);
        var copy = Marshal.PtrToStructure<CopyData>(lParam);
        if ((nuint)copy.Id != CopyDataId || copy.Size is <= 1 or > 256) return 0;
        var name = Marshal.PtrToStringAnsi(copy.Data, copy.Size - 1);
        using var mapping = OpenFileMapping(FileMapRead | FileMapWrite, false, name);
        if (mapping.IsInvalid || !BelongsToUser(mapping)) return 0;
        var view = MapViewOfFile(mapping, FileMapRead | FileMapWrite, 0, 0, 0);
        if (view == 0) return 0;
        try
        {
            var length = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(Marshal.ReadInt32(view));
            if (length is <= 0 or > MaxMessage - 4) return 0;
            var request = new byte[length];
            Marshal.Copy(view + 4, request, 0, length);
            var answer = Handle(request);
            if (answer.Length > MaxMessage - 4) return 0;
            Marshal.WriteInt32(view, System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(answer.Length));
            Marshal.Copy(answer, 0, view + 4, answer.Length);
            return 1;
        }
        finally { UnmapViewOfFile(view); }
    }

    public static PageantWindow? TryCreate(KeyAgent agent)
    {
        const string name = "Pageant";
        // If another Pageant window exists, null is returned so its clients stay with it.
        return FindWindow(name, name) != 0 ? null : new PageantWindow(agent, name);
    }

    private PageantWindow(KeyAgent agent, string name)
    {
        _agent = agent;
        _proc = OnMessage; // held in a field: the window keeps calling it

        // the window belongs to a thread with its own dispatcher, so its messages are handled
        // apart from the UI thread
        var started = new TaskCompletionSource<Dispatcher>();
        // The constructor blocks until the window thread has either created the window or failed.
        // A Win32Exception is rethrown here for StartServices to catch.
        new Thread(() =>
        {
            try { Create(name); }
            catch (Win32Exception e) { started.SetException(e); return; }
            started.SetResult(Dispatcher.CurrentDispatcher);
            Dispatcher.Run();
        })
        { IsBackground = true, Name = "Pageant" }.Start();
        _dispatcher = started.Task.GetAwaiter().GetResult();
    }

    private void Create(string name)
    {
        var windowClass = new WndClass { Proc = _proc, ClassName = name };
        // Registration fails when the class name is already registered in this session.
        if (RegisterClass(in windowClass) == 0) throw new Win32Exception();
        // Zero size and no style give a window that never shows.
        _hwnd = CreateWindowEx(0, name, name, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        if (_hwnd == 0) throw new Win32Exception();
    }

    private byte[] Handle(byte[] request)
    {
        // answers can wait for the UI (confirm dialog, passphrase, the agent's lock); keep
        // the dispatcher busy meanwhile so the window does not read as unresponsive
        var frame = new DispatcherFrame();
        var answer = Task.Run(() => _agent.Handle(request));
        // The continuation runs on the pool; setting Continue to false ends the pushed frame.
        answer.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        // Rethrows the agent's exception, if any, on the window thread.
        return answer.GetAwaiter().GetResult();
    }

    /// <summary>Whether the object behind the handle is owned by the current user.</summary>
    private static bool BelongsToUser(SafeHandle handle)
    {
        // Any non-zero status counts as not owned.
        if (GetSecurityInfo(handle, SeKernelObject, OwnerInformation,
            out var owner, 0, 0, 0, out var descriptor) != 0)
            return false;
        try
        {
            using var me = WindowsIdentity.GetCurrent();
            var sid = new SecurityIdentifier(owner);
            // A token's default owner can differ from the user SID, so either one is accepted.
            return sid == me.User || sid == me.Owner;
        }
        finally { LocalFree(descriptor); }
    }

    public void Dispose()
    {
        // destroying the window lets the window thread's message loop end and the thread exit
        _dispatcher.BeginInvoke(() => { DestroyWindow(_hwnd); _dispatcher.InvokeShutdown(); });
    }
}
