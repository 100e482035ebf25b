/*
 * Declares the app's shared contracts: a storage-scope enum, interfaces for translatable items and
 * app restart, template action kinds, and the interop types for a native backend. SpctlBackend
 * holds a context pointer and a table of native function pointers. The cdecl delegates give
 * matching call signatures: most take that context first and return an int, with the result as a
 * native pointer plus a length. SpctlConfig carries the server settings in the layout the native
 * side expects.
 */
using System;
using System.Runtime.InteropServices;

namespace WelnoVik
{
    /// <summary>
    /// 指定对象的储存位置。
    /// </summary>
    public enum ItemStoreScope
    {
        /// <summary>
        /// Underlying values follow declaration order: Local is 0 and Roaming is 1.
        /// </summary>
        Local, Roaming
    }
    /// <summary>
    /// 支持动态变更可翻译内容。
    /// </summary>
    public interface ITranslatable
    {
        public String Key { get; }
        public String DisplayName { get; }
    }
    /// <summary>
    /// 未知的其他方法，取决于总App类型。
    /// </summary>
    public interface IUnkownFunctions
    {
        /// <summary>
        /// 重启App程序。
        /// </summary>
        public void AppInstanceRestart();
    }

    /// <summary>
    /// Sequential layout makes field order the native layout, so reordering or inserting fields
    /// shifts every later offset. There are two uints and then 33 IntPtrs. That comes to 8 + 33 × 8
    /// = 272 bytes in a 64-bit process and 8 + 33 × 4 = 140 bytes in a 32-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SpctlBackend
    {
        public uint StructSize;
        public uint AbiVersion;
        public IntPtr Ctx;

        public IntPtr FreeBuf;
        public IntPtr GetStateJson;

        public IntPtr OpenMedia;
        public IntPtr SetPlaying;
        public IntPtr Seek;
        public IntPtr SetRate;
        public IntPtr SetVolume;

        public IntPtr GetTracksJson;
        public IntPtr SelectTrack;

        public IntPtr GetChaptersJson;
        public IntPtr JumpChapter;

        public IntPtr SubSearch;
        public IntPtr SubLoad;
        public IntPtr SubSetDelay;

        public IntPtr GetHomeJson;
        public IntPtr GetSourcesJson;
        public IntPtr Browse;

        public IntPtr TplRender;
        public IntPtr TplClick;

        public IntPtr MenuInvoke;

        public IntPtr CaptureFramePng;
        public IntPtr CaptureUiPng;

        public IntPtr GetLogsJson;

        public IntPtr CustomAction;

        /// <summary>
        /// Reserved slots sit after every named pointer, so these fields come last in the layout.
        /// </summary>
        public IntPtr Reserved0;
        public IntPtr Reserved1;
        public IntPtr Reserved2;
        public IntPtr Reserved3;
        public IntPtr Reserved4;
        public IntPtr Reserved5;
        public IntPtr Reserved6;
        public IntPtr Reserved7;
    }

    /// <summary>
    /// Agent server settings in the native layout: spctl_config_init writes the size, the ABI
    /// version and the defaults, then the caller overwrites the fields it sets. The three strings
    /// are UTF-8 and only need to live until spctl_set_config returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpctlConfig
    {
        public uint StructSize;
        public uint AbiVersion;
        public IntPtr BindHost;
        /// <summary>
        /// In a 64-bit process the offsets are BindHost 8, Port 16, the flags 20 to 32, and
        /// Reserved0 36. This puts ServerName at 40 and ProductVersion at 48, for a total size of
        /// 56.
        /// </summary>
        public int Port;
        public int EnableMcp;
        public int ReadOnly;
        public int RequireAuth;
        public int AllowUnauthLan;
        public int Reserved0;
        public IntPtr ServerName;
        public IntPtr ProductVersion;
    }

    /// <summary>
    /// Takes the context and a native pointer and returns nothing.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void SpctlFreeBufDelegate(IntPtr ctx, IntPtr ptr);

    /// <summary>
    /// The result is raw native memory. The text is read from outJson using the byte count in
    /// outLen, not as a managed string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlGetJsonDelegate(IntPtr ctx, out IntPtr outJson, out nuint outLen);

    /// <summary>
    /// LPUTF8Str converts each managed string to a UTF-8 native copy that exists only for the
    /// duration of the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlOpenMediaDelegate(
        IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string urlOrPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string optionsJson,
        out IntPtr outJson,
        out nuint outLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlSetIntDelegate(IntPtr ctx, int value, out IntPtr outJson, out nuint outLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlSetDoubleDelegate(IntPtr ctx, double value, out IntPtr outJson, out nuint outLen);

    /// <summary>
    /// The accurate flag is passed as an int, not as a marshalled bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlSeekDelegate(IntPtr ctx, double seconds, int accurate, out IntPtr outJson, out nuint outLen);

    /// <summary>
    /// Muted is an int flag next to the volume value, and both are sent in a single call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlSetVolumeDelegate(IntPtr ctx, int volume, int muted, out IntPtr outJson, out nuint outLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlSelectTrackDelegate(
        IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string kind,
        int index,
        out IntPtr outJson,
        out nuint outLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlStrArgDelegate(
        IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg,
        out IntPtr outJson,
        out nuint outLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlTwoStrArgDelegate(
        IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg2,
        out IntPtr outJson,
        out nuint outLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlStrIntArgDelegate(
        IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1,
        int arg2,
        out IntPtr outJson,
        out nuint outLen);

    /// <summary>
    /// Returns PNG bytes as a native buffer with its length in outLen.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SpctlCapturePngDelegate(IntPtr ctx, out IntPtr outBuf, out nuint outLen);


    /// <summary>
    /// Values run from 0 (Navigate) to 4 (Back) in declaration order, so inserting or reordering
    /// members changes the stored numbers.
    /// </summary>
    public enum TemplateActionKind
    {
        Navigate,
        Invoke,
        SetValue,
        OpenUrl,
        Back,
    }
}
