using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Media.Playback;

namespace WelnoVik;

public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
{
    private void EnsureMediaPlayer()
    {
        // The handlers below are attached once per player instance. Returning early keeps repeated
        // calls from subscribing them twice.
        if (_mediaPlayer != null) return;
        _mediaPlayer = new MediaPlayer();

        _mediaPlayer.PlaybackSession.PositionChanged += (s, _) =>
        {
            try
            {
                var pos = s?.Position;
                if (pos is null) return;
                // After a user seek, the Position we read can still echo the
                // previous location from a beat ago — briefly ignore those frames.
                if (Environment.TickCount64 < _seekSettledAt) return;

                var secs = pos.Value.TotalSeconds;

                // Clamp playback at the media end. The session occasionally reports a
                // little past NaturalDuration after the last frame; without this the
                // position wanders past the end.
                var dur = s.NaturalDuration;
                // NaturalDuration can read zero before the media has fully opened. The stored
                // DurationSeconds is then used, and when both are zero no clamping happens.
                double limit = dur > TimeSpan.Zero ? dur.TotalSeconds : DurationSeconds;
                if (limit > 0 && secs > limit)
                {
                    secs = limit;
                    // The session is put back on the limit and then paused. Each call is guarded
                    // separately, so a failed seek still lets the pause run.
                    try { s.Position = TimeSpan.FromSeconds(limit); } catch { }
                    try { _mediaPlayer.Pause(); } catch { }

                    UiDispatch.RunAtUI(() =>
                    {
                        PositionSeconds = limit;
                        IsPlaying = false;
                    });
                    return;
                }

                UiDispatch.RunAtUI(() => { PositionSeconds = secs; RefreshCueForPosition(secs); EnforceLoopBounds(secs); });
                // Persist the resume point now and then (not every frame).
                if (secs > 5 && Math.Abs(secs - _lastResumeSave) >= 10)
                {
                    // _lastResumeSave is updated before the save, so a save that throws is not
                    // retried on every frame. Saves fire at least 10 s apart in either direction:
                    // a save at 12 s means the next one comes at 22 s or later, or at 2 s or
                    // earlier, and the secs > 5 check skips that last one.
                    _lastResumeSave = secs;
                    try { RememberPosition(secs); } catch { }
                }
            }
            catch { }
        };
        _mediaPlayer.MediaFailed += (_, e) =>
        {
            // The generation is captured before the hop to the UI thread. If a new file starts in
            // the meantime, the stale failure does not overwrite its status.
            var gen = _playGeneration;
            var msg = e?.ErrorMessage ?? "";
            Log("media failed: " + msg);
            UiDispatch.RunAtUI(() =>
            {
                if (gen != _playGeneration) return;
                StatusText = $"{TranslateExtensions.Translate(LocalizationUI.ScorpioPlayer2027_CannotPlay)} — {msg}";
                PlayingFile = "";
            });
        };
        _mediaPlayer.MediaEnded += (_, _) => OnMenuMediaEnded();
        _mediaPlayer.MediaOpened += (_, _) =>
        {
            try
            {
                var dur = _mediaPlayer?.PlaybackSession?.NaturalDuration ?? TimeSpan.Zero;
                if (dur > TimeSpan.Zero)
                {
                    var secs = dur.TotalSeconds;
                    UiDispatch.RunAtUI(() =>
                    {
                        // This only fills in a missing duration. A value already set from the
                        // playback engine is kept.
                        if (DurationSeconds <= 0) DurationSeconds = secs;
                    });
                    Log($"media opened: duration={dur}");
                }
            }
            catch { }
        };
        _mediaPlayer.PlaybackSession.PlaybackStateChanged += (s, _) =>
        {
            var playing = s.PlaybackState == MediaPlaybackState.Playing;
            UiDispatch.RunAtUI(() => IsPlaying = playing);
        };

        try
        {
            SetMediaPlayerCallback?.Invoke(_mediaPlayer);
            // The player counts as attached only when a callback exists. EnsureMediaPlayerOnUI
            // checks this flag, so without a callback it keeps queuing the creation step, which
            // then returns early.
            _mediaPlayerAttached = SetMediaPlayerCallback != null;
        }
        catch (Exception ex)
        {
            Log("attach media player failed: " + (ex.Message ?? ex.GetType().Name));
            // The failed player is dropped and nulled so the next EnsureMediaPlayer call builds
            // and attaches a fresh one, including its event handlers.
            try { _mediaPlayer.Dispose(); } catch { }
            _mediaPlayer = null;
            _mediaPlayerAttached = false;
        }
    }

    /// <summary>
    /// Marshals <paramref name="action"/> onto the UI thread; the returned task completes
    /// once it has run.
    /// </summary>
    private static Task RunAtUIAsync(Action action)
    {
        var tcs = new TaskCompletionSource<bool>();
        UiDispatch.RunAtUI(() =>
        {
            // TrySet* is used so a second completion cannot throw. An exception in the action
            // reaches the awaiting caller instead of the dispatcher.
            try { action(); tcs.TrySetResult(true); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Creates the player on the UI thread; callers off the UI thread await here.
    /// Creation is skipped when already done, so this returns without queueing any work then.
    /// </summary>
    private Task EnsureMediaPlayerOnUI()
    {
        // This fast path returns a completed task without touching the dispatcher, so it is cheap
        // to await from any thread.
        if (_mediaPlayer != null && _mediaPlayerAttached) return Task.CompletedTask;

        var tcs = new TaskCompletionSource<bool>();
        UiDispatch.RunAtUI(() =>
        {
            try
            {
                EnsureMediaPlayer();
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private string BuildMediaInfo()
    {
        var tags = new List<string>();
        if (!string.IsNullOrEmpty(VideoCodecName)) tags.Add(VideoCodecName);
        if (!string.IsNullOrEmpty(AudioCodecName)) tags.Add(AudioCodecName);
        if (_playback.IsHdr) tags.Add("HDR");
        tags.Add(ScorpioPlayer2027Playback.IsAvailable && _usingOwnEngine ? TranslateExtensions.Translate(LocalizationUI.ScorpioPlayer2027_EngineLabel) : "WMF");
        return string.Join(" · ", tags);
    }

    /// <summary>
    /// <para xml:lang="en">Called by the engine's off-thread cue parser — never touches WinUI directly.</para>
    /// <para xml:lang="zh-Hans">由引擎的离线线程字幕解析调用 —— 绝不直接触达 WinUI。</para>
    /// </summary>
    private void OnCueEntered(ScorpioPlayer2027Cue cue)
    {
        if (cue == null) return;
        lock (_cueLock)
        {
            // The queue holds at most 128 cues, dropping the oldest first. With 130 queued, the
            // first 2 are removed.
            _cueQueue.Add(cue);
            // Keep the window small.
            if (_cueQueue.Count > 128)
                _cueQueue.RemoveRange(0, _cueQueue.Count - 128);
        }

        // If that cue is already current, show it at once rather than waiting for the
        // next position update to discover it.
        // The handler passes its cue along, but ShowCueIfDue re-evaluates against PositionSeconds,
        // so it shows whichever cue is current, not necessarily this one.
        UiDispatch.RunAtUI(() => ShowCueIfDue(cue));
    }

    private void ShowCueIfDue(ScorpioPlayer2027Cue ignored)
    {
        ShowCueIfDueFor(PositionSeconds);
    }

    /// <summary>
    /// Shows whichever cue is current at <paramref name="pos"/>. Touches WinUI, so the
    /// caller is already on the UI thread.
    /// </summary>
    private void ShowCueIfDueFor(double pos)
    {
        ScorpioPlayer2027Cue match = null;
        lock (_cueLock)
        {
            // A user-added external file renders from its own track, not from the backend's cue queue.
            if (_activeExternalSubStream < -1 && _externalSubTracks.TryGetValue(_activeExternalSubStream, out var externalCues))
            {
                // The subtitle delay moves the lookup time, not the cues. At pos 10 s with a delay
                // of 2 s, a cue starting at 8 s is the one that matches.
                var cueTime = pos - SubtitleDelaySeconds; // shifted by the subtitle delay
                foreach (var cue in externalCues)
                {
                    var a = cue.Start.TotalSeconds;
                    // A zero or negative duration makes the cue open-ended, so it stays valid
                    // until a later-starting cue replaces it.
                    var b = a + (cue.Duration > TimeSpan.Zero ? cue.Duration.TotalSeconds : double.MaxValue);
                    // A 1 ms tolerance on both edges keeps a cue from flickering off when the
                    // position lands exactly on a boundary.
                    if (cueTime < a - 0.001 || cueTime > b + 0.001) continue;
                    // The >= means that among equal start times the last cue in the list wins, and
                    // overlapping cues resolve to the latest start.
                    if (match == null || cue.Start >= match.Start) match = cue;
                }
            }
            else
            {
                // Prune cues we've fully passed (keyed on their own width, not a per-position guess),
                // then pick the latest one that has started and treat it as current.
                for (var i = _cueQueue.Count - 1; i >= 0; i--)
                {
                    var cue = _cueQueue[i];
                    var end = cue.Start.TotalSeconds + (cue.Duration > TimeSpan.Zero ? cue.Duration.TotalSeconds : double.MaxValue);
                    // Drop ones we've blown past.
                    if (end < pos - 0.001 && match == null) _cueQueue.RemoveAt(i);
                }
                foreach (var cue in _cueQueue)
                {
                    if (cue.Start.TotalSeconds > pos + 0.001) continue;
                    if (match == null || cue.Start >= match.Start) match = cue;
                }
            }
        }

        // Comparing by reference avoids rewriting the bound subtitle properties on every position
        // tick while the same cue stays current.
        if (ReferenceEquals(match, _shownCue)) return;
        _shownCue = match;

        if (match == null)
        {
            SubtitleText = "";
            SubtitleImage = null;
            HasSubtitleImage = false;
            return;
        }

        if (match.Image != null)
        {
            SubtitleImage = match.Image;
            HasSubtitleImage = true;
            SubtitleText = "";
        }
        else
        {
            SubtitleText = match.Text ?? "";
            HasSubtitleImage = false;
            if (string.IsNullOrEmpty(SubtitleText)) SubtitleImage = null;
        }
    }

    private void RefreshCueForPosition(double pos)
    {
        bool hasCues;
        // An active external track counts as having cues even when the queue is empty, because its
        // cues live in _externalSubTracks.
        lock (_cueLock) { hasCues = _cueQueue.Count > 0 || _shownCue != null || _activeExternalSubStream < -1; }
        if (!hasCues) return;
        // Already on the UI thread (PositionChanged dispatches before calling us), so show
        // here directly rather than re-dispatching.
        ShowCueIfDueFor(pos);
    }

    // UI-thread confined; combo index 0 is the "off" entry.
    public void SelectSubtitleByComboIndex(int comboIndex)
    {
        try
        {
            // Index 0, negative indices and indices past the end all turn subtitles off.
            if (comboIndex <= 0 || comboIndex >= SubtitleTracks.Count)
            {
                _playback.SelectSubtitle(-1);
                SubtitleTrackName = "";
                SubtitleTrackIndex = SubtitleTracks.Count > 0
                    ? 0   // keep the "关闭字幕" entry visible in the combo
                    : -1;
                // Stop showing the previously parsed cue.
                lock (_cueLock) { _cueQueue.Clear(); _shownCue = null; _activeExternalSubStream = 0; }
                SubtitleText = "";
                SubtitleImage = null;
                HasSubtitleImage = false;
                Log("subtitle: off");
                return;
            }
            var track = SubtitleTracks[comboIndex];

            // External subtitle files carry a StreamIndex below -1.
            if (track.StreamIndex < -1)
            {
                // The backend's own subtitle stream is deselected so that only the external file's
                // cues are shown.
                _playback.SelectSubtitle(-1);
                lock (_cueLock)
                {
                    _cueQueue.Clear();
                    _shownCue = null;
                    _activeExternalSubStream = track.StreamIndex;
                }
                SubtitleTrackName = track.Label;
                SubtitleTrackIndex = comboIndex;
                ShowCueIfDueFor(PositionSeconds);
                Log("subtitle: " + track.Label + " (external stream " + track.StreamIndex + ", combo " + comboIndex + ")");
                return;
            }

            lock (_cueLock)
            {
                // Zero means no external track is active, which sends ShowCueIfDueFor back to the
                // backend's queue.
                _activeExternalSubStream = 0;
                _shownCue = null;
            }
            _playback.SelectSubtitle(track.StreamIndex);
            SubtitleTrackName = track.Label;
            SubtitleTrackIndex = comboIndex;
            Log("subtitle: " + track.Label + " (stream " + track.StreamIndex + ", combo " + comboIndex + ")");
        }
        catch (Exception ex)
        {
            Log("select subtitle error: " + ex.Message);
        }
    }

    /// <summary>
    /// Switches the audio track by reopening the current file with that stream.
    /// </summary>
    public async Task SelectAudioAsync(int comboIndex)
    {
        try
        {
            if (comboIndex < 0 || comboIndex >= AudioTracks.Count) return;
            if (string.IsNullOrEmpty(_playingPath)) return;
            var track = AudioTracks[comboIndex];
            // RememberLastPlaybackAudioTrack ⇄ menu.LastAudioStreamIndex.
            if (MenuSetting("RememberLastPlaybackAudioTrack"))
                ScorpioPlayer2027TemplateSession.SetValue(
                    "menu.LastAudioStreamIndex", track.StreamIndex.ToString(),
                    ItemStoreScope.Local);
            await PlayPathAsync(_playingPath, PlayingFile, track.StreamIndex, 0);
            Log("audio: " + track.Label + " (stream " + track.StreamIndex + ")");
        }
        catch (Exception ex)
        {
            Log("select audio error: " + ex.Message);
        }
    }

    public void SeekToChapter(int comboIndex)
    {
        try
        {
            if (comboIndex < 0 || comboIndex >= _playback.ChapterStarts.Count) return;
            var chapter = _playback.ChapterStarts[comboIndex];
            Seek(chapter.TotalSeconds);
            Log("chapter: " + comboIndex + " -> " + chapter);
        }
        catch (Exception ex)
        {
            Log("chapter seek error: " + ex.Message);
        }
    }

    /// <summary>
    /// Toggles between playing and paused on the UI thread.
    /// </summary>
    /// <returns>Target <see cref="MediaPlaybackState.Playing"/> ( <see langword="true"/> ) or <see cref="MediaPlaybackState.Paused"/> ( <see langword="false"/> )</returns>
    public async Task<bool> PlayPauseAsync()
    {
        // reached = the call finished; started = its task was ours to await.
        var reached = new TaskCompletionSource<bool>();
        var started = new TaskCompletionSource<bool>();

        UiDispatch.RunAtUI(() =>
        {
            if (_mediaPlayer is null)
            {
                started.TrySetResult(_usingOwnEngine ? IsPlaying : false);
                reached.TrySetResult(_usingOwnEngine ? IsPlaying : false);
                return;
            }
            try
            {
                if (_mediaPlayer.PlaybackSession == null)
                {
                    started.TrySetResult(_usingOwnEngine ? IsPlaying : false);
                    reached.TrySetResult(_usingOwnEngine ? IsPlaying : false);
                    return;
                }
                var st = _mediaPlayer.PlaybackSession.PlaybackState;
                if (st == MediaPlaybackState.Playing)
                {
                    // The target state is set before Pause runs, so a waiter on started learns the
                    // intended state even if Pause stalls.
                    started.TrySetResult(false);   // pausing — commit to its completion
                    _mediaPlayer.Pause();
                    IsPlaying = false;
                    reached.TrySetResult(false);
                }
                else if (st is MediaPlaybackState.Paused or MediaPlaybackState.None)
                {
                    started.TrySetResult(true);
                    _mediaPlayer.Play();
                    IsPlaying = true;
                    reached.TrySetResult(true);
                }
                else
                {
                    started.TrySetResult(_usingOwnEngine ? IsPlaying : false);
                    reached.TrySetResult(_usingOwnEngine ? IsPlaying : false);
                }
            }
            catch
            {
                started.TrySetResult(_usingOwnEngine ? IsPlaying : false);
                reached.TrySetResult(_usingOwnEngine ? IsPlaying : false);
            }
        });

        // Bounded wait — a hung Media Foundation state transition must
        // still be able to give the call back.
        await Task.WhenAny(reached.Task, Task.Delay(2500));
        // When the 2.5 s wait expires, the result comes from a read queued on the UI thread
        // instead of from the toggle; that read is awaited as boundedly as the toggle.
        if (!reached.Task.IsCompleted)
        {
            bool now = false;
            await Task.WhenAny(RunAtUIAsync(() => { try { now = _mediaPlayer?.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing; } catch { } }), Task.Delay(2500));
            Log("playpause: no state change within 2.5 s, reporting " + now);
            return now;
        }
        return await reached.Task;
    }

    /// <summary>
    /// <para xml:lang="en">See <see cref="PlayPauseAsync"/></para>
    /// <para xml:lang="zh-Hans">请参阅 <see cref="PlayPauseAsync"/></para>
    /// </summary>
    public void PlayPause() => PlayPauseAsync();

    /// <summary>Pauses a playing player; one already paused is left as it is.</summary>
    public Task<bool> PauseAsync() => IsPlaying ? PlayPauseAsync() : Task.FromResult(false);

    /// <summary>Transport seek from the header slider (via the grid).</summary>
    public void Seek(double seconds)
    {
        UiDispatch.RunAtUI(() =>
        {
            if (_mediaPlayer?.PlaybackSession is null) return;
            try
            {
                var session = _mediaPlayer.PlaybackSession;

                var before = session.Position;
                var can = session.CanSeek;
                var dur = session.NaturalDuration;
                if (dur <= TimeSpan.Zero && DurationSeconds > 0)
                    dur = TimeSpan.FromSeconds(DurationSeconds);

                // A target that is negative or beyond a known duration does not move the session.
                // The slider and the cue below still follow the requested value.
                if (seconds >= 0 && (dur <= TimeSpan.Zero || seconds <= dur.TotalSeconds))
                    session.Position = TimeSpan.FromSeconds(seconds);

                // Keep the slider in sync with the requested position.
                var wasPaused = session.PlaybackState == MediaPlaybackState.Paused;
                // For 800 ms, PositionChanged ignores frames so the slider does not jump back to
                // the old spot.
                _seekSettledAt = Environment.TickCount64 + 800; // ms; ignore stale position echoes
                Log($"seek {seconds}: canSeek={can} before={before} asked={_mediaPlayer.PlaybackSession.Position} state={session.PlaybackState}");
                PositionSeconds = seconds;
                ShowCueIfDueFor(seconds);
                if (wasPaused)
                    PrimeSubtitleOverlayAsync(seconds);
            }
            catch (Exception ex)
            {
                Log("seek error: " + (ex.Message ?? ex.GetType().Name));
            }
        });
    }

    // Only while paused. A pause-time seek leaves a frame the subtitle overlay can fail to
    // re-render over. Brief play→retarget→pause repaints that frame with cues on.
    private async Task PrimeSubtitleOverlayAsync(double seconds)
    {
        bool hasSubs = false;
        await RunAtUIAsync(() => { hasSubs = SubtitleTrackIndex > 0; });
        if (!hasSubs) return;

        await RunAtUIAsync(() =>
        {
            try { _mediaPlayer?.Play(); } catch { }
        });

        // About 280 ms of playback lets a frame render with the overlay on, then a 150 ms pause
        // lets the re-seek settle before the cue is refreshed.
        await Task.Delay(280);

        await RunAtUIAsync(() =>
        {
            try
            {
                // Clearing the settle window lets the position from this re-seek through right
                // away instead of ignoring it for the rest of the 800 ms.
                _seekSettledAt = 0;
                _mediaPlayer?.Pause();
                if (_mediaPlayer?.PlaybackSession is not null)
                    _mediaPlayer.PlaybackSession.Position = TimeSpan.FromSeconds(seconds);
            }
            catch { }
        });

        await Task.Delay(150);

        await RunAtUIAsync(() => ShowCueIfDueFor(seconds));
    }

    /// <summary>Reopens the current file at a position, paused.</summary>
    private async Task ReopenAtAsync(double seconds)
    {
        if (string.IsNullOrEmpty(_playingPath)) return;
        // Awaiting the player's creation keeps the open below off the UI thread.
        await EnsureMediaPlayerOnUI();
        // The open is awaited here, off the UI thread. Only the Source swap and property updates
        // go through the dispatcher.
        if (!await _playback.OpenAsync(_playingPath, _audioPreselect, seconds))
        {
            Log("reopen-at: engine refused " + _playingPath);
            return;
        }
        var item = _playback.Item;
        var selectedSub = _playback.PrimarySubtitleIndex;
        await RunAtUIAsync(() =>
        {
            _seekSettledAt = 0;
            _mediaPlayer.Source = item;
            PositionSeconds = seconds;
            DurationSeconds = _playback.Duration.TotalSeconds;
            SubtitleText = "";
            SubtitleImage = null;
            HasSubtitleImage = false;
            _mediaPlayer.Pause();
            IsPlaying = false;
        });
        // Cues from the previous open are dropped after the new source is in place, so none of
        // them is matched against the new position.
        lock (_cueLock) { _cueQueue.Clear(); _shownCue = null; }
        Log($"reopen-at {seconds}: {_playback.VideoCodec} {_playback.Duration}");

        var audioList = new List<ScorpioPlayer2027Track>(_playback.AudioTracks);
        var subList = new List<ScorpioPlayer2027Track>(_playback.SubtitleTracks);
        int audioIdx = audioList.FindIndex(t => t.StreamIndex == _playback.SelectedAudioIndex);
        int subIdx = subList.FindIndex(t => t.StreamIndex == selectedSub);
        await RunAtUIAsync(() =>
        {
            AudioTracks.Clear();
            foreach (var t in audioList) AudioTracks.Add(t);
            SubtitleTracks.Clear();
            if (subList.Count > 0) SubtitleTracks.Add(new ScorpioPlayer2027Track { StreamIndex = -1, Label = TranslateExtensions.Translate(LocalizationUI.ScorpioPlayer2027_SubtitlesOff) });
            foreach (var t in subList) SubtitleTracks.Add(t);
            // Combo index is the list position + 1 (index 0 is the "Subtitles" off entry).
            AudioTrackIndex = audioIdx;
            // The combo index is the list position plus 1. A selected track at position 0 shows as
            // combo 1, and a track that is not found (-1) shows as 0, the off entry.
            SubtitleTrackIndex = subList.Count > 0 ? subIdx + 1 : -1;
            AudioTrackName = audioIdx >= 0 ? AudioTracks[audioIdx].Label : "";
            SubtitleTrackName = subIdx >= 0 && subIdx < subList.Count ? subList[subIdx].Label : "";
        });
    }

    public void StopAndClose()
    {
        try
        {
            // The engine is shut down before its stream is disposed. Clearing _playingPath makes
            // ReopenAtAsync and SelectAudioAsync return early afterwards.
            _playback.Shutdown();
            try { _activeStream?.Dispose(); } catch { }
            _activeStream = null;
            _playingPath = "";
        }
        catch { }
    }

    private void TryStartDebugTcpServer()
    {
        if (!AppGlobalSettings.IsDebuggerTcpEnabled) return;
        try
        {
            // The debug server listens on port 19363 and starts only when debugger TCP is enabled
            // in the global settings.
            _debugTcpServer = new DebugTcpServer(19363,
                msg =>
                {
                    // The command runs on the thread pool, and the server gets 0 right away
                    // without waiting for the command to finish.
                    _ = Task.Run(() => HandleTcpCommand(msg));
                    return 0;
                },
                () => IsBusy ? 1 : 0);
            _debugTcpServer.Start();
            Log("TCP debug server started on 19363");
        }
        catch (Exception ex)
        {
            Log("TCP server failed: " + ex.Message);
        }
    }
}
