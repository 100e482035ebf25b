/*
 * Starts the native template and registry engines and loads the template bundle. It then builds
 * the home screen: local folder files and backend source items are packed as JSON into a native
 * home-row engine, and the rows and cells it returns become the HomeItems the view binds to. Each
 * refresh also rebuilds _homeLookup, which maps an item id to its origin, and PlayHomeItemAsync
 * uses it to send a chosen cell to source, local-path or remote-URL playback. The rest are menu
 * playback controls (loop modes, A-B points, balance, volume, rate, stretch); each one stores its
 * value, pushes it to the media player on the UI thread and logs it.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Linq;
using System.IO;
using System;
using System.Runtime.CompilerServices;
using System.Net.Http;
using Windows.Media.Core;
using Windows.Media.Playback;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace WelnoVik
{
    public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
    {
        /// <summary>
        /// The getter turns a null backing field into an empty string, so bindings never receive
        /// null.
        /// </summary>
        public string BundleName { get => _bundleName ?? ""; set => Set(nameof(BundleName), ref _bundleName, value); }
        public int BundleEntries { get => _bundleEntries; set => Set(nameof(BundleEntries), ref _bundleEntries, value); }
        public int BundleTemplates { get => _bundleTemplates; set => Set(nameof(BundleTemplates), ref _bundleTemplates, value); }
        public bool IsBusy { get => _isBusy; set => Set(nameof(IsBusy), ref _isBusy, value); }

        /// <summary>
        /// Uses the bundle in the install root if it exists there; otherwise it returns the path
        /// under the "package" subfolder without checking that file exists. If resolving the
        /// install location throws, the same subfolder under the app base directory is used.
        /// Callers must still test whether the file exists.
        /// </summary>
        private static string BundlePath
        {
            get
            {
                try
                {
                    var pkgDir = AppPaths.InstalledLocation;
                    var top = Path.Combine(pkgDir, "runtimetemplatebundle.txt");
                    if (File.Exists(top)) return top;
                    return Path.Combine(pkgDir, "package", "runtimetemplatebundle.txt");
                }
                catch { return Path.Combine(AppContext.BaseDirectory, "package", "runtimetemplatebundle.txt"); }
            }
        }

        /// <summary>
        /// Runs the boot sequence once at a time and records engine versions, bundle counts and
        /// readiness. Every failure is logged rather than thrown, and IsBusy is cleared in the
        /// finally block on every path.
        /// </summary>
        private async Task BootEnginesAsync()
        {
            // A second call made while a boot is running returns at once and does not wait for the
            // first one to finish.
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Each native call runs on the thread pool so the UI thread is not blocked.
                // Awaiting them one by one keeps the order fixed: each engine's init comes before
                // its version query, and the template engine comes before the registry engine.
                var rcTpl = await System.Threading.Tasks.Task.Run(() => ScorpioPlayer2027Interop.sptpl_init());
                var vTpl = await System.Threading.Tasks.Task.Run(() => ScorpioPlayer2027Interop.SptplVersion());
                var rcNh = await System.Threading.Tasks.Task.Run(() => ScorpioPlayer2027Interop.spnh_init());
                var vNh = await System.Threading.Tasks.Task.Run(() => ScorpioPlayer2027Interop.SpnhVersion());
                Log($"sptpl_init rc={rcTpl} version={vTpl}; spnh_init rc={rcNh} version={vNh}");

                var handlersRegistered = await System.Threading.Tasks.Task.Run(()
                    => ScorpioPlayer2027ShellHandlers.Register(this));
                // Logs registered handlers out of the catalogue size. InitError is appended only
                // when no handler registered.
                Log($"shell handlers registered: {handlersRegistered}/{ScorpioPlayer2027ShellHandlers.Catalogue.Length}" +
                    (handlersRegistered == 0 ? " — " + ScorpioPlayer2027ShellHandlers.InitError : ""));

                // A version is shown only when init returned 0 and the version string is
                // non-empty. For example, rc=0 with an empty version still shows "unavailable".
                TemplateParseVersion = (rcTpl == 0 && !string.IsNullOrEmpty(vTpl)) ? vTpl : "unavailable";
                RegistryVersion = (rcNh == 0 && !string.IsNullOrEmpty(vNh)) ? vNh : "unavailable";


                var bundleFile = BundlePath;
                // A missing bundle is only logged. The engines can still be marked ready, and the
                // previous bundle counts are left untouched.
                if (File.Exists(bundleFile))
                {
                    var bytes = await System.Threading.Tasks.Task.Run(() => File.ReadAllBytes(bundleFile));
                    // The load return code is only logged. The entry and template counts are read
                    // from the engine whatever the load returned.
                    var lrc = await System.Threading.Tasks.Task.Run(() => ScorpioPlayer2027Interop.SptplLoadBytes(bytes));
                    BundleEntries = await System.Threading.Tasks.Task.Run(() => ScorpioPlayer2027Interop.sptpl_entry_count());
                    BundleTemplates = await System.Threading.Tasks.Task.Run(() => ScorpioPlayer2027Interop.sptpl_template_count());
                    Log($"sptpl_load_bundle_bytes rc={lrc} size={bytes.Length} entries={BundleEntries} templates={BundleTemplates}");
                }
                else
                {
                    Log("bundle file missing: " + bundleFile);
                }
                // Readiness depends only on the two init return codes, not on the bundle load or
                // on handler registration.
                EnginesReady = (rcTpl == 0 && rcNh == 0);

                // Runs even when the engines are not ready.
                BootTemplatesAndSources();
                Log($"boot done: engines={EnginesReady}");
            }
            catch (Exception ex) { Log("boot error: " + ex.Message); }
            finally { IsBusy = false; }
        }

        public bool HomeVisible { get => _homeVisible; set => Set(nameof(HomeVisible), ref _homeVisible, value); }
        public string HomeStatus { get => _homeStatus; set => Set(nameof(HomeStatus), ref _homeStatus, value); }
        public int HomeRowCount { get; private set; }

        public System.Windows.Input.ICommand? OpenHomeCommand { get; private set; }
        public System.Windows.Input.ICommand? CloseHomeCommand { get; private set; }
        public System.Windows.Input.ICommand? RefreshHomeCommand { get; private set; }

        /// <summary>
        /// Creates the home pane commands. This must run before any cell is built, because each
        /// home item copies _playHomeItemCommand as its PlayCommand.
        /// </summary>
        private void InitHomeCommands()
        {
            _playHomeItemCommand = new XamlCommand<ScorpioPlayer2027HomeItem>(item =>
            {
                // The task returned by PlayHomeItemAsync is not awaited, so the command returns at
                // once and a null item is ignored.
                if (item != null) PlayHomeItemAsync(item);
            });
            // Hides the template and agent panes before showing home, so only one pane is visible.
            // The refresh is started without awaiting it.
            OpenHomeCommand = new SimpleCommand(_ =>
            {
                TemplateVisible = false;
                AgentVisible = false;
                HomeVisible = true;
                _ = RefreshHomeAsync(true);
            });
            CloseHomeCommand = new SimpleCommand(_ => HomeVisible = false);
            RefreshHomeCommand = new SimpleCommand(_ => _ = RefreshHomeAsync(true));
        }

        /// <summary>
        /// Gathers inputs into three JSON arrays, loads them into the sphrm engine and reads its
        /// rows and cells back as home items. It returns the row count, or -1 when the load fails
        /// or anything throws. In those cases HomeItems and _homeLookup keep their previous
        /// contents.
        /// </summary>
        public async Task<int> RefreshHomeAsync(bool showPane = true)
        {
            try
            {
                // The version is updated only when the engine reports a non-empty string.
                var mv = ScorpioPlayer2027Interop.SphrmVersion();
                if (!string.IsNullOrEmpty(mv)) HomeEngineVersion = mv;

                var homeItemsArray = new JArray();
                var homeLibrariesArray = new JArray();
                var watchDeckArray = new JArray();
                // Dedup is global across local files and all sources.
                var seenItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // id -> (source, item, localPath) for PlayHomeItemAsync lookups
                var localLookup = new Dictionary<string, (ScorpioPlayer2027Source? src, ScorpioPlayer2027SourceItem? item, string localPath, string name)>(StringComparer.OrdinalIgnoreCase);

                // ---------- Local folder files ----------
                var localFilesSnapshot = Files.ToList();
                // Local files are processed before any backend source. Because seenItemIds keeps
                // the first key it sees, a backend item whose key equals a local key is dropped.
                if (localFilesSnapshot.Count > 0)
                {
                    int localAdded = 0;
                    // One timestamp serves both as the recency fallback for every local file and
                    // as the library entry's added time.
                    long nowLocalMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    foreach (var f in localFilesSnapshot)
                    {
                        var key = ScorpioPlayer2027Remember.KeyFor("local", FolderName ?? "", f.Name);
                        // An empty key is skipped, and a repeated key is skipped because
                        // HashSet.Add returns false for it.
                        if (string.IsNullOrEmpty(key) || !seenItemIds.Add(key)) continue;
                        localLookup[key] = (null, null, f.Path, f.Name);
                        // Gives the extension without its dot, e.g. "clip.mkv" gives "mkv"; a name
                        // with no extension gives "".
                        var ext = Path.GetExtension(f.Name).TrimStart('.');
                        // Recency = the file's own mtime, falling back to now.
                        long localRecencyMs = nowLocalMs;
                        try
                        {
                            // If reading the file info fails, or the file no longer exists, the
                            // recency stays at "now".
                            var fi = new FileInfo(f.Path);
                            if (fi.Exists) localRecencyMs = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                        }
                        catch { }
                        // This item shape (id, kind, title, size, added_ms, folder, backend_id,
                        // library, one active source) is the same one AddSourceItemToHome produces
                        // for backend items.
                        homeItemsArray.Add(new JObject
                        {
                            ["id"] = key,
                            ["kind"] = "file",
                            ["title"] = f.Name,
                            ["size"] = f.SizeBytes,
                            ["added_ms"] = localRecencyMs,
                            ["folder"] = FolderPath ?? "",
                            ["backend_id"] = "local",
                            ["library"] = "local",
                            ["sources"] = new JArray(new JObject
                            {
                                ["key"] = key,
                                ["url"] = f.Path,
                                ["extension"] = ext,
                                ["active"] = true
                            })
                        });
                        localAdded++;
                    }

                    // The local library entry is added only when at least one file passed
                    // de-duplication. With a null FolderPath its id becomes "lib:local:".
                    if (localAdded > 0)
                    {
                        homeLibrariesArray.Add(new JObject
                        {
                            ["id"] = "lib:local:" + FolderPath,
                            ["kind"] = "folder",
                            ["title"] = string.IsNullOrEmpty(FolderName) ? "Local Folder" : FolderName,
                            ["backend_id"] = "local",
                            ["folder"] = FolderPath ?? "",
                            ["added_ms"] = nowLocalMs
                        });
                    }
                }

                // ---------- Backend sources ----------
                foreach (var src in _sourceManager.Sources.ToList())
                {
                    // Root items plus up to 8 immediate child folders.
                    var rootListing = _sourceManager.Browse(src, "");
                    // Only the first 8 root folders with a non-empty path are kept. Items deeper
                    // than one level below the root are never listed.
                    var folderPaths = new List<string>();
                    int sourceAdded = 0;
                    foreach (var it in rootListing)
                    {
                        if (it.IsFolder)
                        {
                            if (folderPaths.Count < 8 && !string.IsNullOrEmpty(it.Path))
                                folderPaths.Add(it.Path);
                            continue;
                        }
                        AddSourceItemToHome(src, it, homeItemsArray, seenItemIds, localLookup);
                        // sourceAdded counts every non-folder item passed on, including ones
                        // AddSourceItemToHome skips as duplicates. So a source whose items were
                        // all already seen still gets a library entry.
                        sourceAdded++;
                    }

                    foreach (var folderPath in folderPaths)
                    {
                        var childListing = _sourceManager.Browse(src, folderPath);
                        foreach (var it in childListing)
                        {
                            if (it.IsFolder) continue;
                            AddSourceItemToHome(src, it, homeItemsArray, seenItemIds, localLookup);
                            sourceAdded++;
                        }
                    }

                    if (sourceAdded > 0)
                    {
                        homeLibrariesArray.Add(new JObject
                        {
                            ["id"] = "lib:" + src.Name,
                            ["kind"] = "folder",
                            ["title"] = src.Name,
                            ["backend_id"] = src.RuntimeType.ToLowerInvariant(),
                            ["folder"] = src.Folder ?? "",
                            ["added_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        });
                    }
                }

                // ---------- Watch-deck rows (resume) from the local store ----------
                var nResume = ScorpioPlayer2027Interop.spis_key_count((int)ItemStoreScope.Roaming, "resume");
                // Only resume keys whose read returns 0 and whose stored position is positive
                // become watch rows. The stored milliseconds are turned into seconds, e.g. 90500
                // becomes 90.5.
                for (int i = 0; i < nResume; i++)
                {
                    var kRes = ScorpioPlayer2027Interop.SpisKeyAt((int)ItemStoreScope.Roaming, "resume", i);
                    if (string.IsNullOrEmpty(kRes)) continue;
                    if (ScorpioPlayer2027Interop.spis_get_i64((int)ItemStoreScope.Roaming, "resume", kRes, out var posMs) == 0 && posMs > 0)
                    {
                        watchDeckArray.Add(new JObject { ["item_id"] = kRes, ["position_s"] = posMs / 1000.0, ["source"] = "local_store" });
                    }
                }

                // The compact JSON carries items, library, watch and a store with an empty
                // favourites list.
                var homeInputsJson = new JObject
                {
                    ["items"] = homeItemsArray,
                    ["library"] = homeLibrariesArray,
                    ["watch"] = watchDeckArray,
                    ["store"] = new JObject { ["favourites"] = new JArray() }
                }.ToString(Newtonsoft.Json.Formatting.None);

                // The engine is cleared and configured (row cap 24, null resume settings) before
                // the load, so rows from an earlier refresh cannot mix with the new ones.
                ScorpioPlayer2027Interop.sphrm_clear();
                ScorpioPlayer2027Interop.sphrm_set_row_cap(24);
                ScorpioPlayer2027Interop.sphrm_set_resume_settings(null);
                var rcLoad = ScorpioPlayer2027Interop.sphrm_load_inputs(homeInputsJson);
                // When the load fails, the error is shown in HomeStatus and the pane is opened if
                // requested. The existing cells and lookup are left unchanged.
                if (rcLoad != 0)
                {
                    var loadErr = ScorpioPlayer2027Interop.SphrmLastError();
                    await RunAtUIAsync(() =>
                    {
                        HomeStatus = $"sphrm error: {loadErr}";
                        if (showPane)
                        {
                            TemplateVisible = false;
                            AgentVisible = false;
                            HomeVisible = true;
                        }
                    });
                    Log($"sphrm_load_inputs rc={rcLoad} err={loadErr}");
                    return -1;
                }

                var nRows = ScorpioPlayer2027Interop.sphrm_row_count();
                HomeRowCount = nRows;

                var built = new List<ScorpioPlayer2027HomeItem>();
                var rowSummaries = new List<string>();

                for (int r = 0; r < nRows; r++)
                {
                    var rowKey = ScorpioPlayer2027Interop.SphrmRowKey(r);
                    var rowTitle = ScorpioPlayer2027Interop.SphrmRowTitle(r);
                    var cellCount = ScorpioPlayer2027Interop.sphrm_row_cell_count(r);
                    rowSummaries.Add($"{rowKey}({cellCount})");
                    for (int c = 0; c < cellCount; c++)
                    {
                        var cellJson = ScorpioPlayer2027Interop.SphrmRowCellJson(r, c);
                        if (string.IsNullOrEmpty(cellJson)) continue;
                        // The id is taken from "item_id", then "id", then "". The title falls back
                        // to the native cell title when the JSON has none.
                        var p = JObject.Parse(cellJson);
                        var id = p.Value<string>("item_id") ?? p.Value<string>("id") ?? "";
                        var title = p.Value<string>("title") ?? ScorpioPlayer2027Interop.SphrmRowCellTitle(r, c);
                        var ra = ScorpioPlayer2027Interop.sphrm_row_cell_resume_action(r, c);
                        var rp = p.Value<double?>("resume_position_s") ?? 0.0;
                        var playable = ScorpioPlayer2027Interop.sphrm_row_cell_playable(r, c) != 0;
                        // If the id is not found, the tuple stays at its default with null fields.
                        // The cell then shows SourceName "local", and its Path and Url are "".
                        localLookup.TryGetValue(id, out var hit);
                        // A resume suffix is added to the Subtitle only when the resume action is
                        // 1 and the position is positive. For example, 3903 seconds gives "row ·
                        // Resume 1:05:03".
                        var snap = new ScorpioPlayer2027HomeItem
                        {
                            ItemId = id,
                            Title = title,
                            Subtitle = $"{rowTitle}" + (ra == 1 && rp > 0 ? $" · Resume {FormatTime(rp)}" : ""),
                            RowKey = rowKey,
                            RowTitle = rowTitle,
                            SourceName = hit.src?.Name ?? "local",
                            Path = hit.item?.Path ?? (hit.localPath ?? ""),
                            Url = hit.item?.Url ?? (hit.localPath ?? ""),
                            ResumeSeconds = rp,
                            Playable = playable,
                            RowIndex = r,
                            CellIndex = c,
                            PlayCommand = _playHomeItemCommand
                        };
                        built.Add(snap);
                    }
                }

                // The lookup and the item collection are replaced together on the UI thread, so
                // each visible cell's id resolves against the same refresh that produced it.
                await RunAtUIAsync(() =>
                {
                    _homeLookup.Clear();
                    foreach (var entry in localLookup) _homeLookup[entry.Key] = entry.Value;
                    HomeItems.Clear();
                    foreach (var cell in built) HomeItems.Add(cell);

                    // The status lists each row key with its cell count, e.g. "a(3) · b(12)". With
                    // no rows it reports how many input items were sent instead.
                    HomeStatus = rowSummaries.Count > 0
                        ? string.Join(" · ", rowSummaries)
                        : $"0 rows ({homeItemsArray.Count} items)";

                    if (showPane)
                    {
                        TemplateVisible = false;
                        AgentVisible = false;
                        HomeVisible = true;
                    }
                });

                // HomeStatus is read here after the UI update has been awaited, so the log shows
                // the new status.
                Log($"home refreshed: rows={nRows} items={homeItemsArray.Count} cells={built.Count} [{HomeStatus}]");
                return nRows;
            }
            catch (Exception ex)
            {
                Log("RefreshHomeAsync failed: " + ex.Message);
                return -1;
            }
        }

        /// <summary>Helper: add one ScorpioPlayer2027SourceItem as a home item JSON.</summary>
        private static void AddSourceItemToHome(
            ScorpioPlayer2027Source src,
            ScorpioPlayer2027SourceItem it,
            JArray homeItemsArray,
            HashSet<string> seenIds,
            Dictionary<string, (ScorpioPlayer2027Source? src, ScorpioPlayer2027SourceItem? item, string localPath, string name)> lookup)
        {
            // De-dupe across sources by key so the same item never appears twice.
            var key = !string.IsNullOrEmpty(it.Id)
                ? it.Id
                : ScorpioPlayer2027Remember.KeyFor(src.RuntimeType.ToLowerInvariant(), src.Folder ?? "", it.Name);
            // The key is the backend id when present; otherwise it is built from the lower-cased
            // runtime type, the folder and the name. Empty or already-seen keys add nothing.
            if (string.IsNullOrEmpty(key) || !seenIds.Add(key)) return;
            // An empty local path in the lookup makes PlayHomeItemAsync route this item through
            // its source rather than through a local path.
            lookup[key] = (src, it, "", it.Name);
            var ext = Path.GetExtension(it.Name).TrimStart('.');
            var absUrl = !string.IsNullOrEmpty(it.Url)
                ? it.Url
                : $"{src.RuntimeType.ToLowerInvariant()}://{src.Name}/{it.Path}";

            // Prefer the backend's own timestamp from the item's raw JSON; fall back to "now".
            var recencyMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!string.IsNullOrEmpty(it.RawJson))
            {
                try
                {
                    var raw = JObject.Parse(it.RawJson);
                    // "added_ms" wins over "mtime_ms". Missing or non-positive values, and raw
                    // JSON that will not parse, leave the recency at "now".
                    long? bm = raw.Value<long?>("added_ms") ?? raw.Value<long?>("mtime_ms");
                    if (bm.HasValue && bm.Value > 0) recencyMs = bm.Value;
                }
                catch { }
            }
            var itemObj = new JObject
            {
                ["id"] = key,
                ["kind"] = "file",
                ["title"] = it.Name,
                ["size"] = it.Size,
                ["added_ms"] = recencyMs,
                ["folder"] = src.Folder ?? "",
                ["backend_id"] = src.RuntimeType.ToLowerInvariant(),
                ["library"] = src.Name,
                ["sources"] = new JArray(new JObject
                {
                    ["key"] = key,
                    ["url"] = absUrl,
                    ["extension"] = ext,
                    ["active"] = true
                })
            };
            homeItemsArray.Add(itemObj);
        }

        /// <summary>
        /// Picks a start position, then routes playback: a source item first, then a local path,
        /// then the cell's URL. It returns false when none of these applies.
        /// </summary>
        public async Task<bool> PlayHomeItemAsync(ScorpioPlayer2027HomeItem item)
        {
            if (item is null) return false;
            var pos = item.ResumeSeconds;
            // Ask the native runtime for the resume policy of the selected item.
            if (!string.IsNullOrEmpty(item.ItemId)
                && ScorpioPlayer2027Interop.sphrm_select_item(item.ItemId) == 0)
            {
                // These details are valid only because sphrm_select_item returned 0 for this id
                // against the inputs of the last successful load.
                var resumeAction = ScorpioPlayer2027Interop.sphrm_detail_resume_action();
                var resumeS = ScorpioPlayer2027Interop.sphrm_detail_resume_position_s();
                // Action 1 with a positive position overrides the cell's resume time, and action 0
                // forces a start from 0. Any other action keeps item.ResumeSeconds.
                if (resumeAction == 1 && resumeS > 0) pos = resumeS;
                else if (resumeAction == 0) pos = 0;
            }

            // _homeLookup holds the origins recorded by the most recent successful refresh.
            if (_homeLookup.TryGetValue(item.ItemId, out var info))
            {
                if (info.Source != null && info.Item != null)
                {
                    return await PlaySourceItemAsync(info.Source, info.Item, false, pos);
                }
                if (!string.IsNullOrEmpty(info.Path))
                {
                    await PlayPathAsync(info.Path, info.Name, -1, pos);
                    // PlayPathAsync returns no result, so success is judged by whether the own
                    // engine is in use or PlayingFile was set.
                    return _usingOwnEngine || !string.IsNullOrEmpty(PlayingFile);
                }
            }
            // Fall back to URL-based remote play
            if (!string.IsNullOrEmpty(item.Url))
            {
                return await PlayRemoteAsync(item.Url, item.Title, false, null, pos);
            }
            return false;
        }

        public async Task<bool> PlayHomeCellAsync(int row, int col)
        {
            // Matches the row and cell indices stored during the last refresh. If no cell matches,
            // it returns false without playing anything.
            var cell = HomeItems.FirstOrDefault(x => x.RowIndex == row && x.CellIndex == col);
            if (cell is null) return false;
            return await PlayHomeItemAsync(cell);
        }

        /// <summary>
        /// Reads the row list straight from the native engine, not from HomeItems, and returns it
        /// as compact JSON with index, key, title and cell count per row.
        /// </summary>
        public string HomeRowsJson()
        {
            var arr = new JArray();
            int n = ScorpioPlayer2027Interop.sphrm_row_count();
            for (int r = 0; r < n; r++)
            {
                arr.Add(new JObject
                {
                    ["index"] = r,
                    ["key"] = ScorpioPlayer2027Interop.SphrmRowKey(r),
                    ["title"] = ScorpioPlayer2027Interop.SphrmRowTitle(r),
                    ["cells"] = ScorpioPlayer2027Interop.sphrm_row_cell_count(r)
                });
            }
            return arr.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Negative input is treated as zero. Durations of an hour or more include hours: 75 gives
        /// "1:15" and 3725 gives "1:02:05".
        /// </summary>
        private static string FormatTime(double seconds)
        {
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
        }

        // Optional hooks the view wires so the VM can drive the media element.
        public System.Action<string>? SetStretchCallback { get; set; }
        public System.Action<string>? SetTransformCallback { get; set; }
        public System.Action<string>? SetWindowModeCallback { get; set; }
        public System.Action? SubtitlePickerCallback { get; set; }
        public string LoopMode => _loopMode;
        public bool LoopABEnabled { get; private set; }
        public double AudioBalance { get; private set; }
        public double SubtitleDelaySeconds { get; private set; }
        public bool HdrDisabled { get; private set; }

        /// <summary>
        /// Exposes the static Log to callers that have no view-model instance.
        /// </summary>
        public static void LogStatic(string msg) => Log(msg);

        /// <summary>
        /// A null mode becomes "off". Only the exact string "Current" turns on native looping;
        /// "Playlist" and "Shuffling" are handled when the media ends.
        /// </summary>
        public void SetLoop(string mode)
        {
            _loopMode = mode ?? "off";
            UiDispatch.RunAtUI(() =>
            {
                try
                {
                    if (_mediaPlayer != null)
                    {
                        _mediaPlayer.IsLoopingEnabled = _loopMode == "Current";
                    }
                }
                catch { }
                StatusText = "loop: " + _loopMode + (LoopABEnabled ? $" A-B {LoopA:0.00}-{LoopB:0.00}" : "");
            });
            Log("menu loop -> " + _loopMode);
        }

        /// <summary>
        /// With no delta, the point is set to the current position. With a delta, the existing
        /// point is nudged, or the current position if the point is unset (negative), and the
        /// result is clamped at 0. For example, A=-1, position 12.3 and delta +0.5 give A=12.8.
        /// </summary>
        public void SetLoopPoint(char which, double? delta)
        {
            var pos = PositionSeconds;
            if (which == 'A')
            {
                LoopA = delta.HasValue ? Math.Max(0, (LoopA < 0 ? pos : LoopA) + delta.Value) : pos;
            }
            else
            {
                LoopB = delta.HasValue ? Math.Max(0, (LoopB < 0 ? pos : LoopB) + delta.Value) : pos;
            }
            // This can switch A-B looping on once A < B, but never switches it off; only
            // ToggleAbLoop and ResetLoopPoints do that.
            if (LoopA >= 0 && LoopB > LoopA) LoopABEnabled = true;
            UiDispatch.RunAtUI(() => StatusText = $"loop A-B A={LoopA:0.00} B={LoopB:0.00}");
            Log($"menu loop point {which} -> {LoopA:0.00}/{LoopB:0.00} enabled={LoopABEnabled}");
        }

        public void ResetLoopPoints()
        {
            // -1 marks a loop point as unset; every check treats a negative A as "no loop".
            LoopA = LoopB = -1;
            LoopABEnabled = false;
            Log("menu loop points reset");
        }

        public void ToggleAbLoop()
        {
            // An invalid pair forces the loop off and reports why, instead of toggling.
            if (LoopA < 0 || LoopB <= LoopA)
            {
                LoopABEnabled = false;
                LastMenuAction = "A-B needs A < B";
                return;
            }
            LoopABEnabled = !LoopABEnabled;
            if (LoopABEnabled)
            {
                var pos = PositionSeconds;
                // When switching on, playback jumps to A if it is outside [A, B), so the loop
                // starts within its range.
                if (pos < LoopA || pos >= LoopB) Seek(LoopA);
            }
            Log($"menu A-B loop {LoopABEnabled} ({LoopA:0.00}-{LoopB:0.00})");
        }

        /// <summary>
        /// Called with the playback position. Reaching B jumps back to A; for example, A=10, B=20
        /// and position 20.1 seek to 10.
        /// </summary>
        private void EnforceLoopBounds(double position)
        {
            if (!LoopABEnabled || LoopA < 0 || LoopB <= LoopA) return;
            if (position < LoopB) return;
            Seek(LoopA);
            Log($"loop A-B: {position:0.00} >= B {LoopB:0.00} -> seek {LoopA:0.00}");
        }

        private void OnMenuMediaEnded()
        {
            try
            {
                // Playlist and shuffle modes need more than one file; with fewer they fall through
                // and playback stops.
                if (LoopMode == "Playlist" && Files.Count > 1)
                {
                    // Advance to the next file (wrapping to the first).
                    _ = StepFileAsync(+1);
                    return;
                }
                if (LoopMode == "Shuffling" && Files.Count > 1)
                {
                    // A linear congruential step masked to 31 bits keeps the seed non-negative, so
                    // the modulo gives a valid index. The same file can be picked twice in a row.
                    _shuffleSeed = (int)(((uint)_shuffleSeed * 1103515245u + 12345u) & 0x7fffffff);
                    int idx = _shuffleSeed % Files.Count;
                    Log($"loop shuffle -> play {idx + 1}/{Files.Count}");
                    _ = PlayFileAsync(idx);
                    return;
                }
                // "Current" is handled by MediaPlayer.IsLoopingEnabled. Anything left ended normally:
                UiDispatch.RunAtUI(() => IsPlaying = false);
            }
            catch (Exception ex)
            {
                Log("media ended handler: " + ex.Message);
            }
        }
        /// <summary>Plays the file <paramref name="delta"/> places from the playing one in Files.</summary>
        private Task StepFileAsync(int delta)
        {
            // The playing file is matched by path, ignoring case.
            int curIdx = -1;
            for (int i = 0; i < Files.Count; i++)
                if (string.Equals(Files[i].Path, _playingPath, StringComparison.OrdinalIgnoreCase)) { curIdx = i; break; }
            // If the playing path is no longer in Files, curIdx stays -1 and playback
            // restarts at the first file. Otherwise the modulo wraps at both ends, so with 4
            // files index 3 advances to 0 and index 0 steps back to 3.
            int next = curIdx < 0 ? 0 : ((curIdx + delta) % Files.Count + Files.Count) % Files.Count;
            Log($"loop playlist -> play {next + 1}/{Files.Count}");
            return PlayFileAsync(next);
        }
        public void ApplyBalance(double balance)
        {
            // Balance is clamped to [-1, 1], so 1.5 becomes 1.0. Errors setting the player are
            // swallowed, but the status still updates.
            AudioBalance = Math.Clamp(balance, -1.0, 1.0);
            UiDispatch.RunAtUI(() =>
            {
                try { if (_mediaPlayer != null) _mediaPlayer.AudioBalance = AudioBalance; } catch { }
                StatusText = $"audio balance {AudioBalance:0.00}";
            });
            Log($"menu balance -> {AudioBalance:0.00}");
        }

        public void StepVolume(double delta)
        {
            // Volume stays in [0, 1]; 0.95 plus 0.1 becomes 1.0. The status shows it as a
            // percentage.
            Volume = Math.Clamp(Volume + delta, 0.0, 1.0);
            UiDispatch.RunAtUI(() =>
            {
                try { if (_mediaPlayer != null) _mediaPlayer.Volume = Volume; } catch { }
                StatusText = $"volume {Volume * 100:0}%";
            });
            Log($"menu volume -> {Volume:0.00}");
        }

        public void StepPlaybackRate(double delta)
        {
            // The rate is clamped to [0.25, 4] and rounded to two decimals, so 3.9 + 0.25 gives
            // 4.0 and repeated steps do not build up floating-point noise.
            PlaybackRate = Math.Round(Math.Clamp(PlaybackRate + delta, 0.25, 4.0), 2);
            UiDispatch.RunAtUI(() =>
            {
                try { if (_mediaPlayer?.PlaybackSession != null) _mediaPlayer.PlaybackSession.PlaybackRate = PlaybackRate; } catch { }
                StatusText = $"speed {PlaybackRate:0.00}x";
            });
            Log($"menu rate -> {PlaybackRate:0.00}x");
        }

        public void SetStretch(string mode)
        {
            // An empty or null mode becomes "Uniform". Errors raised by the view's callback are
            // logged, not thrown.
            StretchMode = string.IsNullOrEmpty(mode) ? "Uniform" : mode;
            UiDispatch.RunAtUI(() => { try { SetStretchCallback?.Invoke(StretchMode); } catch (Exception ex) { Log("stretch: " + ex.Message); } });
            Log("menu stretch -> " + StretchMode);
        }
    }
}
