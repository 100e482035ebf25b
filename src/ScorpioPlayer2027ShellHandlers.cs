/*
 * Connects the player's shell-menu buttons to a native handler provider and runs the matching
 * player action on the page view model. Register keeps the view model in a static field and wraps
 * it in a GCHandle. It then registers every name in Catalogue and Extras with one shared function
 * pointer and context, so a single callback, Handle, receives all commands. Handle works out the
 * command's parameter and passes the name to Dispatch. Dispatch sends it to a helper that acts on
 * the view model and reports back through Ok, NotImplemented or Fail. These set the native result
 * slot and return 0 for success or -3 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace WelnoVik;

/// <summary>
/// The commands hung off the buttons of the shell menu. Each is registered under its own name
/// with the native handler provider. A handler reports its outcome through
/// <c>spnh_result_set_ok</c> and <c>spnh_result_set_message</c>: 1 and a status message when
/// the command was carried out, 0 and "not implemented: ..." otherwise.
/// </summary>
public static class ScorpioPlayer2027ShellHandlers
{
    /// <summary>(name, what) for every handler this provider answers to - the page inventory.</summary>
    public static readonly (string Name, string What)[] Catalogue = new[]
    {
        ("LoopCommand",                 "loop current / playlist / shuffle, A-B points"),
        ("SoundCommand",                "audio balance + volume boost"),
        ("PlaybackRateCommand",         "playback speed +/-"),
        ("StretchCommand",              "video stretch / aspect mode"),
        ("FlipCommand",                 "rotate / flip the picture"),
        ("ToggleFullScreenModeCommand", "full screen on/off"),
        ("CompactOverlayCommand",       "picture-in-picture (compact overlay)"),
        ("ScreenshotCommand",           "save the current frame as PNG"),
        ("OpenMediaInfoCommand",        "streams + chapters page"),
        ("OpenHardwareInfoCommand",     "hardware/engine page"),
        ("OpenSettingsCommand",         "settings.json page"),
        ("CloseSubtitleCommand",        "subtitles off"),
        ("LoadSubtitleCommand",         "load an external subtitle file"),
        ("subtitles",                   "load an external subtitle file (legacy button)"),
        ("subItem",                     "subtitle track list (generated page)"),
        ("SelectSubtitleCommand",       "select a subtitle stream"),
        ("SelectSoundTrackCommand",     "select an audio stream (reopen)"),
        ("DecodeCommand",               "decoder mode / HDR (reopen)"),
        ("EffectCommand",               "HDR off / video effects"),
        ("ToggleCommand",               "persisted player toggles"),
        ("Toggle2Command",              "playback info overlay + toggles"),
        ("MiscCommand",                 "clear settings, restart, favourites"),
        ("OpenCommand",                 "open a panel (delay, EQ, download ...)"),
        ("Misc2Command",                "TTS"),
        ("OpenCCCommand",               "closed captions"),
        ("LiveTranslateCommand",        "live subtitle translation"),
        ("LiveTranscriptCommand",       "live transcription"),
        ("InteractiveCommand",          "interactive movie"),
        ("CastCommand",                 "DLNA cast"),
        ("ExternalAudioCommand",        "external audio track"),
        ("EncodingSubtitleCommand",     "subtitle re-encode"),
        ("DeleteSubtitleCommand",       "delete a subtitle track"),
        ("ExportSubtitleTranslatedCommand", "export a translated subtitle"),
        ("DowloadSubtitleCommand",      "download a subtitle"),
        ("SelectVLCSubtitleCommand",    "libVLC subtitle selector"),
        ("SetAudioDeviceCommand",       "audio render device"),
        ("freeTransform",               "free crop / zoom"),
        ("preview",                     "downloader preview"),
    };

    /// <summary>Handled here but not in the catalogue - the subtitle delay page's rows.</summary>
    private static readonly (string Name, string What)[] Extras = new[]
    {
        ("SubtitleDelayCommand", "subtitle delay +/-0.10s (the (Open.Delay page's rows)"),
    };

    /// <summary>Menu parameters whose action is destructive.</summary>
    private static readonly HashSet<string> DestructiveParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "(Misc.Restart", "(Misc.ClearLocalSettings", "(Misc.ClearRoamingSettings",
        "(Misc.ExitApplicationIn30Minutes",
    };

    /// <summary>
    /// Native callback signature; the delegate instance is held in a static field so it is not
    /// collected while the engine keeps its function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SpnhFn(nint name, nint ctx);

    /// <summary>
    /// Assigned only through ??=, so a repeated Register hands the engine a pointer to the same
    /// delegate rather than creating a new one.
    /// </summary>
    private static ScorpioPlayer2027ShellHandlers.SpnhFn? _fn;   /* keep alive */
    /// <summary>
    /// Allocated on the first Register only and not freed here. Its IntPtr becomes the ctx passed
    /// with every registration, and Handle reads it only when _vm is null.
    /// </summary>
    private static GCHandle _ctxHandle;
    /// <summary>
    /// Handle's first choice of view model. It is overwritten by each Register call with a non-null
    /// argument.
    /// </summary>
    private static ScorpioPlayer2027PageViewModel? _vm;
    /// <summary>
    /// Names the native side accepted in the latest Register run. RegisteredCount reads this list.
    /// </summary>
    private static readonly List<string> _registered = new();
    /// <summary>
    /// -99 means no registration outcome is recorded yet. It becomes 0 once any name registers, or
    /// the first failing native return code if none do.
    /// </summary>
    private static int _rcInit = -99;

    /// <summary>Number of commands registered with the engine.</summary>
    public static int RegisteredCount => _registered.Count;

    /// <summary>Registration error (empty once any handler registered).</summary>
    public static string InitError => _rcInit == 0 ? "" : $"spnh_register init rc={_rcInit}";

    /// <summary>Registers every command with the native handler provider.</summary>
    public static int Register(ScorpioPlayer2027PageViewModel vm)
    {
        // A null view model returns 0 before any state changes, so the earlier registration, count
        // and error stay as they were.
        if (vm is null) return 0;
        _vm = vm;
        _fn ??= Handle;
        // A normal GCHandle keeps the view model reachable and gives an IntPtr that the native
        // side can hand back as ctx.
        if (!_ctxHandle.IsAllocated) _ctxHandle = GCHandle.Alloc(vm);
        // The native pointer stays usable only while _fn holds the delegate, which is why the
        // delegate sits in a static field.
        nint fnPtr = Marshal.GetFunctionPointerForDelegate(_fn);
        nint ctx = GCHandle.ToIntPtr(_ctxHandle);
        // Cleared so the count reflects this run alone. Every name is offered to the native side
        // again.
        _registered.Clear();
        foreach (var h in Catalogue) Try(h.Name);
        foreach (var h in Extras) Try(h.Name);
        // Any single success resets the code to 0, even if some names failed first. For example,
        // 37 successes and 2 failures with rc -1 leave _rcInit at 0 and InitError empty.
        if (_registered.Count > 0) _rcInit = 0;
        // The denominator is Catalogue.Length (38) but Extras are counted too, so a full success
        // logs 39/38.
        ScorpioPlayer2027PageViewModel.LogStatic(
            $"spnh shell handlers: {_registered.Count}/{Catalogue.Length} registered (rc={_rcInit})");
        return _registered.Count;

        // A local function that captures fnPtr and ctx. Every name gets the same pointer and
        // context, and Dispatch tells commands apart by name alone.
        void Try(string name)
        {
            int rc = ScorpioPlayer2027Interop.spnh_register(name, fnPtr, ctx);
            // Only the first failure code is kept: it replaces 0 or the initial -99, and no later
            // failure overwrites it.
            if (rc == 0) _registered.Add(name);
            else if (_rcInit == 0 || _rcInit == -99) _rcInit = rc;
        }
    }

    /// <summary>The catalogue with each command's registration state, as JSON.</summary>
    public static string CatalogueJson()
    {
        // Built from Catalogue only, so the Extras entry never appears in this JSON.
        var parts = new List<string>();
        foreach (var h in Catalogue)
        {
            // Asks the native provider about each name, instead of relying on _registered, so the
            // list shows the engine's current view.
            bool has = ScorpioPlayer2027Interop.spnh_is_registered(h.Name) == 1;
            // Built by string concatenation. Double quotes in the description become apostrophes
            // so the JSON string stays closed, and names are inserted as they are.
            parts.Add("{\"name\":\"" + h.Name + "\",\"registered\":" + (has ? "true" : "false")
                + ",\"what\":\"" + h.What.Replace("\"", "'") + "\"}");
        }
        // An empty catalogue would give "[]".
        return "[" + string.Join(",", parts) + "]";
    }

    private static int Handle(nint namePtr, nint ctxPtr)
    {
        // A null name pointer becomes "", which reaches Dispatch's default case and is reported as
        // not implemented.
        string name = namePtr == nint.Zero ? "" : Marshal.PtrToStringUTF8(namePtr) ?? "";
        // Everything below runs inside try so that no managed exception propagates out of the
        // native callback. Any exception becomes a Fail message and -3.
        try
        {
            // The null-forgiving operator does not throw, so vm can still be null here and is
            // checked below.
            var vm = _vm!;
            // Falls back to the GCHandle target passed as ctx. If that target is not this
            // view-model type, vm stays null.
            if (vm is null && ctxPtr != nint.Zero)
                vm = GCHandle.FromIntPtr(ctxPtr).Target as ScorpioPlayer2027PageViewModel;
            // The same -3 that NotImplemented returns, with the reason placed in the result
            // message.
            if (vm is null) { Fail("handler context is gone"); return -3; }
            /* The command's parameter: the native handler parameter item, then the advance-menu
               mirror, then the provider's input slot. */
            string param = ScorpioPlayer2027Interop.SpnhItemGet("Extension.UWP.NativeHandlerParameter");
            // Each fallback is tried only when the earlier source gave null or an empty string.
            if (string.IsNullOrEmpty(param)) param = ScorpioPlayer2027Interop.SpnhItemGet("AdvanceMenu.NativeHandlerParameter");
            if (string.IsNullOrEmpty(param)) param = ScorpioPlayer2027Interop.SpnhInGet("Parameter");
            // Coalesced to "" so the helpers can call Trim, StartsWith and Equals on param without
            // null checks.
            return Dispatch(vm, name, param ?? "");
        }
        catch (Exception ex)
        {
            // Fail catches its own errors, so reporting the exception cannot throw again inside
            // this catch.
            Fail($"{name}: {ex.GetType().Name} {ex.Message}");
            return -3;
        }
    }

    private static int Dispatch(ScorpioPlayer2027PageViewModel vm, string name, string param)
    {
        // Matching is exact and case-sensitive. Any name not listed, including "", falls to the
        // default case.
        switch (name)
        {
            case "LoopCommand":
                return Loop(vm, param);
            case "SoundCommand":
                return Sound(vm, param);
            case "PlaybackRateCommand":
                return Rate(vm, param);
            case "StretchCommand":
                return Stretch(vm, param);
            case "FlipCommand":
                return Flip(vm, param);
            case "ToggleFullScreenModeCommand":
                // Only "fullscreen" switches back to windowed. Any other mode, "pip" included,
                // switches to fullscreen. The message reads WindowMode after the call.
                vm.SetWindowMode(vm.WindowMode == "fullscreen" ? "windowed" : "fullscreen");
                return Ok($"full screen: {vm.WindowMode}");
            case "CompactOverlayCommand":
                // The same pattern for picture-in-picture: only "pip" goes back to windowed.
                vm.SetWindowMode(vm.WindowMode == "pip" ? "windowed" : "pip");
                return Ok($"picture-in-picture: {vm.WindowMode}");
            case "ScreenshotCommand":
                return Screenshot(vm, param);
            case "EffectCommand":
                // Only Effect.DisableHDR is acted on, matched ignoring case. Every other effect
                // parameter is reported as not implemented.
                if (param.Equals("Effect.DisableHDR", StringComparison.OrdinalIgnoreCase))
                {
                    // The reopen keeps the current decoder mode and passes true. Its task is not
                    // awaited, so the message reads HdrDisabled as it stands when the call
                    // returns.
                    vm.ReopenWithDecoderAsync(vm.DecoderMode, true);
                    return Ok($"HDR {(vm.HdrDisabled ? "held back" : "restored")} (reopening)");
                }
                return NotImplemented($"video effect {param} (face tracking / histogram overlay)");
            case "OpenMediaInfoCommand":
                return OpenPage(vm, vm.BuildMediaInfoPageJson(), "media info");
            case "OpenHardwareInfoCommand":
                return OpenPage(vm, vm.BuildHardwareInfoPageJson(), "hardware info");
            case "OpenSettingsCommand":
                // Not awaited. Ok is reported as soon as the render has been started.
                vm.RenderTemplateAsync("settings.json", "", true);
                return Ok("settings page");
            case "OpenCommand":
                return Open(vm, param);

            case "CloseSubtitleCommand":
                // Trim('"') removes surrounding quotes, so both secondary and "secondary" take
                // this branch.
                if (param.Trim('"').Equals("secondary", StringComparison.OrdinalIgnoreCase))
                    return NotImplemented("secondary subtitle track");
                vm.SelectSubtitleByComboIndex(0); /* subtitles off */
                return Ok("subtitles off");
            case "LoadSubtitleCommand":
            case "subtitles":
                vm.RequestSubtitlePicker();
                return Ok("subtitle picker");
            case "subItem":
                return OpenPage(vm, vm.BuildSubtitleTracksPageJson(), "subtitle tracks");
            case "SelectSubtitleCommand":
                return SelectSubtitle(vm, param);
            case "SelectSoundTrackCommand":
                return SelectAudio(vm, param);
            case "SubtitleDelayCommand":
                return SubtitleDelay(vm, param);
            case "SelectVLCSubtitleCommand":
                return NotImplemented("libVLC subtitle selector (this shell uses the engine's own tracks)");
            case "EncodingSubtitleCommand":
                return NotImplemented("subtitle re-encode");
            case "DeleteSubtitleCommand":
                return NotImplemented("deleting an embedded subtitle track");
            case "ExportSubtitleTranslatedCommand":
                return NotImplemented("exporting a translated subtitle");
            case "DowloadSubtitleCommand":
                // Reported as not implemented when nothing is playing, before any search is
                // started.
                if (string.IsNullOrEmpty(vm.PlayingFile)) return NotImplemented("subtitle download");
                // The result count is read from the native fetcher right after this call returns.
                // An error text, if there is one, is appended to the failure message.
                vm.SearchSubtitles(null, "en");
                int resultCount = ScorpioPlayer2027Interop.spsubfetch_result_count();
                if (resultCount > 0) return Ok($"subtitle search found {resultCount} result(s)");
                string why = ScorpioPlayer2027Interop.SpsubfetchLastError();
                Fail("subtitle search returned 0 results" + (string.IsNullOrEmpty(why) ? "" : ": " + why));
                return -3;
            case "LiveTranslateCommand":
                return NotImplemented("live subtitle translation");
            case "LiveTranscriptCommand":
                return NotImplemented("live transcription");

            case "DecodeCommand":
                return Decode(vm, param);

            case "ToggleCommand":
                return Toggle(vm, param);
            case "Toggle2Command":
                return Toggle2(vm, param);
            case "MiscCommand":
                return Misc(vm, param);
            case "Misc2Command":
                return NotImplemented("text-to-speech reading of subtitles");
            case "OpenCCCommand":
                return NotImplemented("closed captions (OpenCC)");
            case "InteractiveCommand":
                return NotImplemented("interactive movie segments");
            case "CastCommand":
                return NotImplemented("DLNA casting");
            case "ExternalAudioCommand":
                return NotImplemented("external audio track (the engine mixes only embedded streams)");
            case "SetAudioDeviceCommand":
                return NotImplemented("audio render-device picker (MediaPlayer uses the system default)");
            case "freeTransform":
                return NotImplemented("free crop / zoom handles");
            case "preview":
                return NotImplemented("downloader preview");
            default:
                return NotImplemented(name);
        }
    }

    // ---- implementations -------------------------------------------------

    private static int Loop(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // Parameters must match exactly, including case. An unknown one returns before the status
        // message is built.
        switch (param)
        {
            case "Loop.Current":  vm.SetLoop("Current");  break;
            case "Loop.Playlist": vm.SetLoop("Playlist"); break;
            case "Loop.Shuffling": vm.SetLoop("Shuffling"); break;
            // SetA and SetB pass no offset (null). The _Forward and _Backward variants pass ±0.10
            // to that point.
            case "Loop.SetA":          vm.SetLoopPoint('A', null); break;
            case "Loop.SetB":          vm.SetLoopPoint('B', null); break;
            case "Loop.SetA_Forward":  vm.SetLoopPoint('A',  0.10); break;
            case "Loop.SetA_Backward": vm.SetLoopPoint('A', -0.10); break;
            case "Loop.SetB_Forward":  vm.SetLoopPoint('B',  0.10); break;
            case "Loop.SetB_Backward": vm.SetLoopPoint('B', -0.10); break;
            case "Loop.Reset":         vm.ResetLoopPoints(); break;
            case "Loop.ToggleAB":      vm.ToggleAbLoop(); break;
            default: return NotImplemented($"loop mode {param}");
        }
        // For example, mode "Current" with A-B on at 12.5 and 30 gives "loop Current A-B
        // 12.50-30.00". The A-B part is left out when LoopABEnabled is false.
        return Ok($"loop {vm.LoopMode}" + (vm.LoopABEnabled ? $" A-B {vm.LoopA:0.00}-{vm.LoopB:0.00}" : ""));
    }

    private static int Sound(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // Parsed with the current culture. A non-numeric parameter is reported as not implemented.
        if (!double.TryParse(param, out double value)) return NotImplemented($"audio command {param}");
        // Values other than 0, 1 and -1 are percentage volume steps: "5" gives StepVolume(0.05),
        // "-5" gives -0.05, and "0.5" gives 0.005. Exactly 0, 1 or -1 go to ApplyBalance.
        if (value > 1) vm.StepVolume(value / 100.0);                 /* +/-N % */
        else if (value < 1 && value != 0 && value != -1) vm.StepVolume(value / 100.0);
        else vm.ApplyBalance(value);                                 /* 0 or +/-1 = balance */
        // Volume is shown as a percentage, so 0.75 prints "75%".
        return Ok($"balance {vm.AudioBalance:0.00} · volume {vm.Volume * 100:0}%");
    }

    private static int Rate(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // Matched by suffix, ignoring case. For example, "PlaybackRate.Add" steps +0.25 and
        // "PlaybackRate.Minus" steps -0.25.
        if (param.EndsWith("Add", StringComparison.OrdinalIgnoreCase)) vm.StepPlaybackRate(0.25);
        else if (param.EndsWith("Minus", StringComparison.OrdinalIgnoreCase)) vm.StepPlaybackRate(-0.25);
        else return NotImplemented($"playback rate {param}");
        return Ok($"speed {vm.PlaybackRate:0.00}x");
    }

    private static int Stretch(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // The "Stretch." prefix is optional and ignores case. The remaining mode must match one of
        // the four names with exact case, so "Stretch.Uniform" passes and "uniform" is rejected.
        string mode = param.StartsWith("Stretch.", StringComparison.OrdinalIgnoreCase) ? param.Substring("Stretch.".Length) : param;
        if (mode != "None" && mode != "Fill" && mode != "Uniform" && mode != "UniformToFill")
            return NotImplemented($"stretch {param}");
        vm.SetStretch(mode);
        return Ok($"stretch {vm.StretchMode}");
    }

    private static int Flip(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // Maps each menu parameter to the view model's transform key. Anything unlisted becomes
        // null and is reported below.
        string? key = param switch
        {
            "RotationX.Left90" => "left90", "RotationX.Right90" => "right90", "RotationX.Rotate180" => "rot180",
            "RotationX.None" => "none", "RotationX.X" => "flipX", "RotationX.Y" => "flipY",
            _ => null,
        };
        if (key is null) return NotImplemented($"transform {param}");
        vm.SetTransform(key);
        return Ok($"transform {vm.Transform}");
    }

    private static int Screenshot(ScorpioPlayer2027PageViewModel vm, string param)
    {
        /* Async; the outcome is logged. */
        Task.Run(async () =>
        {
            string path = await vm.SaveScreenshotAsync();
            // An empty path from SaveScreenshotAsync is logged as "failed".
            ScorpioPlayer2027PageViewModel.LogStatic("menu screenshot -> " + (path.Length > 0 ? path : "failed"));
        });
        return Ok($"screenshot requested at {vm.PositionSeconds:0.00}s ({(string.IsNullOrEmpty(param) ? "Screenshot" : param)})");
    }

    private static int SelectSubtitle(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // The parameter must be an integer stream index. It is then mapped to a position in the
        // subtitle list, and a negative position means no such track.
        if (!int.TryParse(param, out int stream))
            return NotImplemented($"subtitle selection without a stream index (template passed '{param}')");
        int viewIndex = vm.SubtitleComboIndexForStream(stream);
        if (viewIndex < 0) return NotImplemented($"subtitle stream {stream} (no such track)");
        vm.SelectSubtitleByComboIndex(viewIndex);
        return Ok($"subtitle {vm.SubtitleTrackName}");
    }

    private static int SelectAudio(ScorpioPlayer2027PageViewModel vm, string param)
    {
        if (!int.TryParse(param, out int stream))
            return NotImplemented($"audio selection without a stream index (template passed '{param}')");
        int viewIndex = vm.AudioComboIndexForStream(stream);
        if (viewIndex < 0) return NotImplemented($"audio stream {stream} (no such track)");
        // The audio switch is not awaited. The label lookup is bounds-checked, and the stream
        // number is printed when the index falls outside AudioTracks.
        vm.SelectAudioAsync(viewIndex);
        return Ok($"audio {(viewIndex < vm.AudioTracks.Count ? vm.AudioTracks[viewIndex].Label : stream.ToString())}");
    }

    private static int SubtitleDelay(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // "delay.0" uses the negated current delay as its step, so the sum below comes to zero.
        // From 0.30 s, "delay.+0.1" gives 0.40 and "delay.0" gives 0.30 - 0.30 = 0. NaN marks an
        // unknown parameter.
        double step = param switch
        {
            "delay.+0.1" => 0.10, "delay.-0.1" => -0.10, "delay.0" => -vm.SubtitleDelaySeconds,
            _ => double.NaN,
        };
        if (double.IsNaN(step)) return NotImplemented($"subtitle delay {param}");
        vm.SetSubtitleDelay(vm.SubtitleDelaySeconds + step);
        return Ok($"subtitle delay {vm.SubtitleDelaySeconds:0.00}s");
    }

    private static int Decode(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // Decode.System and Decode.Audio map to the same mode, and only Decode.Video forces the
        // software decoder.
        string? mode = param switch
        {
            "Decode.System" => "AutomaticSystemDecoder",
            "Decode.Video"  => "ForceFFmpegSoftwareDecoder",
            "Decode.Audio"  => "AutomaticSystemDecoder",
            _ => null,
        };
        if (mode is null) return NotImplemented($"decoder {param}");
        // Passes false, whereas EffectCommand passes true with the current mode. The reopen is not
        // awaited.
        vm.ReopenWithDecoderAsync(mode, false);
        return Ok($"decoder {mode} (reopening)");
    }

    private static int Toggle(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // The "Toggle." prefix is optional and ignores case. The remaining name is matched with
        // exact case.
        string name = param.StartsWith("Toggle.", StringComparison.OrdinalIgnoreCase) ? param.Substring("Toggle.".Length) : param;
        switch (name)
        {
            case "RememberLastPlaybackAudioTrack":
            case "DisableSubtitleAutoSelectFeature":
            {
                // ToggleMenuSetting's return value is used as the setting's new state in the
                // message.
                bool value = vm.ToggleMenuSetting(name);
                return Ok($"{name} = {(value ? "on" : "off")} (applied on the next open)");
            }
            case "PreferEncodingForSubtitleSave":
                return NotImplemented("subtitle save encoding (no subtitle save path in this shell)");
            case "InteractiveMode":
            case "InteractiveDebugMode":
            case "InteractiveGaplessMode":
                return NotImplemented("interactive movie mode");
            default:
                return NotImplemented($"toggle {param}");
        }
    }

    private static int Toggle2(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // Same prefix handling as Toggle, but with "Toggle2.".
        string name = param.StartsWith("Toggle2.", StringComparison.OrdinalIgnoreCase) ? param.Substring("Toggle2.".Length) : param;
        switch (name)
        {
            case "PlaybackInfomationsJSON":
            {
                bool value = vm.ToggleMenuSetting(name);
                // The overlay follows the new state: shown when the setting turns on, cleared when
                // it turns off.
                if (value) vm.ShowPlaybackInfoOverlay(); else vm.ClearPlaybackInfoOverlay();
                return Ok($"playback info overlay {(value ? "on" : "off")}");
            }
            case "OriginTop":
                return NotImplemented("rotation origin (the engine's transpose filter is centred)");
            case "SubtitleAutoDownloadFeature":
                return NotImplemented("automatic subtitle download");
            default:
                return NotImplemented($"toggle {param}");
        }
    }

    private static int Misc(ScorpioPlayer2027PageViewModel vm, string param)
    {
        // Misc parameters start with "(" and must match exactly. Restart and the two
        // clear-settings entries also appear in DestructiveParams.
        switch (param)
        {
            case "(Misc.ClearLocalSettings":
            {
                // A negative count means the scope could not be cleared and is reported as not
                // implemented. Zero is still reported as success.
                int removed = vm.ClearSettingsScope(ItemStoreScope.Local);
                return removed < 0 ? NotImplemented("clearing local settings") : Ok($"cleared {removed} local key(s)");
            }
            case "(Misc.ClearRoamingSettings":
            {
                int removed = vm.ClearSettingsScope(ItemStoreScope.Roaming);
                return removed < 0 ? NotImplemented("clearing roaming settings") : Ok($"cleared {removed} roaming key(s)");
            }
            case "(Misc.Restart":
                // Ok is reported only after RestartApplication returns.
                vm.RestartApplication();
                return Ok("restarting");
            case "(Misc.WhenOpenFileAddToFavorites":
            case "(Misc.WhenOpenFolderAddToFavorites":
            {
                // Both the open-file and open-folder variants favourite the current item. An empty
                // return means nothing is open.
                string added = vm.AddCurrentToFavourites();
                return added.Length > 0 ? Ok("favourited " + added) : NotImplemented("favourites (nothing is open)");
            }
            case "(Misc.SearchIMDbId":
                return NotImplemented("IMDb search");
            case "(Misc.OCRScreenText":
                return NotImplemented("OCR of the screen");
            case "(Misc.StartScreenCaptureClient":
            case "(Misc.StopScreenCaptureClient":
                return NotImplemented("screen capture client");
            case "(Misc.AppRecordingPickFolder":
            case "(Misc.AppRecordingStart":
            case "(Misc.AppRecordingStop":
            case "(Misc.AppRecordingToglleAppRecordingOpenOnCompleted":
                return NotImplemented("app recording");
            case "(Misc.DetectBlurayFolder":
                return NotImplemented("blu-ray folder detection");
            case "(Misc.Transcode":
                return NotImplemented("transcoding");
            case "(Misc.TranscodeList":
                return NotImplemented("transcode queue");
            case "(Misc.Download":
                return NotImplemented("downloading the current media");
            case "(Misc.DownloadList":
                return NotImplemented("downloading a playlist");
            case "(Misc.TryEnterMixedReality":
                return NotImplemented("mixed reality");
            case "(Misc.ExitApplicationIn30Minutes":
                return NotImplemented("scheduled exit");
            default:
                return NotImplemented($"misc {param}");
        }
    }

    private static int Open(ScorpioPlayer2027PageViewModel vm, string param)
    {
        switch (param)
        {
            // Of the Open panels, only the delay page is built here. Its rows drive
            // SubtitleDelayCommand.
            case "(Open.Delay":
                return OpenPage(vm, vm.BuildSubtitleDelayPageJson(), "subtitle delay");
            case "(Open.EQ":
                return NotImplemented("equalizer panel");
            case "(Open.VISUALIZER":
                return NotImplemented("audio visualizer");
            case "(Open.EffectManager":
                return NotImplemented("effect manager");
            case "(Open.Extension":
                return NotImplemented("extension manager");
            case "(Open.Subhub":
                return NotImplemented("subtitle hub");
            case "(Open.Download":
                return NotImplemented("download panel");
            case "(Open.Gif":
                return NotImplemented("GIF export");
            case "(Open.Transcode":
                return NotImplemented("transcode panel");
            default:
                return NotImplemented($"panel {param}");
        }
    }

    private static int OpenPage(ScorpioPlayer2027PageViewModel vm, string? json, string what)
    {
        // A null or empty page from the builder is reported as not implemented instead of
        // rendering an empty template.
        if (string.IsNullOrEmpty(json)) return NotImplemented($"{what} page");
        // Not awaited. Success means only that rendering was started.
        vm.RenderTemplateJsonAsync(json!);
        return Ok($"{what} page");
    }

    /* ---- result convention ---------------------------------------------- */

    private static int Ok(string message)
    {
        // The ok flag is set before the message. The first argument to set_message is null, and 0
        // is the success code Handle passes back.
        ScorpioPlayer2027Interop.spnh_result_set_ok(1);
        ScorpioPlayer2027Interop.spnh_result_set_message(null, message);
        return 0;
    }

    /// <summary>
    /// Returns the same -3 that Handle uses for failures, so the return code alone does not
    /// separate "not implemented" from an error. Only the message does.
    /// </summary>
    private static int NotImplemented(string what)
    {
        ScorpioPlayer2027Interop.spnh_result_set_ok(0);
        ScorpioPlayer2027Interop.spnh_result_set_message(null, "not implemented: " + what);
        return -3;
    }

    private static void Fail(string message)
    {
        // The native calls are wrapped because Fail runs inside Handle's catch block. An exception
        // here would otherwise leave the callback. Callers return -3 themselves.
        try
        {
            ScorpioPlayer2027Interop.spnh_result_set_ok(0);
            ScorpioPlayer2027Interop.spnh_result_set_message(null, message);
        }
        catch { }
    }

    /// <summary>Whether a menu parameter names a destructive action.</summary>
    public static bool IsDestructive(string parameter) => !string.IsNullOrEmpty(parameter) && DestructiveParams.Contains(parameter);
}
