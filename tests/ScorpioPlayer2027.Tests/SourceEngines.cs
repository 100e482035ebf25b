/*
 * Boots the native source engines once per test run. One http io built over the WinHTTP transport
 * is handed to every engine, and the file-access and handler registries are reset and refilled.
 * The SMB3 tables are registered as copies carrying their own id. Test classes call Boot from
 * their constructors, and the Lazy runs the wiring only on first use.
 */
using System.Runtime.InteropServices;
using WelnoVik;

namespace ScorpioPlayer2027.Tests;

/// <summary>
/// Wires the source engines once per run in the order the view model's boot does
/// (ScorpioPlayer2027PageViewModel.TemplatesAndSources.cs, BootTemplatesAndSources): the http io, the registries,
/// the file clients' spffa backends and every client's sprch handler, SMB3 as a byte copy under
/// its own id and type.
/// </summary>
static class SourceEngines
{
    /// <summary>
    /// Lazy's default thread-safe mode runs this body once, even if several test classes are
    /// constructed at the same time.
    /// </summary>
    static readonly Lazy<bool> Booted = new(() =>
    {
        IntPtr winHttp = ScorpioPlayer2027Interop.ixrevik_http_winhttp();
        IntPtr http = ScorpioPlayer2027Interop.ixrevik_io_over_http(winHttp, IntPtr.Zero);
        ScorpioPlayer2027Interop.sptf_set_io(http); ScorpioPlayer2027Interop.spfsc_set_io(http); ScorpioPlayer2027Interop.sprch_set_io(http);
        ScorpioPlayer2027Interop.spfsc_bind_http(http, winHttp);
        ScorpioPlayer2027Interop.spwd_bind_http(http, winHttp);
        ScorpioPlayer2027Interop.spdmc_set_io(http);
        ScorpioPlayer2027Interop.spjelly_set_io(http);
        ScorpioPlayer2027Interop.spemby_set_io(http);
        ScorpioPlayer2027Interop.sprch_reset();
        // The handler registry gets the io again after its reset, before the builtins and the
        // client handlers are registered.
        ScorpioPlayer2027Interop.sprch_set_io(http);
        ScorpioPlayer2027Interop.sprch_register_builtin();
        ScorpioPlayer2027Interop.spffa_reset();
        ScorpioPlayer2027Interop.spffa_register(ScorpioPlayer2027Interop.spsmbc_spffa_backend());
        ScorpioPlayer2027Interop.spffa_register(Clone(ScorpioPlayer2027Interop.spsmb3c_spffa_backend(), 72, 8, "smb3"));
        ScorpioPlayer2027Interop.spffa_register(ScorpioPlayer2027Interop.spsftpc_spffa_backend());
        ScorpioPlayer2027Interop.spffa_register(ScorpioPlayer2027Interop.spnfsc_spffa_backend());
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spsmbc_sprch_handler());
        ScorpioPlayer2027Interop.sprch_register(Clone(ScorpioPlayer2027Interop.spsmb3c_sprch_handler(), 48, 0, "SMB3"));
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spsftpc_sprch_handler());
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spnfsc_sprch_get());
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spms3c_sprch());
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spdmc_sprch());
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spwd_sprch_get());
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spjelly_sprch_get());
        ScorpioPlayer2027Interop.sprch_register(ScorpioPlayer2027Interop.spemby_sprch_get());
        return true;
    });

    public static void Boot() => _ = Booted.Value;

    /// <summary>
    /// Copies size bytes of a native table into new unmanaged memory and writes, at byte offset at,
    /// a pointer to an ANSI copy of id, leaving the original table unchanged. Both allocations live
    /// for the rest of the process.
    /// </summary>
    static IntPtr Clone(IntPtr table, int size, int at, string id)
    {
        IntPtr p = Marshal.AllocHGlobal(size);
        byte[] b = new byte[size];
        Marshal.Copy(table, b, 0, size);
        Marshal.Copy(b, 0, p, size);
        Marshal.WriteIntPtr(p, at, Marshal.StringToHGlobalAnsi(id));
        return p;
    }
}
