/*
 * Loads a Direct3D 8 library, creates its root object through the exported creation function, and
 * calls that object's methods by pulling function pointers from its vtable with Slot. One
 * 4096-byte unmanaged buffer serves every adapter's identifier and capability calls. Exit code 0
 * means adapter 0's capability query returned zero; 4 means it did not; 2 or 3 mean loading or
 * creation failed.
 */
using System;
using System.Runtime.InteropServices;

class D3D8Probe
{
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern IntPtr LoadLibrary(string p);
    [DllImport("kernel32")]
    static extern IntPtr GetProcAddress(IntPtr h, string n);
    /// <summary>
    /// The object's first pointer is its vtable; entry n sits n pointer-widths in, so n = 4 on
    /// 64-bit reads byte offset 32, then becomes delegate T.
    /// </summary>
    static T Slot<T>(IntPtr o, int n)
    {
        return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(o), n * IntPtr.Size), typeof(T));
    }
    static int Main(string[] args)
    {
        string path = args.Length > 0 ? args[0] : Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\d3d8.dll";
        IntPtr module = LoadLibrary(path);
        if (module == IntPtr.Zero) return 2;
        Create create = (Create)Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, "Direct3DCreate8"), typeof(Create));
        IntPtr d3d = create(220);
        if (d3d == IntPtr.Zero) return 3;
        IntPtr id = Marshal.AllocHGlobal(4096);
        uint n = Slot<Count>(d3d, 4).Invoke(d3d);
        bool hal = false;
        for (uint a = 0; a < n; a++)
        {
            int r = Slot<Identifier>(d3d, 5).Invoke(d3d, a, 0, id);
            string name = r == 0 ? Marshal.PtrToStringAnsi(IntPtr.Add(id, 512)) : "unknown";
            // Returns an HRESULT where 0 is success; overwriting the shared buffer is harmless
            // because name was already copied out.
            int c = Slot<Caps>(d3d, 13).Invoke(d3d, a, 1, id);
            Console.WriteLine("adapter=" + a + " description=" + name + " HAL=0x" + c.ToString("X8"));
            if (a == 0 && c == 0) hal = true;
        }
        Slot<Release>(d3d, 2).Invoke(d3d);
        Marshal.FreeHGlobal(id);
        return hal ? 0 : 4;
    }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr Create(uint sdk);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint Count(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Identifier(IntPtr self, uint a, uint flags, IntPtr id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Caps(IntPtr self, uint a, uint type, IntPtr caps);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint Release(IntPtr self);
}
