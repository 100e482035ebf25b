/*
 * Declares the native bindings for a control-server library, along with the managed types that sit
 * around it. Those types are the endpoint settings, a bounded in-memory log, a reply that pairs a
 * return code with a JSON body, and a wrapper for reading request arguments. Native calls return
 * int codes that are compared against the SPCTL_ constants, and AgentReply reuses those same
 * constants as its codes. Native functions that return a char pointer are wrapped so callers
 * receive a managed string, with "" in place of null.
 */
using System;
using System.Runtime.InteropServices;
namespace WelnoVik
{
public static class SpctlNative
{
 public const string DLL = "ixrevik-scorpioplayer-agent-control-server";
 public const int SPCTL_ABI_VERSION = 1;
 public const int SPCTL_OK = 0;
 public const int SPCTL_ERR_INVALID = -1;
 public const int SPCTL_ERR_BIND = -3;
 public const int SPCTL_ERR_STATE = -4;
 public const int SPCTL_ERR_NOT_IMPL = -8;
 public const int SPCTL_ERR_BACKEND = -9;
 public const int SPCTL_ERR_NOT_FOUND = -11;
 public const int SPCTL_ERR_BAD_REQUEST = -12;
 /// <summary>
 /// Reading a static member of ScorpioPlayer2027Interop makes the runtime run that type's static
 /// initialization if it has not run yet. The value itself is discarded.
 /// </summary>
 public static void EnsureResolver() { _ = ScorpioPlayer2027Interop.EngineNames.Length; }
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_abi_version();
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern void spctl_config_init(ref SpctlConfig cfg);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr spctl_create();
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern void spctl_destroy(IntPtr s);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_set_config(IntPtr s, ref SpctlConfig cfg);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_set_config_json(IntPtr s, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_set_backend(IntPtr s, ref SpctlBackend backend);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_install_fake_backend(IntPtr s);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_start(IntPtr s);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_stop(IntPtr s);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_is_running(IntPtr s);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_bound_port(IntPtr s);
 /// <summary>
 /// The caller allocates outCodeBuf and passes its capacity as a UIntPtr, which matches a native
 /// size_t.
 /// </summary>
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_pair_begin(IntPtr s, byte[] outCodeBuf, UIntPtr outCodeCap, int ttlSeconds);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_pair_verify(IntPtr s, [MarshalAs(UnmanagedType.LPUTF8Str)] string code,
                                                              [MarshalAs(UnmanagedType.LPUTF8Str)] string clientName,
                                                              byte[] outTokenBuf, UIntPtr outTokenCap);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_add_token(IntPtr s, [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
                                                            [MarshalAs(UnmanagedType.LPUTF8Str)] string label, int readOnly);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_revoke_tokens(IntPtr s);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_active_token_count(IntPtr s);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern void spctl_set_clock(IntPtr s, IntPtr fn, IntPtr ctx);
 /// <summary>
 /// On return, outResp and outRespLen hold a native pointer and a byte count, so the response lives
 /// in unmanaged memory rather than in a managed array.
 /// </summary>
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_dispatch_http(IntPtr s, byte[] rawReq, UIntPtr rawReqLen,
                                                                out IntPtr outResp, out UIntPtr outRespLen);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern void spctl_free(IntPtr ptr);
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int  spctl_last_error_code(IntPtr s);
 /// <summary>
 /// The raw entry points are private, and each has a public wrapper. PtrToStringUTF8 returns null
 /// for a zero pointer, and the ?? turns that into "".
 /// </summary>
 [DllImport(DLL, EntryPoint = "spctl_version", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr spctl_version_raw();
 public static string Version() { return Marshal.PtrToStringUTF8(spctl_version_raw()) ?? ""; }
 [DllImport(DLL, EntryPoint = "spctl_status_json", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr spctl_status_json_raw(IntPtr s);
 /// <summary>
 /// A zero handle short-circuits to "" without calling into the library.
 /// </summary>
 public static string StatusJson(IntPtr s) { return s == IntPtr.Zero ? "" : (Marshal.PtrToStringUTF8(spctl_status_json_raw(s)) ?? ""); }
 [DllImport(DLL, EntryPoint = "spctl_last_error", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr spctl_last_error_raw(IntPtr s);
 public static string LastError(IntPtr s) { return Marshal.PtrToStringUTF8(spctl_last_error_raw(s)) ?? ""; }
 [DllImport(DLL, EntryPoint = "spctl_strerror", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr spctl_strerror_raw(int code);
 public static string StrError(int code) { return Marshal.PtrToStringUTF8(spctl_strerror_raw(code)) ?? ""; }
 [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] public static extern int spctl_selftest();
}

public sealed class AgentControlSettings
{
 public bool    Enabled      { get; set; } = false;   // OFF by default
 public string  BindHost     { get; set; } = "127.0.0.1"; // loopback-only by default
 public int     Port         { get; set; } = 19380;
 public bool    EnableMcp    { get; set; } = false;
 /// <summary>
 /// This is an int rather than a bool, defaulting to -1, and ToJson writes it unchanged to
 /// require_auth.
 /// </summary>
 public int     RequireAuth  { get; set; } = -1;
 public bool    ReadOnly     { get; set; } = false;
 public bool    IsLan        { get { return BindHost != "127.0.0.1" && BindHost != "localhost" && BindHost != "::1"; } }
 /// <summary>
 /// MemberwiseClone copies shallowly, but every property is a value type or a string, so the clone
 /// shares nothing mutable with the original.
 /// </summary>
 public AgentControlSettings Clone() { return (AgentControlSettings)MemberwiseClone(); }
 public Newtonsoft.Json.Linq.JObject ToJson() { return new Newtonsoft.Json.Linq.JObject { ["enabled"]=Enabled, ["bind_host"]=BindHost, ["port"]=Port, ["enable_mcp"]=EnableMcp, ["require_auth"]=RequireAuth, ["read_only"]=ReadOnly }; }
}

public static class ScorpioPlayer2027AgentLog
{
    /// <summary>
    /// This one lock guards both _ring and _seq, so Add and Snapshot see them change together.
    /// </summary>
    static readonly object _lock = new object();
    static readonly System.Collections.Generic.Queue<(DateTime t, string src, string msg)> _ring = new System.Collections.Generic.Queue<(DateTime, string, string)>();
    const int Capacity = 2000;
    /// <summary>
    /// Every accepted Add increments this counter, and eviction never lowers it. As a result,
    /// Snapshot's total can exceed the number of entries still held.
    /// </summary>
    static long _seq;
    public static void Add(string msg, string src = "shell")
    {
        if (msg == null) return;
        // After each enqueue, the oldest entries are dropped while the count is above Capacity, so
        // the queue keeps at most the 2000 newest messages. Timestamps use local time.
        lock (_lock) { _seq++; _ring.Enqueue((DateTime.Now, src, msg)); while (_ring.Count > Capacity) _ring.Dequeue(); }
    }
    public static Newtonsoft.Json.Linq.JObject Snapshot(int limit)
    {
        // A limit of zero or below becomes 100, and anything above 2000 becomes 2000.
        if (limit <= 0) limit = 100; if (limit > Capacity) limit = Capacity;
        var arr = new Newtonsoft.Json.Linq.JArray(); long seq;
        // The queue is copied under the lock, and the newest limit entries are returned oldest
        // first. For example, with 2000 held and a limit of 100, start is 1900 and indices 1900 to
        // 1999 are returned.
        lock (_lock) { seq = _seq; var all = _ring.ToArray(); int start = Math.Max(0, all.Length - limit);
            // The timestamp format carries no offset, so readers get local time with no zone.
            for (int i = start; i < all.Length; ++i) arr.Add(new Newtonsoft.Json.Linq.JObject { ["t"]=all[i].t.ToString("yyyy-MM-ddTHH:mm:ss.fff"), ["src"]=all[i].src, ["msg"]=all[i].msg }); }
        return new Newtonsoft.Json.Linq.JObject { ["ok"]=true, ["total"]=seq, ["count"]=arr.Count, ["entries"]=arr };
    }
}

/// <summary>
/// The error factories wrap the message as a JSON string value and choose the matching SPCTL_ code.
/// </summary>
public readonly struct AgentReply
{
 public readonly int Rc; public readonly Newtonsoft.Json.Linq.JToken Body;
 public AgentReply(int rc, Newtonsoft.Json.Linq.JToken body) { Rc = rc; Body = body; }
 public static AgentReply Ok(Newtonsoft.Json.Linq.JToken body) { return new AgentReply(SpctlNative.SPCTL_OK, body); }
 /// <summary>
 /// A JToken argument binds to the overload above. Any other object is serialized with
 /// JToken.FromObject.
 /// </summary>
 public static AgentReply Ok(object body) { return new AgentReply(SpctlNative.SPCTL_OK, Newtonsoft.Json.Linq.JToken.FromObject(body)); }
 public static AgentReply Bad(string why) { return new AgentReply(SpctlNative.SPCTL_ERR_BAD_REQUEST, new Newtonsoft.Json.Linq.JValue(why)); }
 public static AgentReply NotFound(string why) { return new AgentReply(SpctlNative.SPCTL_ERR_NOT_FOUND, new Newtonsoft.Json.Linq.JValue(why)); }
 public static AgentReply Fail(string why) { return new AgentReply(SpctlNative.SPCTL_ERR_BACKEND, new Newtonsoft.Json.Linq.JValue(why)); }
}

/// <summary>
/// The arguments of an agent action, read by field name or by a dotted path such as data.show. A
/// missing, null or empty field gives the fallback.
/// </summary>
public sealed class AgentRequest
{
 readonly Newtonsoft.Json.Linq.JObject _args;
 /// <summary>
 /// A null args value becomes an empty object, so every lookup falls through to its fallback
 /// instead of throwing.
 /// </summary>
 public AgentRequest(Newtonsoft.Json.Linq.JObject args) { _args = args ?? new Newtonsoft.Json.Linq.JObject(); }
 public string GetStr(string key, string fallback)
 {
  // SelectToken follows dotted paths and returns null when any segment is missing.
  var t = _args.SelectToken(key);
  if (t == null || t.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
  // Non-string tokens are rendered as compact JSON. For example, the number 5 gives "5", true
  // gives "true", and an object gives its JSON text.
  var s = t.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None);
  return string.IsNullOrEmpty(s) ? fallback : s;
 }
 /// <summary>
 /// bool.TryParse accepts "true" or "false" in any case. Any other text, such as "1" or "yes", or a
 /// missing key (which gives ""), returns the fallback.
 /// </summary>
 public bool GetBool(string key, bool fallback) { return bool.TryParse(GetStr(key, ""), out var b) ? b : fallback; }
}

} // namespace WelnoVik
