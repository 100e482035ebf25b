/*
 * Binds managed code to a family of native engine libraries through P/Invoke declarations. A
 * static constructor installs an import resolver: for any library name listed in EngineNames, it
 * tries a copy in the application base directory under several platform file spellings, then the
 * runtime's own search. Native functions that return C strings are imported privately as IntPtr
 * and exposed through public wrappers that copy the text with S, which turns a null pointer into
 * an empty string. Most groups pair an int-returning operation with counts, indexed getters,
 * result JSON and last-error text. The class keeps no field beyond the name list, so whatever
 * those getters report is held on the native side.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace WelnoVik;

/// <summary>
/// A static class, so it cannot be instantiated and carries no per-object state. Every member is
/// reached through the type. Touching any of them first runs the static constructor, which
/// registers the import resolver.
/// </summary>
public static class ScorpioPlayer2027Interop
{
    /// <summary>
    /// The resolver accepts only names in this list, compared exactly. Each library constant below
    /// must appear here verbatim, or its imports skip the base-directory lookup and go straight to
    /// the runtime's default probing. Readonly stops the array from being replaced, but its
    /// elements can still be changed by code in this assembly. Such a change would change which
    /// imports the resolver handles.
    /// </summary>
    internal static readonly string[] EngineNames =
    {
        "ixrevik-scorpioplayer-template-parse", "ixrevik-scorpioplayer-native-handler-registry",
        "ixrevik-scorpioplayer-template-fetch", "ixrevik-scorpioplayer-item-store",
        "ixrevik-scorpioplayer-folder-file-accessor", "ixrevik-scorpioplayer-playlist-folder-model",
        "ixrevik-scorpioplayer-remote-seek-stream", "ixrevik-scorpioplayer-spfs-http-file-client",
        "ixrevik-scorpioplayer-runtime-config-handler-registry",
        "ixrevik-scorpioplayer-webdav-client", "ixrevik-scorpioplayer-smb-v2-file-client",
        "ixrevik-scorpioplayer-smb-v3-file-client",
        "ixrevik-scorpioplayer-sftp-file-client", "ixrevik-scorpioplayer-nfs-v3-file-client",
        "ixrevik-scorpioplayer-spms-v3-tcp-media-client", "ixrevik-scorpioplayer-dlna-upnp-media-client",
        "ixrevik-scorpioplayer-jellyfin-client",
        "ixrevik-scorpioplayer-emby-client", "ixrevik-http-transport",
        "ixrevik-scorpioplayer-media-library-home-rows-model",
        "ixrevik-scorpioplayer-remote-control-protocol",
        "ixrevik-scorpioplayer-subtitle-fetch", "ixrevik-scorpioplayer-media-hash",
        "ixrevik-scorpioplayer-agent-control-server"
    };
    /// <summary>
    /// Runs once, before the first use of any member of this class. The resolver is therefore in
    /// place before the first native call made through these declarations.
    /// </summary>
    static ScorpioPlayer2027Interop()
    {
        // SetDllImportResolver allows one resolver per assembly and throws if one is already set.
        // It also throws for a null argument. The empty catch swallows any such exception, so type
        // initialization never fails here. Imports then resolve through whatever resolver is
        // already registered, or through default probing if none is.
        try { System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(ScorpioPlayer2027Interop).Assembly, DllImportResolver); } catch { }
    }

    /// <summary>
    /// The runtime calls this for each DllImport library name in the assembly the first time that
    /// import is bound. A non-zero return is used as the module handle for that name. IntPtr.Zero
    /// hands the decision back to the runtime. The searchPath argument carries the
    /// DllImportSearchPath flags of the import, or null when it has none.
    /// </summary>
    private static IntPtr DllImportResolver(string libraryName, System.Reflection.Assembly assembly,
                                            DllImportSearchPath? searchPath)
    {
        // Holds the matched list entry. Because the comparison is exact, the result always equals
        // libraryName itself. The loop only checks membership.
        string? match = null;
        // String == is an ordinal, case-sensitive comparison. "IXREVIK-HTTP-TRANSPORT" would not
        // match "ixrevik-http-transport", and the import would fall through to default probing.
        foreach (var n in EngineNames)
            if (n == libraryName) { match = n; break; }
        // Names outside the list return at once, without any file lookups. Imports of other native
        // libraries therefore keep the runtime's normal behaviour.
        if (match == null) return IntPtr.Zero;
        // One name is tried in several platform spellings. For "ixrevik-http-transport" the
        // candidates are "ixrevik-http-transport.dll", "libixrevik-http-transport.so", the bare
        // name, and "libixrevik-http-transport.dylib". Spellings for another platform simply fail
        // to load and are skipped.
        var candidates = new[]{ match + ".dll", "lib" + match + ".so", match, "lib" + match + ".dylib" };
        // AppContext.BaseDirectory is the directory the application was loaded from. Path.Combine
        // joins it with each candidate file name, whether or not the directory string ends in a
        // separator.
        string baseDir = AppContext.BaseDirectory;
        // The first pass tries each spelling as a full path in the base directory, in the array's
        // order. With "ixrevik-scorpioplayer-item-store", the .dll path is tried first, then
        // "libixrevik-scorpioplayer-item-store.so", then the bare name, then the .dylib form.
        foreach (var c in candidates)
        {
            // Builds an absolute path from the base directory and the candidate. A copy next to
            // the application is therefore preferred over any copy the system search would find.
            string p = Path.Combine(baseDir, c);
            // File.Exists skips spellings that are not on disk. The TryLoad(string) overload
            // returns false instead of throwing when a file exists but cannot be loaded, for
            // example a binary for another platform. The loop then moves to the next spelling. The
            // first successful handle is returned unchanged.
            if (File.Exists(p) && NativeLibrary.TryLoad(p, out var h)) return h;
        }
        // The second pass hands each spelling to the runtime's own search. It uses the requesting
        // assembly and the import's search-path flags, so libraries installed outside the base
        // directory can still be found. As before, a failed load returns false and the next
        // spelling is tried.
        foreach (var c in candidates)
            if (NativeLibrary.TryLoad(c, assembly, searchPath, out var h)) return h;
        // Nothing loaded under any spelling. Zero lets the runtime try its default logic for this
        // import. If that also fails, the native call itself throws DllNotFoundException.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Converts a native C-string pointer into a managed string. The managed copy is made at once,
    /// so the returned value does not depend on the native buffer afterwards. Nothing here frees
    /// that buffer. Imports that return text are declared as IntPtr and passed through here. A
    /// string return type would make the marshaler try to free the returned pointer itself.
    /// </summary>
    private static string S(IntPtr p)
    {
        // A null pointer becomes "", not null. Callers of every wrapper built on S therefore get a
        // non-null string, but cannot tell a null result from an empty one.
        if (p == IntPtr.Zero) return "";
        // PtrToStringUTF8 decodes bytes as UTF-8 up to the first zero byte. Given the pointer to
        // "abc" followed by a zero byte, it returns "abc". The null-coalescing keeps the non-null
        // guarantee.
        return Marshal.PtrToStringUTF8(p) ?? "";
    }

    /// <summary>
    /// Library name for the first import group. Like every library constant below, it is matched
    /// against EngineNames by the resolver, so the two spellings must stay identical.
    /// </summary>
    private const string TPL = "ixrevik-scorpioplayer-template-parse";

    /// <summary>
    /// Plain int and void imports are exposed directly. The int comes back as a raw 32-bit value
    /// with no translation or exception on failure, so callers interpret it themselves.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_init();
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern void sptpl_cleanup();
    /// <summary>
    /// Imported privately under a _raw name with an explicit EntryPoint. The native export keeps
    /// its own name, while the public wrapper SptplVersion is free to return a managed string.
    /// </summary>
    [DllImport(TPL, EntryPoint = "sptpl_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_version_raw();

    /// <summary>
    /// LPUTF8Str marshals the managed string as a zero-terminated UTF-8 copy that lives for the
    /// duration of the call. A null string is passed as a null pointer.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_load_bundle_file([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    /// <summary>
    /// A byte[] is blittable, so the marshaler pins it and passes a pointer to its first element.
    /// The native side learns the size only from len. SptplLoadBytes fills len from the array
    /// length.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_load_bundle_bytes(byte[] buf, UIntPtr len);
    /// <summary>
    /// Both name and json cross as separate zero-terminated UTF-8 copies. A json string containing
    /// a '\0' character would be cut at that point on the native side.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_add_template([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    /// <summary>
    /// Count and index getters form a pair. The wrappers pass i through unchanged and never compare
    /// it with the count, so range handling is up to the native library.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_entry_count();
    [DllImport(TPL, EntryPoint = "sptpl_entry_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_entry_name_raw(int i);
    /// <summary>
    /// Copies the entry name for index i through S. An out-of-range index that yields a null
    /// pointer shows up here as "".
    /// </summary>
    public static string SptplEntryName(int i) => S(sptpl_entry_name_raw(i));
    /// <summary>
    /// Looked up by name rather than by index. The name string is marshaled as UTF-8, and the
    /// returned text is copied through SptplEntryText.
    /// </summary>
    [DllImport(TPL, EntryPoint = "sptpl_entry_text", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_entry_text_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    public static string SptplEntryText(string name) => S(sptpl_entry_text_raw(name));

    /// <summary>
    /// Template names are read by index up to this count, in the same count-then-index shape as
    /// entries. SptplTemplateName performs the string copy.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_template_count();
    [DllImport(TPL, EntryPoint = "sptpl_template_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_template_name_raw(int i);
    public static string SptplTemplateName(int i) => S(sptpl_template_name_raw(i));
    /// <summary>
    /// Returns a plain int for the named template. Unlike the text getters, it is not passed
    /// through S, so no empty-string conversion applies.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_has_template([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    /// <summary>
    /// Takes the template name as UTF-8 and returns an int status directly. Any output has to be
    /// read through the node or result getters further down.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_parse_template([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// The language string crosses as UTF-8. SptplLanguage reads back the current value as a copied
    /// managed string, and the name list is read through the count and SptplLanguageName.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_language([MarshalAs(UnmanagedType.LPUTF8Str)] string lang);
    [DllImport(TPL, EntryPoint = "sptpl_language", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_language_raw();
    public static string SptplLanguage() => S(sptpl_language_raw());
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_language_count();
    [DllImport(TPL, EntryPoint = "sptpl_language_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_language_name_raw(int i);
    public static string SptplLanguageName(int i) => S(sptpl_language_name_raw(i));
    /// <summary>
    /// The key is marshaled as UTF-8 and the result copied through S. A key with no translation
    /// that yields a null pointer comes back from SptplTranslate as "".
    /// </summary>
    [DllImport(TPL, EntryPoint = "sptpl_translate", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_translate_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    public static string SptplTranslate(string key) => S(sptpl_translate_raw(key));

    /// <summary>
    /// Each of these setters sends one UTF-8 string and gets an int back. This class stores none of
    /// the values, so reading them back is only possible through native getters.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_platform([MarshalAs(UnmanagedType.LPUTF8Str)] string platform);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_device([MarshalAs(UnmanagedType.LPUTF8Str)] string device);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_edition([MarshalAs(UnmanagedType.LPUTF8Str)] string edition);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_app_version([MarshalAs(UnmanagedType.LPUTF8Str)] string version);
    /// <summary>
    /// The on argument is declared int rather than bool. It crosses as a plain 32-bit integer with
    /// no bool marshaling, and callers pass whatever integer the native side expects.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_global_flag([MarshalAs(UnmanagedType.LPUTF8Str)] string name, int on);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_use_bundle_feature_flags();

    /// <summary>
    /// Render calls take the template name and page key as UTF-8 strings and return only an int.
    /// Rendered output is collected afterwards through the node getters and SptplResultJson.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_render([MarshalAs(UnmanagedType.LPUTF8Str)] string template_name, [MarshalAs(UnmanagedType.LPUTF8Str)] string page_key);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_form_factor([MarshalAs(UnmanagedType.LPUTF8Str)] string ff);
    /// <summary>
    /// Both key and value are strings. sptpl_clear_flags takes nothing and returns void, so no
    /// status is reported from it.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_flag([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern void sptpl_clear_flags();
    /// <summary>
    /// These three setters take plain ints, again instead of bool, and return an int. The depth
    /// value is passed through unchecked.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_global_flags_enabled(int on);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_clean_empty(int on);
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_set_max_depth(int depth);
    /// <summary>
    /// Adds a third UTF-8 string, the section key, to the render call's page key and template name.
    /// The return value is the same kind of raw int status.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_render_section([MarshalAs(UnmanagedType.LPUTF8Str)] string template_name, [MarshalAs(UnmanagedType.LPUTF8Str)] string page_key, [MarshalAs(UnmanagedType.LPUTF8Str)] string section_key);

    /// <summary>
    /// Nodes are read by index up to this count. Each field is addressed by index i plus a field
    /// name string.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_node_count();
    [DllImport(TPL, EntryPoint = "sptpl_node_field", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_node_field_raw(int i, [MarshalAs(UnmanagedType.LPUTF8Str)] string field);
    /// <summary>
    /// Copies one named field of node i. Because S collapses null and empty,
    /// sptpl_node_field_is_null below is the separate int query for telling the two apart.
    /// </summary>
    public static string SptplNodeField(int i, string field) => S(sptpl_node_field_raw(i, field));
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_node_field_is_null(int i, [MarshalAs(UnmanagedType.LPUTF8Str)] string field);
    /// <summary>
    /// Per-node value lists use a second index v. They are read with SptplNodeValueField(i, v,
    /// field), with v up to this count for node i.
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_node_value_count(int i);
    [DllImport(TPL, EntryPoint = "sptpl_node_value_field", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_node_value_field_raw(int i, int v, [MarshalAs(UnmanagedType.LPUTF8Str)] string field);
    public static string SptplNodeValueField(int i, int v, string field) => S(sptpl_node_value_field_raw(i, v, field));

    /// <summary>
    /// The result JSON is copied whole into a managed string. Any parsing is left to the caller,
    /// since this class does no JSON handling.
    /// </summary>
    [DllImport(TPL, EntryPoint = "sptpl_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_result_json_raw();
    public static string SptplResultJson() => S(sptpl_result_json_raw());
    /// <summary>
    /// Copied through S like the plain version string. This wrapper returns "" on a null pointer
    /// but does not catch exceptions.
    /// </summary>
    [DllImport(TPL, EntryPoint = "sptpl_version_normalized", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_version_normalized_raw();
    public static string SptplVersionNormalized() => S(sptpl_version_normalized_raw());
    /// <summary>
    /// Warnings come as a count plus text by index. Each text passes through S, so a missing
    /// warning reads as "".
    /// </summary>
    [DllImport(TPL, CallingConvention = CallingConvention.Cdecl)] public static extern int sptpl_warning_count();
    [DllImport(TPL, EntryPoint = "sptpl_warning", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_warning_raw(int i);
    public static string SptplWarning(int i) => S(sptpl_warning_raw(i));

    /// <summary>
    /// Last-error text is fetched through S with no arguments. Whatever it reports is tracked
    /// inside the native library, not in this class.
    /// </summary>
    [DllImport(TPL, EntryPoint = "sptpl_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptpl_last_error_raw();
    public static string SptplLastError() => S(sptpl_last_error_raw());

    /// <summary>
    /// Declared after the private import it wraps. In C# the order of member declarations does not
    /// matter, so this compiles no matter where it sits in the class.
    /// </summary>
    public static string SptplVersion() => S(sptpl_version_raw());

    /// <summary>
    /// Supplies the length from the array, so callers cannot pass a mismatched size. A null buf
    /// throws NullReferenceException on buf.Length before any native call. An empty array passes
    /// len 0.
    /// </summary>
    public static int SptplLoadBytes(byte[] buf) => sptpl_load_bundle_bytes(buf, (UIntPtr)buf.Length);

    /// <summary>
    /// Library name for the second group, which carries both an init/shutdown pair and many string
    /// getters built on S.
    /// </summary>
    private const string NH = "ixrevik-scorpioplayer-native-handler-registry";
    /// <summary>
    /// Returns an int with no exception translation. spnh_shutdown returns void, so that call
    /// reports no status.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_init();
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern void spnh_shutdown();
    [DllImport(NH, EntryPoint = "spnh_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_version_raw();
    public static string SpnhVersion() => S(spnh_version_raw());
    [DllImport(NH, EntryPoint = "spnh_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_last_error_raw();
    public static string SpnhLastError() => S(spnh_last_error_raw());
    /// <summary>
    /// Turns a numeric code into text through S. An unknown code whose lookup yields a null pointer
    /// gives "".
    /// </summary>
    [DllImport(NH, EntryPoint = "spnh_strerror", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_strerror_raw(int code);
    public static string SpnhStrError(int code) => S(spnh_strerror_raw(code));
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_warning_count();
    [DllImport(NH, EntryPoint = "spnh_warning", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_warning_raw(int i);
    public static string SpnhWarning(int i) => S(spnh_warning_raw(i));
    /// <summary>
    /// fn and ctx are raw pointers handed to native code as they are. If fn comes from
    /// Marshal.GetFunctionPointerForDelegate, the caller must keep that delegate reachable for as
    /// long as native code may call it. Nothing in this class holds a reference to it.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_register([MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr fn, IntPtr ctx);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_unregister([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    /// <summary>
    /// Both queries take a name and return a raw int, with no conversion to bool in this class.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_is_registered([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_is_builtin([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    /// <summary>
    /// The registered names are read by index through SpnhName. The known names are a separate
    /// count and index pair through SpnhKnownName.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_count();
    [DllImport(NH, EntryPoint = "spnh_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_name_raw(int i);
    public static string SpnhName(int i) => S(spnh_name_raw(i));
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_known_count();
    [DllImport(NH, EntryPoint = "spnh_known_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_known_name_raw(int i);
    public static string SpnhKnownName(int i) => S(spnh_known_name_raw(i));
    /// <summary>
    /// Takes a name rather than an index and returns text through S, so an unknown name that yields
    /// a null pointer reads as "".
    /// </summary>
    [DllImport(NH, EntryPoint = "spnh_known_kind", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_known_kind_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    public static string SpnhKnownKind(string name) => S(spnh_known_kind_raw(name));
    /// <summary>
    /// Returns void and takes no arguments. The scan counts and required or missing lists read
    /// afterwards are kept by the native library between calls.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern void spnh_scan_reset();
    /// <summary>
    /// The template JSON is marshaled as one UTF-8 string. Only an int comes back directly, and the
    /// findings are read through the count and index getters that follow.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_scan_template([MarshalAs(UnmanagedType.LPUTF8Str)] string template_json);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_scan_node_count();
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_scan_empty_count();
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_required_count();
    [DllImport(NH, EntryPoint = "spnh_required", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_required_raw(int i);
    public static string SpnhRequired(int i) => S(spnh_required_raw(i));
    /// <summary>
    /// Takes a name and returns a raw int. SpnhRequired(i) and SpnhMissing(i) provide the indexed
    /// names, copied through S.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_required_refs([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_missing_count();
    [DllImport(NH, EntryPoint = "spnh_missing", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_missing_raw(int i);
    public static string SpnhMissing(int i) => S(spnh_missing_raw(i));
    /// <summary>
    /// The invoke call pieces are separate imports, each taking strings and returning an int. This
    /// class enforces no order among invoke_begin, the arg setters and spnh_invoke, so call
    /// sequencing is entirely up to the caller.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_invoke_begin([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_arg_set([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    /// <summary>
    /// The settings and the item are each passed as one JSON string. This class does no JSON
    /// handling on either side.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_arg_set_json([MarshalAs(UnmanagedType.LPUTF8Str)] string settings_json);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_arg_set_item([MarshalAs(UnmanagedType.LPUTF8Str)] string item_json);
    /// <summary>
    /// Takes no arguments, so everything it works on must already have been supplied through
    /// earlier native calls.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_invoke();
    /// <summary>
    /// Reads by key through S. A key that yields a null pointer is indistinguishable here from one
    /// with an empty value.
    /// </summary>
    [DllImport(NH, EntryPoint = "spnh_in_get", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_in_get_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    public static string SpnhInGet(string key) => S(spnh_in_get_raw(key));
    /// <summary>
    /// These setters pass key/value or field/value string pairs as UTF-8 and return int. The
    /// matching getters SpnhItemGet and SpnhContextGet copy text back through S.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_set([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(NH, EntryPoint = "spnh_item_get", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_item_get_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string field);
    public static string SpnhItemGet(string field) => S(spnh_item_get_raw(field));
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_item_set([MarshalAs(UnmanagedType.LPUTF8Str)] string field, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(NH, EntryPoint = "spnh_context_get", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_context_get_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    public static string SpnhContextGet(string key) => S(spnh_context_get_raw(key));
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_log_add([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string display);
    /// <summary>
    /// The int argument crosses as a plain 32-bit value, with no bool marshaling.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_indicator(int on);
    /// <summary>
    /// Copies the text produced natively through S. This class does not check its format.
    /// </summary>
    [DllImport(NH, EntryPoint = "spnh_mint_id", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_mint_id_raw();
    public static string SpnhMintId() => S(spnh_mint_id_raw());
    /// <summary>
    /// Passes two UTF-8 strings and returns an int. The URL is forwarded unmodified.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_commit_connection([MarshalAs(UnmanagedType.LPUTF8Str)] string runtime_type, [MarshalAs(UnmanagedType.LPUTF8Str)] string url);

    /// <summary>
    /// The result setters each take an int or UTF-8 strings and return int. The getters from
    /// spnh_result_ok down read the stored result back, with text copied through S.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_set_ok(int ok);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_set_message([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string display);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_set_intent([MarshalAs(UnmanagedType.LPUTF8Str)] string intent, int on);
    /// <summary>
    /// The group is passed as one JSON string. SpnhResultNewPage reads a stored page back as text.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_set_new_page([MarshalAs(UnmanagedType.LPUTF8Str)] string group_json);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_set_item([MarshalAs(UnmanagedType.LPUTF8Str)] string item_json);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_add_setting([MarshalAs(UnmanagedType.LPUTF8Str)] string setting_json);
    /// <summary>
    /// Returns a raw int, unlike SpnhResultMessage and SpnhResultMessageKey, which return copied
    /// strings.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_ok();
    [DllImport(NH, EntryPoint = "spnh_result_message", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_result_message_raw();
    public static string SpnhResultMessage() => S(spnh_result_message_raw());
    [DllImport(NH, EntryPoint = "spnh_result_message_key", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_result_message_key_raw();
    public static string SpnhResultMessageKey() => S(spnh_result_message_key_raw());
    /// <summary>
    /// Takes an intent name and returns the stored value as text through S. An unknown intent that
    /// yields a null pointer gives "".
    /// </summary>
    [DllImport(NH, EntryPoint = "spnh_result_intent", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_result_intent_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string intent);
    public static string SpnhResultIntent(string intent) => S(spnh_result_intent_raw(intent));
    /// <summary>
    /// Three argument-less int queries. Their values come straight from the native library without
    /// conversion.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_dismiss();
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_go_back();
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_reload();
    [DllImport(NH, EntryPoint = "spnh_result_new_page", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_result_new_page_raw();
    public static string SpnhResultNewPage() => S(spnh_result_new_page_raw());
    [DllImport(NH, EntryPoint = "spnh_result_item", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_result_item_raw();
    public static string SpnhResultItem() => S(spnh_result_item_raw());
    /// <summary>
    /// Settings are read by index up to this count, with each setting's text copied through
    /// SpnhResultSetting.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_result_setting_count();
    [DllImport(NH, EntryPoint = "spnh_result_setting", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_result_setting_raw(int i);
    public static string SpnhResultSetting(int i) => S(spnh_result_setting_raw(i));
    [DllImport(NH, EntryPoint = "spnh_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_result_json_raw();
    public static string SpnhResultJson() => S(spnh_result_json_raw());
    /// <summary>
    /// Output keys are read by index through SpnhOutKey. Values are looked up by key through
    /// SpnhOutValue, and both are copied through S.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_out_count();
    [DllImport(NH, EntryPoint = "spnh_out_key", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_out_key_raw(int i);
    public static string SpnhOutKey(int i) => S(spnh_out_key_raw(i));
    [DllImport(NH, EntryPoint = "spnh_out_value", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_out_value_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    public static string SpnhOutValue(string key) => S(spnh_out_value_raw(key));
    /// <summary>
    /// Takes a key and returns a raw int. spnh_out_removed_count also returns only a count, and no
    /// getter for removed keys is declared in this class.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_out_changed([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_out_removed_count();
    [DllImport(NH, EntryPoint = "spnh_out_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_out_json_raw();
    public static string SpnhOutJson() => S(spnh_out_json_raw());
    [DllImport(NH, EntryPoint = "spnh_out_item_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_out_item_json_raw();
    public static string SpnhOutItemJson() => S(spnh_out_item_json_raw());
    /// <summary>
    /// Log entries are read by index, with key and text fetched by two separate calls for the same
    /// index.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_log_count();
    [DllImport(NH, EntryPoint = "spnh_log_key", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_log_key_raw(int i);
    public static string SpnhLogKey(int i) => S(spnh_log_key_raw(i));
    [DllImport(NH, EntryPoint = "spnh_log_text", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnh_log_text_raw(int i);
    public static string SpnhLogText(int i) => S(spnh_log_text_raw(i));

    /// <summary>
    /// Each setter hands a raw function pointer and context pointer to native code. As with
    /// spnh_register, any delegate behind fn must be kept reachable by the caller while native code
    /// may invoke it.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_set_alert_cb(IntPtr fn, IntPtr ctx);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_set_translate_cb(IntPtr fn, IntPtr ctx);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_set_indicator_cb(IntPtr fn, IntPtr ctx);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_set_uuid_cb(IntPtr fn, IntPtr ctx);
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_set_validation_cb(IntPtr fn, IntPtr ctx);
    /// <summary>
    /// Stores a key and value pair as UTF-8 strings. SpnhContextGet reads such values back by key.
    /// </summary>
    [DllImport(NH, CallingConvention = CallingConvention.Cdecl)] public static extern int spnh_set_context([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// Library name for the third group, whose I/O is supplied as an opaque pointer through
    /// sptf_set_io.
    /// </summary>
    private const string TF = "ixrevik-scorpioplayer-template-fetch";
    [DllImport(TF, EntryPoint = "sptf_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptf_version_raw();
    public static string SptfVersion() => S(sptf_version_raw());
    /// <summary>
    /// io is an opaque pointer from a provider such as ixrevik_io_over_http or sptf_io_fake. This
    /// layer does not own or free it.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_set_io(IntPtr io);
    /// <summary>
    /// Returns a raw pointer that this class never interprets, stores or frees.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr sptf_io_fake();
    /// <summary>
    /// Each of these setters sends one UTF-8 string and returns an int status.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_set_host([MarshalAs(UnmanagedType.LPUTF8Str)] string host);
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_set_cache_dir([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_set_user_id([MarshalAs(UnmanagedType.LPUTF8Str)] string userId);
    /// <summary>
    /// Argument-less int calls. Their effect can only be observed through the count, key, content
    /// and last-refresh getters below.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_restore();
    /// <summary>
    /// Unlike SptplLoadBytes, there is no managed wrapper here. The caller must pass the array's
    /// real length as len, because native code sees only the pinned pointer.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_load_bundle(byte[] buf, UIntPtr len);
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_refresh();
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_refresh_full();
    /// <summary>
    /// Returns void, so no status is available from it.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern void sptf_clear();

    /// <summary>
    /// Keys are enumerated by index up to this count. Content and metadata are then looked up by
    /// key string, not by index.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_count();
    [DllImport(TF, EntryPoint = "sptf_key", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptf_key_raw(int i);
    public static string SptfKey(int i) => S(sptf_key_raw(i));
    /// <summary>
    /// Copies content through S, which stops at the first zero byte. sptf_content_len is a separate
    /// 64-bit length query for the same key.
    /// </summary>
    [DllImport(TF, EntryPoint = "sptf_content", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptf_content_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    public static string SptfContent(string key) => S(sptf_content_raw(key));
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern long sptf_content_len([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    /// <summary>
    /// sptf_hash and sptf_content_len return 64-bit longs, and sptf_origin returns an int. All
    /// three come back unconverted.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern long sptf_hash([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_origin([MarshalAs(UnmanagedType.LPUTF8Str)] string key);

    /// <summary>
    /// Statistics of the last refresh come back as 64-bit counts and int counts. This class does
    /// not combine or check them.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern long sptf_last_refresh_sent();
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern long sptf_last_refresh_received();
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern long sptf_last_refresh_inflated();
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_last_refresh_changed();
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_last_refresh_unchanged();
    /// <summary>
    /// Returns the code as a plain int. No mapping to HttpStatusCode or an exception is done.
    /// </summary>
    [DllImport(TF, CallingConvention = CallingConvention.Cdecl)] public static extern int sptf_last_http_code();
    [DllImport(TF, EntryPoint = "sptf_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptf_result_json_raw();
    public static string SptfResultJson() => S(sptf_result_json_raw());
    [DllImport(TF, EntryPoint = "sptf_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sptf_last_error_raw();
    public static string SptfLastError() => S(sptf_last_error_raw());

    /// <summary>
    /// Library name for the HTTP transport. Its three exports return raw pointers that other groups
    /// accept as IntPtr parameters.
    /// </summary>
    private const string SXHTTP = "ixrevik-http-transport";

    /// <summary>
    /// Each returns an opaque pointer. This class neither frees it nor tracks its lifetime.
    /// </summary>
    [DllImport(SXHTTP, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ixrevik_http_winhttp();

    [DllImport(SXHTTP, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ixrevik_http_fake();

    /// <summary>
    /// Takes two opaque pointers and returns a third. By the comment on sptf_set_io, this result is
    /// one of the io pointers that call accepts.
    /// </summary>
    [DllImport(SXHTTP, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ixrevik_io_over_http(IntPtr http, IntPtr user);

    /// <summary>
    /// Library name for the item-store group. Its values are addressed by an int scope, a container
    /// string and a key string.
    /// </summary>
    private const string IS = "ixrevik-scorpioplayer-item-store";
    [DllImport(IS, EntryPoint = "spis_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_version_raw();
    public static string SpisVersion() => S(spis_version_raw());
    /// <summary>
    /// Two ways to choose a backend: a parameterless call, or spis_set_backend with a raw pointer
    /// that this class does not keep.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_use_memory_backend();
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_set_backend(IntPtr backend);
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_load();
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_save();
    /// <summary>
    /// Copies the dump for the given scope through S. The scope int is passed through unchecked.
    /// </summary>
    [DllImport(IS, EntryPoint = "spis_dump_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_dump_json_raw(int scope);
    public static string SpisDumpJson(int scope) => S(spis_dump_json_raw(scope));
    [DllImport(IS, EntryPoint = "spis_memory_blob", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_memory_blob_raw(int scope);
    public static string SpisMemoryBlob(int scope) => S(spis_memory_blob_raw(scope));
    /// <summary>
    /// Sends a whole JSON blob for one scope. SpisMemoryBlob reads a blob back as text.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_memory_set_blob(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    /// <summary>
    /// The three setters share the scope, container and key addressing and differ only in the value
    /// type. A string goes as UTF-8, a long as 64 bits, and the bool setter as an int.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_set_str(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string val);
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_set_i64(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, long val);
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_set_bool(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, int val);
    /// <summary>
    /// Returns status as int and hands the string back as a raw pointer through the out parameter.
    /// This class has no wrapper for it, and S is private, so callers convert it themselves, for
    /// example with Marshal.PtrToStringUTF8.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_get_str(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, out IntPtr val);
    /// <summary>
    /// The long arrives through the out parameter, and the int return is a separate status. Callers
    /// should read both.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_get_i64(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, out long val);
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_has(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_remove(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    /// <summary>
    /// Keys inside one container are enumerated by index, with SpisKeyAt copying each key through
    /// S.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_key_count(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container);
    [DllImport(IS, EntryPoint = "spis_key_at", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_key_at_raw(int scope, [MarshalAs(UnmanagedType.LPUTF8Str)] string container, int i);
    public static string SpisKeyAt(int scope, string container, int i) => S(spis_key_at_raw(scope, container, i));
    /// <summary>
    /// Returns text through S. When the native side yields a null pointer, the wrapper gives "".
    /// </summary>
    [DllImport(IS, EntryPoint = "spis_bookmark_add_point", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_bookmark_add_point_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string fileHash, long ms, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    public static string SpisBookmarkAddPoint(string fileHash, long ms, string key) => S(spis_bookmark_add_point_raw(fileHash, ms, key));
    [DllImport(IS, EntryPoint = "spis_bookmark_add_ab", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_bookmark_add_ab_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string fileHash, long startMs, long endMs, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    /// <summary>
    /// The managed parameters a and b are passed into the native startMs and endMs positions, in
    /// that order. Swapping them at the call site swaps them natively.
    /// </summary>
    public static string SpisBookmarkAddAb(string fileHash, long a, long b, string key) => S(spis_bookmark_add_ab_raw(fileHash, a, b, key));
    /// <summary>
    /// Bookmarks are counted per file hash and their keys read by index. Start and end times are
    /// then queried by bookmark key, not by hash.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern int spis_bookmark_count([MarshalAs(UnmanagedType.LPUTF8Str)] string fileHash);
    [DllImport(IS, EntryPoint = "spis_bookmark_key", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_bookmark_key_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string fileHash, int i);
    public static string SpisBookmarkKey(string fileHash, int i) => S(spis_bookmark_key_raw(fileHash, i));
    /// <summary>
    /// Both return 64-bit millisecond values as plain longs, with no conversion to TimeSpan.
    /// </summary>
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern long spis_bookmark_start_ms([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(IS, CallingConvention = CallingConvention.Cdecl)] public static extern long spis_bookmark_end_ms([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    /// <summary>
    /// Copies the JSON for the given file hash and type int through S. The type value is not
    /// validated here.
    /// </summary>
    [DllImport(IS, EntryPoint = "spis_bookmarks_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_bookmarks_json_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string fileHash, int type);
    public static string SpisBookmarksJson(string fileHash, int type) => S(spis_bookmarks_json_raw(fileHash, type));
    [DllImport(IS, EntryPoint = "spis_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_last_error_raw();
    public static string SpisLastError() => S(spis_last_error_raw());
    [DllImport(IS, EntryPoint = "spis_stats_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spis_stats_json_raw();
    public static string SpisStatsJson() => S(spis_stats_json_raw());

    /// <summary>
    /// Library name for the folder-file-accessor group, which takes registered backends as raw
    /// pointers.
    /// </summary>
    private const string FFA = "ixrevik-scorpioplayer-folder-file-accessor";
    [DllImport(FFA, EntryPoint = "spffa_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_version_raw();
    public static string SpffaVersion() => S(spffa_version_raw());
    /// <summary>
    /// Backends are handed over as raw pointers. The spsmbc, spsmb3c, spsftpc and spnfsc
    /// spffa_backend imports below each return such a pointer. The class itself does not connect
    /// these calls.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_register(IntPtr backend);
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern void spffa_reset();
    /// <summary>
    /// Registered backends are read by index: SpffaBackendId gives the id text and
    /// spffa_backend_caps an int for the same index.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_backend_count();
    [DllImport(FFA, EntryPoint = "spffa_backend_id", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_backend_id_raw(int i);
    public static string SpffaBackendId(int i) => S(spffa_backend_id_raw(i));
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_backend_caps(int i);
    /// <summary>
    /// Takes a backend id and a configuration JSON string, both as UTF-8, and returns an int
    /// status.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_open([MarshalAs(UnmanagedType.LPUTF8Str)] string backendId, [MarshalAs(UnmanagedType.LPUTF8Str)] string configJson);
    /// <summary>
    /// The page size crosses as a plain int and is not range-checked here.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_set_page_size(int n);
    /// <summary>
    /// spffa_list, spffa_list_all and spffa_more each return an int. The listed items are then read
    /// through spffa_count and spffa_item_at.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_list([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_list_all([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_more();
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_count();
    /// <summary>
    /// Returns a raw per-item pointer. It is meant to be passed to the spffa_item_* getters and is
    /// never freed in this class.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spffa_item_at(int i);
    /// <summary>
    /// The item getters take the pointer from spffa_item_at rather than an index, with name, path
    /// and locator copied through S.
    /// </summary>
    [DllImport(FFA, EntryPoint = "spffa_item_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_item_name_raw(IntPtr it);
    public static string SpffaItemName(IntPtr it) => S(spffa_item_name_raw(it));
    [DllImport(FFA, EntryPoint = "spffa_item_path", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_item_path_raw(IntPtr it);
    public static string SpffaItemPath(IntPtr it) => S(spffa_item_path_raw(it));
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_item_is_folder(IntPtr it);
    /// <summary>
    /// Returns the size as a 64-bit long. spffa_item_is_folder returns a raw int.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern long spffa_item_size(IntPtr it);
    [DllImport(FFA, EntryPoint = "spffa_item_locator", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_item_locator_raw(IntPtr it);
    public static string SpffaItemLocator(IntPtr it) => S(spffa_item_locator_raw(it));
    /// <summary>
    /// Takes a path string instead of an item pointer and returns the locator text through S.
    /// </summary>
    [DllImport(FFA, EntryPoint = "spffa_locator", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_locator_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    public static string SpffaLocator(string path) => S(spffa_locator_raw(path));
    /// <summary>
    /// Returns void. Afterwards SpffaResultJson, SpffaLastError and spffa_last_code read whatever
    /// the native library still reports.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern void spffa_close();
    [DllImport(FFA, EntryPoint = "spffa_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_result_json_raw();
    public static string SpffaResultJson() => S(spffa_result_json_raw());
    [DllImport(FFA, EntryPoint = "spffa_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spffa_last_error_raw();
    public static string SpffaLastError() => S(spffa_last_error_raw());
    /// <summary>
    /// A numeric companion to SpffaLastError, returned as a raw int.
    /// </summary>
    [DllImport(FFA, CallingConvention = CallingConvention.Cdecl)] public static extern int spffa_last_code();

    /// <summary>
    /// Any exception from the native call, such as the library or export not being found, becomes a
    /// null pointer. S then turns that null into "".
    /// </summary>
    private static IntPtr SpsmbcLastErrorRaw()
    {
        try { return spsmbc_last_error_raw(); } catch { return IntPtr.Zero; }
    }
    /// <summary>
    /// Library name for the first network file client, whose reads go through int handles returned
    /// by its open call.
    /// </summary>
    private const string SMB2C = "ixrevik-scorpioplayer-smb-v2-file-client";
    /// <summary>
    /// Both return raw pointers. The backend pointer has the same form spffa_register accepts as
    /// its argument.
    /// </summary>
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spsmbc_spffa_backend();
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spsmbc_sprch_handler();
    /// <summary>
    /// The runtime settings travel as one UTF-8 JSON string, and the int return is the only status.
    /// </summary>
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern int spsmbc_connect_json([MarshalAs(UnmanagedType.LPUTF8Str)] string runtimeSettingsJson);
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern void spsmbc_disconnect();
    /// <summary>
    /// Returns an int handle that the size, read_at and close calls of this library take as h.
    /// </summary>
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern int spsmbc_open([MarshalAs(UnmanagedType.LPUTF8Str)] string share, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern long spsmbc_size(int h);
    /// <summary>
    /// Reads into buf at byte offset off. len must not exceed buf.Length, because native code sees
    /// only the pinned pointer to the first element. The int return is passed back unchanged.
    /// </summary>
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern int spsmbc_read_at(int h, long off, byte[] buf, int len);
    /// <summary>
    /// Returns void. The int handle is not tracked in this class, so closing each opened handle is
    /// the caller's job.
    /// </summary>
    [DllImport(SMB2C, CallingConvention = CallingConvention.Cdecl)] public static extern void spsmbc_close(int h);
    [DllImport(SMB2C, EntryPoint = "spsmbc_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsmbc_last_error_raw();
    /// <summary>
    /// Goes through the exception-catching helper above. An absent library or export therefore
    /// yields "" instead of throwing.
    /// </summary>
    public static string SpsmbcLastError() => S(SpsmbcLastErrorRaw());
    
    /// <summary>
    /// Library name for the second network file client, with the same connect, open, size, read_at
    /// and close shape as the previous group.
    /// </summary>
    private const string SMB3C = "ixrevik-scorpioplayer-smb-v3-file-client";
    [DllImport(SMB3C, EntryPoint = "spsmb3c_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsmb3c_version_raw();
    /// <summary>
    /// Catches any exception and returns "". Callers get a string even when the library cannot be
    /// loaded, but "" cannot be told apart from an empty version.
    /// </summary>
    public static string Spsmb3cVersion() { try { return S(spsmb3c_version_raw()); } catch { return ""; } }
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spsmb3c_spffa_backend();
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spsmb3c_sprch_handler();
    /// <summary>
    /// The settings JSON is marshaled as UTF-8. spsmb3c_disconnect returns void.
    /// </summary>
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern int spsmb3c_connect_json([MarshalAs(UnmanagedType.LPUTF8Str)] string runtimeSettingsJson);
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern void spsmb3c_disconnect();
    /// <summary>
    /// Takes a share string and a path string and returns an int handle for size, read_at and
    /// close.
    /// </summary>
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern int spsmb3c_open([MarshalAs(UnmanagedType.LPUTF8Str)] string share, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern long spsmb3c_size(int h);
    /// <summary>
    /// Same contract as the other read_at imports: the array is pinned, and len must stay within
    /// buf.Length.
    /// </summary>
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern int spsmb3c_read_at(int h, long off, byte[] buf, int len);
    [DllImport(SMB3C, CallingConvention = CallingConvention.Cdecl)] public static extern void spsmb3c_close(int h);
    [DllImport(SMB3C, EntryPoint = "spsmb3c_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsmb3c_last_error_raw();
    /// <summary>
    /// Catches any exception from loading or calling, returning "" rather than throwing.
    /// </summary>
    public static string Spsmb3cLastError() { try { return S(spsmb3c_last_error_raw()); } catch { return ""; } }

    /// <summary>
    /// Library name for a file client whose open call takes only a path, with no share argument.
    /// </summary>
    private const string SFTPC = "ixrevik-scorpioplayer-sftp-file-client";
    [DllImport(SFTPC, EntryPoint = "spsftpc_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsftpc_version_raw();
    /// <summary>
    /// The try/catch maps any load or call failure to "".
    /// </summary>
    public static string SpsftpcVersion() { try { return S(spsftpc_version_raw()); } catch { return ""; } }
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spsftpc_spffa_backend();
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spsftpc_sprch_handler();
    /// <summary>
    /// Connects from one runtime-settings JSON string. The backend and handler pointers come from
    /// the two argument-less imports above.
    /// </summary>
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern int spsftpc_connect_json([MarshalAs(UnmanagedType.LPUTF8Str)] string runtimeSettingsJson);
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern void spsftpc_disconnect();
    /// <summary>
    /// Takes a single path string and returns an int handle used by spsftpc_size, spsftpc_read_at
    /// and spsftpc_close.
    /// </summary>
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern int spsftpc_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern long spsftpc_size(int h);
    /// <summary>
    /// The array is pinned for the call. len is the only size the native code sees, so it must not
    /// exceed buf.Length.
    /// </summary>
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern int spsftpc_read_at(int h, long off, byte[] buf, int len);
    [DllImport(SFTPC, CallingConvention = CallingConvention.Cdecl)] public static extern void spsftpc_close(int h);
    [DllImport(SFTPC, EntryPoint = "spsftpc_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsftpc_last_error_raw();
    /// <summary>
    /// Returns "" if any exception occurs, including a failure to load this library.
    /// </summary>
    public static string SpsftpcLastError() { try { return S(spsftpc_last_error_raw()); } catch { return ""; } }

    /// <summary>
    /// Library name for a file client that adds a mount step taking an export path.
    /// </summary>
    private const string NFSC = "ixrevik-scorpioplayer-nfs-v3-file-client";
    [DllImport(NFSC, EntryPoint = "spnfsc_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnfsc_version_raw();
    /// <summary>
    /// Any exception while loading or calling becomes "".
    /// </summary>
    public static string SpnfscVersion() { try { return S(spnfsc_version_raw()); } catch { return ""; } }
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spnfsc_spffa_backend();
    /// <summary>
    /// Binds the export sprch_get from this library under a distinct managed name. The WebDAV,
    /// Jellyfin and Emby groups import an export of the same name from their own libraries, so each
    /// managed method reaches a different native function.
    /// </summary>
    [DllImport(NFSC, EntryPoint = "sprch_get", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spnfsc_sprch_get();
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spnfsc_connect_json([MarshalAs(UnmanagedType.LPUTF8Str)] string runtimeSettingsJson);
    /// <summary>
    /// The export path is passed as UTF-8, and only an int status comes back.
    /// </summary>
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spnfsc_mount([MarshalAs(UnmanagedType.LPUTF8Str)] string exportPath);
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern void spnfsc_disconnect();
    /// <summary>
    /// Opens by relative path and returns an int handle for size, read_at and close.
    /// </summary>
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spnfsc_open([MarshalAs(UnmanagedType.LPUTF8Str)] string relpath);
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern long spnfsc_size(int h);
    /// <summary>
    /// Here the length parameter is named count, but the rule is the same: it must stay within
    /// buf.Length.
    /// </summary>
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spnfsc_read_at(int h, long off, byte[] buf, int count);
    [DllImport(NFSC, CallingConvention = CallingConvention.Cdecl)] public static extern void spnfsc_close(int h);
    [DllImport(NFSC, EntryPoint = "spnfsc_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spnfsc_last_error_raw();
    /// <summary>
    /// The try/catch returns "" when the call or the library load fails.
    /// </summary>
    public static string SpnfscLastError() { try { return S(spnfsc_last_error_raw()); } catch { return ""; } }

    /// <summary>
    /// Library name for a media client whose size and read calls take no handle.
    /// </summary>
    private const string SPMSC = "ixrevik-scorpioplayer-spms-v3-tcp-media-client";
    [DllImport(SPMSC, EntryPoint = "spms3c_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spms3c_version_raw();
    /// <summary>
    /// Returns "" on any exception, as with the other guarded version wrappers.
    /// </summary>
    public static string Spms3cVersion() { try { return S(spms3c_version_raw()); } catch { return ""; } }
    [DllImport(SPMSC, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spms3c_sprch();
    /// <summary>
    /// Host is a UTF-8 string. Port and timeoutMs are plain ints and are not range-checked here.
    /// </summary>
    [DllImport(SPMSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spms3c_connect([MarshalAs(UnmanagedType.LPUTF8Str)] string host, int port, int timeoutMs);
    [DllImport(SPMSC, CallingConvention = CallingConvention.Cdecl)] public static extern void spms3c_disconnect();
    [DllImport(SPMSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spms3c_open([MarshalAs(UnmanagedType.LPUTF8Str)] string fileJson);
    /// <summary>
    /// spms3c_size and spms3c_read_at take no handle, so they act on whatever file the native side
    /// has open from spms3c_open. The read takes a 64-bit position, the pinned buffer and a count
    /// that must stay within buf.Length.
    /// </summary>
    [DllImport(SPMSC, CallingConvention = CallingConvention.Cdecl)] public static extern long spms3c_size();
    [DllImport(SPMSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spms3c_read_at(long pos, byte[] buf, int count);
    /// <summary>
    /// Returns void and takes no handle, matching the handle-less open.
    /// </summary>
    [DllImport(SPMSC, CallingConvention = CallingConvention.Cdecl)] public static extern void spms3c_close();
    [DllImport(SPMSC, EntryPoint = "spms3c_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spms3c_last_error_raw();
    /// <summary>
    /// Returns "" if any exception occurs.
    /// </summary>
    public static string Spms3cLastError() { try { return S(spms3c_last_error_raw()); } catch { return ""; } }

    /// <summary>
    /// Library name for the WebDAV client, which exposes only a bind call, the shared sprch_get
    /// export, version and last error.
    /// </summary>
    private const string WEBDAVC = "ixrevik-scorpioplayer-webdav-client";
    [DllImport(WEBDAVC, EntryPoint = "spwd_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spwd_version_raw();
    /// <summary>
    /// Guarded by try/catch, returning "" on any failure.
    /// </summary>
    public static string SpwdVersion() { try { return S(spwd_version_raw()); } catch { return ""; } }
    /// <summary>
    /// Takes two opaque pointers, of the kinds ixrevik_io_over_http and the ixrevik_http_*
    /// factories return. This class keeps neither.
    /// </summary>
    [DllImport(WEBDAVC, CallingConvention = CallingConvention.Cdecl)] public static extern int spwd_bind_http(IntPtr io, IntPtr http);
    /// <summary>
    /// Binds this library's own sprch_get. Its raw pointer result is never interpreted here.
    /// </summary>
    [DllImport(WEBDAVC, EntryPoint = "sprch_get", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spwd_sprch_get();
    [DllImport(WEBDAVC, EntryPoint = "spwd_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spwd_last_error_raw();
    /// <summary>
    /// Returns "" rather than throwing if the library or export is unavailable.
    /// </summary>
    public static string SpwdLastError() { try { return S(spwd_last_error_raw()); } catch { return ""; } }

    /// <summary>
    /// Library name for the DLNA/UPnP client, whose devices are discovered first and then addressed
    /// by a udn string.
    /// </summary>
    private const string DLNAC = "ixrevik-scorpioplayer-dlna-upnp-media-client";
    [DllImport(DLNAC, EntryPoint = "spdmc_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spdmc_version_raw();
    /// <summary>
    /// Any exception becomes "".
    /// </summary>
    public static string SpdmcVersion() { try { return S(spdmc_version_raw()); } catch { return ""; } }
    /// <summary>
    /// Takes an opaque io pointer without ownership in this class. The discovery and cast calls
    /// follow.
    /// </summary>
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_set_io(IntPtr io);
    /// <summary>
    /// kind and timeoutMs cross as plain ints. Discovered devices are then read by index as JSON
    /// through SpdmcDeviceJson.
    /// </summary>
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_discover(int kind, int timeoutMs);
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_device_count();
    [DllImport(DLNAC, EntryPoint = "spdmc_device_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spdmc_device_json_raw(int i);
    public static string SpdmcDeviceJson(int i) => S(spdmc_device_json_raw(i));
    /// <summary>
    /// Each cast call identifies the device by its udn string. This class does not check that the
    /// udn came from the discovered devices.
    /// </summary>
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_cast_allow([MarshalAs(UnmanagedType.LPUTF8Str)] string udn);
    /// <summary>
    /// Four UTF-8 strings travel together. A null mime or title is passed as a null pointer, not an
    /// empty string.
    /// </summary>
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_cast_set_uri([MarshalAs(UnmanagedType.LPUTF8Str)] string udn, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, [MarshalAs(UnmanagedType.LPUTF8Str)] string mime, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_cast_play([MarshalAs(UnmanagedType.LPUTF8Str)] string udn);
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_cast_pause([MarshalAs(UnmanagedType.LPUTF8Str)] string udn);
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_cast_stop([MarshalAs(UnmanagedType.LPUTF8Str)] string udn);
    /// <summary>
    /// The seek position is a whole number of seconds in an int, so sub-second positions cannot be
    /// expressed through this call.
    /// </summary>
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern int spdmc_cast_seek([MarshalAs(UnmanagedType.LPUTF8Str)] string udn, int seconds);
    /// <summary>
    /// Returns a raw pointer, like the sprch_get imports of the other client libraries.
    /// </summary>
    [DllImport(DLNAC, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spdmc_sprch();
    [DllImport(DLNAC, EntryPoint = "spdmc_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spdmc_last_error_raw();
    /// <summary>
    /// Returns "" on any exception.
    /// </summary>
    public static string SpdmcLastError() { try { return S(spdmc_last_error_raw()); } catch { return ""; } }

    /// <summary>
    /// Library name for the Jellyfin client: an io setter, this library's sprch_get, version and
    /// last error.
    /// </summary>
    private const string JELLYC = "ixrevik-scorpioplayer-jellyfin-client";
    [DllImport(JELLYC, EntryPoint = "spjelly_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spjelly_version_raw();
    /// <summary>
    /// Returns "" if loading or calling fails.
    /// </summary>
    public static string SpjellyVersion() { try { return S(spjelly_version_raw()); } catch { return ""; } }
    /// <summary>
    /// The io pointer is passed through and not retained by this class.
    /// </summary>
    [DllImport(JELLYC, CallingConvention = CallingConvention.Cdecl)] public static extern int spjelly_set_io(IntPtr io);
    [DllImport(JELLYC, EntryPoint = "sprch_get", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spjelly_sprch_get();
    [DllImport(JELLYC, EntryPoint = "spjelly_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spjelly_last_error_raw();
    /// <summary>
    /// Guarded the same way, returning "" on any exception.
    /// </summary>
    public static string SpjellyLastError() { try { return S(spjelly_last_error_raw()); } catch { return ""; } }
    /// <summary>
    /// Library name for the Emby client, declared with the same four-member shape as the Jellyfin
    /// group.
    /// </summary>
    private const string EMBYC = "ixrevik-scorpioplayer-emby-client";
    [DllImport(EMBYC, EntryPoint = "spemby_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spemby_version_raw();
    /// <summary>
    /// Returns "" on any exception.
    /// </summary>
    public static string SpembyVersion() { try { return S(spemby_version_raw()); } catch { return ""; } }
    [DllImport(EMBYC, CallingConvention = CallingConvention.Cdecl)] public static extern int spemby_set_io(IntPtr io);
    /// <summary>
    /// Another binding of sprch_get, resolved in this library because the DllImport names EMBYC.
    /// </summary>
    [DllImport(EMBYC, EntryPoint = "sprch_get", CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spemby_sprch_get();
    [DllImport(EMBYC, EntryPoint = "spemby_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spemby_last_error_raw();
    /// <summary>
    /// Returns "" when the call throws.
    /// </summary>
    public static string SpembyLastError() { try { return S(spemby_last_error_raw()); } catch { return ""; } }

    /// <summary>
    /// Library name for the playlist-folder model. Two of its text results are copied from
    /// caller-supplied buffers instead of returned pointers.
    /// </summary>
    private const string PLFM = "ixrevik-scorpioplayer-playlist-folder-model";
    /// <summary>
    /// The listing is sent as one JSON string. The backend id and folder path are set through their
    /// own string setters.
    /// </summary>
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_load_listing([MarshalAs(UnmanagedType.LPUTF8Str)] string listingJson);
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_set_backend_id([MarshalAs(UnmanagedType.LPUTF8Str)] string id);
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_set_folder_path([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    /// <summary>
    /// Takes a name string and returns a raw int. No enum is declared for the result.
    /// </summary>
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_classify([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    /// <summary>
    /// detectBluray is passed as an int, not a bool. spplfm_sort likewise takes its sort key and
    /// direction as ints.
    /// </summary>
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_decide(int detectBluray);
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_sort(int by, int desc);
    /// <summary>
    /// Items are read by index up to this count: name through S, kind and size as numbers, and the
    /// id through a buffer.
    /// </summary>
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_count();
    [DllImport(PLFM, EntryPoint = "spplfm_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spplfm_name_raw(int i);
    public static string SpplfmName(int i) => S(spplfm_name_raw(i));
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_kind(int i);
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern long spplfm_size(int i);
    /// <summary>
    /// Writes into a caller-owned byte buffer of n bytes. The array is pinned for the call, so the
    /// native side's bytes land directly in it.
    /// </summary>
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_item_id(int i, byte[] buf, UIntPtr n);
    /// <summary>
    /// Fetches item i's id into a 256-byte buffer and decodes it as UTF-8. An id that needs the
    /// whole buffer is decoded in full, with no terminator.
    /// </summary>
    public static string SpplfmItemId(int i)
    {
        // 256 bytes is the most this wrapper can receive. The native side is told that size
        // through n.
        var b = new byte[256];
        // Any non-zero status yields "", so a failure looks the same as an empty id.
        if (spplfm_item_id(i, b, (UIntPtr)b.Length) != 0) return "";
        // Finds the first zero byte, which marks the end of the text. If there is none, IndexOf
        // returns -1.
        int n = Array.IndexOf(b, (byte)0);
        // With "ab12" written and then a zero byte, n is 4 and "ab12" is returned. With no zero
        // byte anywhere, all 256 bytes are decoded.
        return System.Text.Encoding.UTF8.GetString(b, 0, n < 0 ? b.Length : n);
    }
    /// <summary>
    /// Same buffer contract as spplfm_item_id, but with no item index.
    /// </summary>
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern int spplfm_resume_key(byte[] buf, UIntPtr n);
    /// <summary>
    /// Same decoding as SpplfmItemId, using a 512-byte buffer. A non-zero status gives "".
    /// </summary>
    public static string SpplfmResumeKey()
    {
        // 512 bytes, twice the id buffer. This is the cap on what SpplfmResumeKey can return.
        var b = new byte[512];
        if (spplfm_resume_key(b, (UIntPtr)b.Length) != 0) return "";
        int n = Array.IndexOf(b, (byte)0);
        return System.Text.Encoding.UTF8.GetString(b, 0, n < 0 ? b.Length : n);
    }
    /// <summary>
    /// Returns item i's value as a 64-bit long of milliseconds, unconverted.
    /// </summary>
    [DllImport(PLFM, CallingConvention = CallingConvention.Cdecl)] public static extern long spplfm_mtime_ms(int i);
    [DllImport(PLFM, EntryPoint = "spplfm_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spplfm_result_json_raw();
    public static string SpplfmResultJson() => S(spplfm_result_json_raw());
    [DllImport(PLFM, EntryPoint = "spplfm_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spplfm_last_error_raw();
    public static string SpplfmLastError() => S(spplfm_last_error_raw());

    /// <summary>
    /// Library name for the SPFS HTTP file client: I/O setup, a validate step, and folder and list
    /// queries by URL.
    /// </summary>
    private const string FSC = "ixrevik-scorpioplayer-spfs-http-file-client";
    [DllImport(FSC, EntryPoint = "spfsc_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spfsc_version_raw();
    public static string SpfscVersion() => S(spfsc_version_raw());
    /// <summary>
    /// Returns void with no arguments, an alternative to supplying io through spfsc_set_io or
    /// spfsc_bind_http.
    /// </summary>
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern void spfsc_use_curl();
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spfsc_set_io(IntPtr io);
    /// <summary>
    /// Takes two opaque pointers, like spwd_bind_http. Neither is kept by this class.
    /// </summary>
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spfsc_bind_http(IntPtr io, IntPtr http);
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spfsc_set_key([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    /// <summary>
    /// The URL crosses as UTF-8 and timeoutMs as a plain int. Server details are read afterwards
    /// through SpfscServerJson.
    /// </summary>
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spfsc_validate([MarshalAs(UnmanagedType.LPUTF8Str)] string fullUrl, int timeoutMs);
    [DllImport(FSC, EntryPoint = "spfsc_server_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spfsc_server_json_raw();
    public static string SpfscServerJson() => S(spfsc_server_json_raw());
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spfsc_folders([MarshalAs(UnmanagedType.LPUTF8Str)] string fullUrl);
    /// <summary>
    /// Takes the URL, folder and relative path as three UTF-8 strings. Items are then read by index
    /// as JSON, up to spfsc_count.
    /// </summary>
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spfsc_list([MarshalAs(UnmanagedType.LPUTF8Str)] string fullUrl, [MarshalAs(UnmanagedType.LPUTF8Str)] string folder, [MarshalAs(UnmanagedType.LPUTF8Str)] string relPath);
    [DllImport(FSC, EntryPoint = "spfsc_item_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spfsc_item_json_raw(int i);
    public static string SpfscItemJson(int i) => S(spfsc_item_json_raw(i));
    [DllImport(FSC, CallingConvention = CallingConvention.Cdecl)] public static extern int spfsc_count();
    [DllImport(FSC, EntryPoint = "spfsc_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spfsc_result_json_raw();
    public static string SpfscResultJson() => S(spfsc_result_json_raw());
    [DllImport(FSC, EntryPoint = "spfsc_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spfsc_last_error_raw();
    public static string SpfscLastError() => S(spfsc_last_error_raw());

    /// <summary>
    /// Library name for the runtime-config handler registry. It accepts handler pointers, including
    /// those returned by the client libraries above.
    /// </summary>
    private const string SPRCH = "ixrevik-scorpioplayer-runtime-config-handler-registry";
    [DllImport(SPRCH, EntryPoint = "sprch_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprch_version_raw();
    public static string SprchVersion() => S(sprch_version_raw());
    /// <summary>
    /// Returns void. Handlers are then added with sprch_register_builtin or sprch_register.
    /// </summary>
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern void sprch_reset();
    /// <summary>
    /// Returns void, so there is no status to check after setting io.
    /// </summary>
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern void sprch_set_io(IntPtr io);
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_count();
    /// <summary>
    /// Returns an int. Afterwards sprch_count reports the registered handler count.
    /// </summary>
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_register_builtin();
    /// <summary>
    /// Takes a raw handler pointer, such as those from spsmbc_sprch_handler or the sprch_get
    /// imports. This class keeps no reference to it.
    /// </summary>
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_register(IntPtr handler);
    /// <summary>
    /// The validate, list and stream_url calls each take the settings as a JSON string and return
    /// an int. Output is read through SprchResult.
    /// </summary>
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_validate([MarshalAs(UnmanagedType.LPUTF8Str)] string settingsJson);
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_list([MarshalAs(UnmanagedType.LPUTF8Str)] string settingsJson, [MarshalAs(UnmanagedType.LPUTF8Str)] string folderId);
    /// <summary>
    /// Takes the settings and an entry as two JSON strings. The stream address is read afterwards
    /// as text through SprchResult.
    /// </summary>
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_stream_url([MarshalAs(UnmanagedType.LPUTF8Str)] string settingsJson, [MarshalAs(UnmanagedType.LPUTF8Str)] string entryJson);
    [DllImport(SPRCH, EntryPoint = "sprch_result", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprch_result_raw();
    public static string SprchResult() => S(sprch_result_raw());
    [DllImport(SPRCH, EntryPoint = "sprch_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprch_last_error_raw();
    public static string SprchLastError() => S(sprch_last_error_raw());
    /// <summary>
    /// Numeric partner of SprchLastError, returned raw.
    /// </summary>
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_last_code();
    [DllImport(SPRCH, CallingConvention = CallingConvention.Cdecl)] public static extern int sprch_inventory_count();
    /// <summary>
    /// Inventory entries are read by index and field name, in the same addressing shape as the
    /// template node getters.
    /// </summary>
    [DllImport(SPRCH, EntryPoint = "sprch_inventory_field", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprch_inventory_field_raw(int i, [MarshalAs(UnmanagedType.LPUTF8Str)] string field);
    public static string SprchInventoryField(int i, string field) => S(sprch_inventory_field_raw(i, field));

    /// <summary>
    /// Library name for the remote seek stream. Unlike most groups, it hands out pointer handles,
    /// and every call after open takes one.
    /// </summary>
    private const string SPRS = "ixrevik-scorpioplayer-remote-seek-stream";
    /// <summary>
    /// be is an opaque backend pointer and url a UTF-8 string. The returned IntPtr is the stream
    /// handle for every other sprs_ call.
    /// </summary>
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr sprs_open(IntPtr be, [MarshalAs(UnmanagedType.LPUTF8Str)] string url);
    /// <summary>
    /// Returns void. This class does not track open streams, so the caller must close each handle
    /// it opened.
    /// </summary>
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern void sprs_close(IntPtr s);
    /// <summary>
    /// The length arrives through the out parameter. The int return is a separate status.
    /// </summary>
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern int sprs_length(IntPtr s, out long len);
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern long sprs_position(IntPtr s);
    /// <summary>
    /// offset is a 64-bit long and whence a plain int. This class defines no constants for whence.
    /// </summary>
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern int sprs_seek(IntPtr s, long offset, int whence);
    /// <summary>
    /// Reads up to n bytes into the pinned dst array, and the count actually read comes back in
    /// got. n must not exceed dst.Length.
    /// </summary>
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern int sprs_read(IntPtr s, byte[] dst, UIntPtr n, out UIntPtr got);
    /// <summary>
    /// Same as sprs_read but at an explicit 64-bit offset, using the same n and got pair.
    /// </summary>
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern int sprs_read_at(IntPtr s, long off, byte[] dst, UIntPtr n, out UIntPtr got);
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern int sprs_eof(IntPtr s);
    /// <summary>
    /// Per-stream counters returned as 64-bit longs.
    /// </summary>
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern long sprs_stat_requests(IntPtr s);
    [DllImport(SPRS, CallingConvention = CallingConvention.Cdecl)] public static extern long sprs_stat_bytes_fetched(IntPtr s);
    /// <summary>
    /// Unlike the other last-error imports, this one takes the stream handle, so error text is read
    /// per stream.
    /// </summary>
    [DllImport(SPRS, EntryPoint = "sprs_last_error_msg", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprs_last_error_msg_raw(IntPtr s);
    public static string SprsLastErrorMsg(IntPtr s) => S(sprs_last_error_msg_raw(s));

    /// <summary>
    /// Library name for the home-rows model. Its inputs are JSON strings, and rows and cells are
    /// read by index pairs.
    /// </summary>
    private const string HRM = "ixrevik-scorpioplayer-media-library-home-rows-model";
    [DllImport(HRM, EntryPoint = "sphrm_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_version_raw();
    /// <summary>
    /// The only guarded wrapper in this group. The later HRM wrappers do not catch exceptions.
    /// </summary>
    public static string SphrmVersion() { try { return S(sphrm_version_raw()); } catch { return ""; } }
    [DllImport(HRM, EntryPoint = "sphrm_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_last_error_raw();
    public static string SphrmLastError() => S(sphrm_last_error_raw());
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_last_code();
    /// <summary>
    /// sphrm_clear and the setter below return ints. The row cap crosses as a plain int and is not
    /// checked here.
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_clear();
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_set_row_cap(int n);
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_set_resume_settings([MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    /// <summary>
    /// The inputs, resume settings, items array and store object are each passed as one UTF-8 JSON
    /// string.
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_load_inputs([MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_add_items([MarshalAs(UnmanagedType.LPUTF8Str)] string itemsJsonArray);
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_set_store([MarshalAs(UnmanagedType.LPUTF8Str)] string storeJsonObject);
    /// <summary>
    /// Items are read by index as JSON through SphrmItemJson, up to this count.
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_item_count();
    [DllImport(HRM, EntryPoint = "sphrm_item_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_item_json_raw(int i);
    public static string SphrmItemJson(int i) => S(sphrm_item_json_raw(i));
    /// <summary>
    /// Selects by item id string. The detail getters that follow take no arguments, so they read
    /// whatever the native side selected.
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_select_item([MarshalAs(UnmanagedType.LPUTF8Str)] string itemId);
    [DllImport(HRM, EntryPoint = "sphrm_detail_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_detail_json_raw();
    public static string SphrmDetailJson() => S(sphrm_detail_json_raw());
    [DllImport(HRM, EntryPoint = "sphrm_detail_best_source_url", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_detail_best_source_url_raw();
    public static string SphrmDetailBestSourceUrl() => S(sphrm_detail_best_source_url_raw());
    /// <summary>
    /// The resume action is a raw int. The resume position is a double in the unit its name gives,
    /// unconverted.
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_detail_resume_action();
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern double sphrm_detail_resume_position_s();
    /// <summary>
    /// Rows are indexed by r. Cells use the pair (r, c), with c bounded by sphrm_row_cell_count(r).
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_row_count();
    /// <summary>
    /// Returns the row's kind as a raw int. No enum is declared for it in this class.
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_row_kind(int r);
    [DllImport(HRM, EntryPoint = "sphrm_row_key", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_row_key_raw(int r);
    public static string SphrmRowKey(int r) => S(sphrm_row_key_raw(r));
    [DllImport(HRM, EntryPoint = "sphrm_row_title", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_row_title_raw(int r);
    public static string SphrmRowTitle(int r) => S(sphrm_row_title_raw(r));
    /// <summary>
    /// Counts the cells in row r. Cell JSON, titles, resume actions and playable flags use the same
    /// (r, c) indices.
    /// </summary>
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_row_cell_count(int r);
    [DllImport(HRM, EntryPoint = "sphrm_row_cell_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_row_cell_json_raw(int r, int c);
    public static string SphrmRowCellJson(int r, int c) => S(sphrm_row_cell_json_raw(r, c));
    [DllImport(HRM, EntryPoint = "sphrm_row_cell_title", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_row_cell_title_raw(int r, int c);
    public static string SphrmRowCellTitle(int r, int c) => S(sphrm_row_cell_title_raw(r, c));
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_row_cell_resume_action(int r, int c);
    [DllImport(HRM, CallingConvention = CallingConvention.Cdecl)] public static extern int sphrm_row_cell_playable(int r, int c);
    [DllImport(HRM, EntryPoint = "sphrm_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_result_json_raw();
    public static string SphrmResultJson() => S(sphrm_result_json_raw());
    [DllImport(HRM, EntryPoint = "sphrm_stats_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sphrm_stats_json_raw();
    public static string SphrmStatsJson() => S(sphrm_stats_json_raw());

    /// <summary>
    /// Library name for the remote-control protocol group: datagram decoding, state getters, and
    /// pairing and send calls with caller-supplied buffers.
    /// </summary>
    private const string SPRC = "ixrevik-scorpioplayer-remote-control-protocol";
    [DllImport(SPRC, EntryPoint = "sprc_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprc_last_error_raw();
    public static string SprcLastError() => S(sprc_last_error_raw());
    [DllImport(SPRC, EntryPoint = "sprc_result_json", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprc_result_json_raw();
    public static string SprcResultJson() => S(sprc_result_json_raw());
    /// <summary>
    /// The datagram is pinned and passed with its length. len must match the bytes to be decoded,
    /// since native code gets no other size.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_decode(byte[] datagram, UIntPtr len);
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_command();
    /// <summary>
    /// The id and name lookups convert in opposite directions: the name goes in as UTF-8, and
    /// SprcCommandName copies text back through S.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_command_id([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(SPRC, EntryPoint = "sprc_command_name", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprc_command_name_raw(int id);
    public static string SprcCommandName(int id) => S(sprc_command_name_raw(id));
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_command_count();
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_contract_level();
    /// <summary>
    /// Position is an unsigned 64-bit value. Converting it to long can overflow above
    /// long.MaxValue.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern ulong sprc_position();
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_volume_permille();
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_is_muted();
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_is_fullscreen();
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_rate_permille();
    [DllImport(SPRC, EntryPoint = "sprc_uri", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sprc_uri_raw();
    public static string SprcUri() => S(sprc_uri_raw());
    /// <summary>
    /// These three setters return void and take plain ints, so no status is reported.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern void sprc_require_auth(int on);
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern void sprc_arm_uri_commands(int armed);
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern void sprc_allow_legacy(int on);
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_negotiated_level();
    /// <summary>
    /// Writes JSON into the caller's byte array. cap should be that array's length, because the
    /// native side has no other way to learn its size. Decoding the bytes is left to the caller.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_v2_begin_pairing([MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId, byte[] outJson, UIntPtr cap);
    /// <summary>
    /// Takes JSON as UTF-8 and an unsigned 32-bit id.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_v2_accept_pairing([MarshalAs(UnmanagedType.LPUTF8Str)] string json, uint roleSenderId);
    /// <summary>
    /// Writes into the caller's out7 array, bounded only by cap. As with the item-id buffers, the
    /// caller trims at the first zero byte when decoding.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_v2_pairing_code([MarshalAs(UnmanagedType.LPUTF8Str)] string secretB64, byte[] out7, UIntPtr cap);
    /// <summary>
    /// Sender id and key id are unsigned 32-bit values, and the secret is passed as a UTF-8 string.
    /// sprc_v2_reset_keys returns void.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_v2_register_key(uint senderId, [MarshalAs(UnmanagedType.LPUTF8Str)] string secretB64, uint keyId);
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern void sprc_v2_reset_keys();
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_v2_key_registered();
    /// <summary>
    /// Native code calls this with the datagram pointer, its length and its fragment index and
    /// count. The pointer is only a view into native memory, so a handler should copy the bytes,
    /// for example with Marshal.Copy, before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void SprcV2FragmentFn(IntPtr ctx, IntPtr datagram, UIntPtr len, int fragIdx, int fragCount);
    /// <summary>
    /// The delegate is marshaled to a function pointer that stays valid while the marshaled call is
    /// in progress. Passing a field or local kept alive beyond that protects any later use by
    /// native code. ctx is passed through untouched.
    /// </summary>
    [DllImport(SPRC, CallingConvention = CallingConvention.Cdecl)] public static extern int sprc_v2_send([MarshalAs(UnmanagedType.LPUTF8Str)] string payloadJson, uint receiverId, SprcV2FragmentFn cb, IntPtr ctx);

    /// <summary>
    /// Library name for subtitle fetching: file hashing, search and download, with results read by
    /// index.
    /// </summary>
    private const string SPSF = "ixrevik-scorpioplayer-subtitle-fetch";
    [DllImport(SPSF, EntryPoint = "spsubfetch_version", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_version_raw();
    /// <summary>
    /// The only guarded wrapper here. Later ones in this group throw if the library is missing.
    /// </summary>
    public static string SpsubfetchVersion() { try { return S(spsubfetch_version_raw()); } catch { return ""; } }
    /// <summary>
    /// Takes an opaque io pointer, which this class does not keep.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_set_io(IntPtr io);
    [DllImport(SPSF, EntryPoint = "spsubfetch_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_last_error_raw();
    public static string SpsubfetchLastError() => S(spsubfetch_last_error_raw());
    /// <summary>
    /// Returns the code as a raw int, with no conversion.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_last_http_code();
    /// <summary>
    /// Each hash function takes a file path and returns text through S. The managed name
    /// SpsubfetchHashOsdb wraps the export spsubfetch_hash_opensubtitles.
    /// </summary>
    [DllImport(SPSF, EntryPoint = "spsubfetch_hash_shooter", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_hash_shooter_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    public static string SpsubfetchHashShooter(string path) => S(spsubfetch_hash_shooter_raw(path));
    [DllImport(SPSF, EntryPoint = "spsubfetch_hash_opensubtitles", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_hash_opensubtitles_raw([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    public static string SpsubfetchHashOsdb(string path) => S(spsubfetch_hash_opensubtitles_raw(path));
    /// <summary>
    /// Returns the size of the file at path as a 64-bit long.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern long spsubfetch_file_size([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    /// <summary>
    /// Takes both hash strings, the 64-bit size, filename, lang and a providers int. Results are
    /// then read by index up to spsubfetch_result_count.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_search([MarshalAs(UnmanagedType.LPUTF8Str)] string hashShooter, [MarshalAs(UnmanagedType.LPUTF8Str)] string hashOsdb, long fileSize, [MarshalAs(UnmanagedType.LPUTF8Str)] string filename, [MarshalAs(UnmanagedType.LPUTF8Str)] string lang, int providers);
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_search_by_title([MarshalAs(UnmanagedType.LPUTF8Str)] string title, [MarshalAs(UnmanagedType.LPUTF8Str)] string artist, [MarshalAs(UnmanagedType.LPUTF8Str)] string lang);
    /// <summary>
    /// The provider is an int, and the status comes back as a raw int.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_provider_status(int provider);
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_result_count();
    /// <summary>
    /// Result fields are read by index i. The provider is a number, while filename, language,
    /// extension and id are copied through S.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_result_provider(int i);
    [DllImport(SPSF, EntryPoint = "spsubfetch_result_filename", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_result_filename_raw(int i);
    public static string SpsubfetchResultFilename(int i) => S(spsubfetch_result_filename_raw(i));
    [DllImport(SPSF, EntryPoint = "spsubfetch_result_language", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_result_language_raw(int i);
    public static string SpsubfetchResultLanguage(int i) => S(spsubfetch_result_language_raw(i));
    [DllImport(SPSF, EntryPoint = "spsubfetch_result_ext", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_result_ext_raw(int i);
    public static string SpsubfetchResultExt(int i) => S(spsubfetch_result_ext_raw(i));
    [DllImport(SPSF, EntryPoint = "spsubfetch_result_id", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spsubfetch_result_id_raw(int i);
    public static string SpsubfetchResultId(int i) => S(spsubfetch_result_id_raw(i));
    /// <summary>
    /// Takes a result index and returns an int. The downloaded bytes are then read with
    /// spsubfetch_data for the same index.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern int spsubfetch_download(int i);
    /// <summary>
    /// Returns a raw pointer with the byte count in len. To get a managed array, allocate len bytes
    /// and Marshal.Copy from the pointer. The memory is not freed here.
    /// </summary>
    [DllImport(SPSF, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spsubfetch_data(int i, out nuint len);

    /// <summary>
    /// Library name for media hashing. Each call takes a path and returns an int, and the hash text
    /// is read with SpmhashResult.
    /// </summary>
    private const string SPMH = "ixrevik-scorpioplayer-media-hash";
    /// <summary>
    /// Takes a path and a fallback name as UTF-8. The other two hash calls take only the path.
    /// </summary>
    [DllImport(SPMH, CallingConvention = CallingConvention.Cdecl)] public static extern int spmhash_shooter_file([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string fallbackName);
    [DllImport(SPMH, CallingConvention = CallingConvention.Cdecl)] public static extern int spmhash_opensubtitles_file([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(SPMH, CallingConvention = CallingConvention.Cdecl)] public static extern int spmhash_md5_file([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    /// <summary>
    /// Copies the text of the last hash through S. A null pointer, for example after a failed call,
    /// reads as "".
    /// </summary>
    [DllImport(SPMH, EntryPoint = "spmhash_result", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spmhash_result_raw();
    public static string SpmhashResult() => S(spmhash_result_raw());
    [DllImport(SPMH, EntryPoint = "spmhash_last_error", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr spmhash_last_error_raw();
    public static string SpmhashLastError() => S(spmhash_last_error_raw());
}
