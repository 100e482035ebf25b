using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WelnoVik;

public static class ScorpioPlayer2027ItemStoreBackend
{
    public static string Directory { get; private set; } = "";

    /// <summary>
    /// Any scope other than Roaming maps to the local store.
    /// </summary>
    private static string ScopePath(int scope) =>
        Path.Combine(Directory, scope == (int)ItemStoreScope.Roaming ? "roaming.json" : "local.json");

    public static int Install()
    {
        // A second call leaves the installed backend as is and returns 0 without asking the engine
        // again; a backend the engine refused is freed, so the next call asks again.
        if (_struct != nint.Zero) return 0;
        Directory = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "ScorpioPlayer2027");
        System.IO.Directory.CreateDirectory(Directory);

        _load = Load;
        _release = Release;
        _save = Save;

        var backend = new SpisBackend
        {
            StructSize = (uint)Marshal.SizeOf<SpisBackend>(),
            Ctx = nint.Zero,
            Load = Marshal.GetFunctionPointerForDelegate(_load),
            Release = Marshal.GetFunctionPointerForDelegate(_release),
            Save = Marshal.GetFunctionPointerForDelegate(_save),
        };
        _struct = Marshal.AllocHGlobal(Marshal.SizeOf<SpisBackend>());
        Marshal.StructureToPtr(backend, _struct, false);
        int rc = ScorpioPlayer2027Interop.spis_set_backend(_struct);
        if (rc != 0) { Marshal.FreeHGlobal(_struct); _struct = nint.Zero; }
        return rc;
    }

    public static void Uninstall()
    {
        if (_struct == nint.Zero) return;
        // Clears the engine's pointer before the block is freed, so the engine never holds a freed
        // struct.
        try { ScorpioPlayer2027Interop.spis_set_backend(nint.Zero); } catch { }
        Marshal.FreeHGlobal(_struct);
        _struct = nint.Zero;
    }

    public static string Describe() => Directory.Length > 0 ? Directory : "";

    // Backing function pointers (kept alive for the engine's lifetime).
    private static LoadFn _load = null!;
    /// <summary>
    /// These fields hold the delegates so the garbage collector never frees them while the engine
    /// still calls through their function pointers.
    /// </summary>
    private static ReleaseFn _release = null!;
    private static SaveFn _save = null!;
    private static nint _struct;

    // ── SpisBackend layout (x64, no inheritance, no virtuals) ──────────────
    // offset 0 : uint   StructSize
    // offset 8 : ptr    Ctx
    // offset 16: fnptr  Load
    // offset24 : fnptr  Release
    // offset32 : fnptr  Save
    private struct SpisBackend
    {
        public uint StructSize;
        public nint Ctx;
        public nint Load;
        public nint Release;
        public nint Save;
    }

    // ── Delegate signatures ────────────────────────────────────────────────
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int  LoadFn   (nint ctx, int scope, out nint data, out nuint len);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReleaseFn(nint ctx, int scope, nint data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int  SaveFn   (nint ctx, int scope, nint data, nuint len);

    private static int Load(nint ctx, int scope, out nint data, out nuint len)
    {
        data = nint.Zero;
        len = 0;
        try
        {
            string path = ScopePath(scope);
            // A missing file returns 1, distinct from -1 for a read or allocation failure; data
            // stays zero either way.
            if (!File.Exists(path)) return 1;
            byte[] b = File.ReadAllBytes(path);
            // Allocate b.Length + 1 bytes; write a trailing NUL byte.
            nint p = Marshal.AllocHGlobal(b.Length + 1);
            Marshal.Copy(b, 0, p, b.Length);
            Marshal.WriteByte(p, b.Length, 0);
            data = p;
            // The NUL lets the engine treat the buffer as a C string; len still reports only the
            // file's bytes, e.g. a 10-byte file gives a 11-byte block and len 10.
            len = (nuint)b.Length; // len excludes the NUL
            return 0;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Frees only blocks handed out by Load, which come from AllocHGlobal; a zero pointer, as Load
    /// returns on a missing file or error, is ignored.
    /// </summary>
    private static void Release(nint ctx, int scope, nint data)
    {
        if (data != nint.Zero) Marshal.FreeHGlobal(data);
    }

    private static int Save(nint ctx, int scope, nint data, nuint len)
    {
        try
        {
            // A length above int.MaxValue wraps to a negative count, which throws and returns -1.
            int n = (int)len;
            byte[] b = new byte[n];
            if (n > 0) Marshal.Copy(data, b, 0, n);
            string path = ScopePath(scope);
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, b);
            // The move replaces the old file in one step, so the store file always exists under
            // the final name, with its old or its new contents.
            File.Move(tmp, path, true);
            return 0;
        }
        catch { return -1; }
    }
}
