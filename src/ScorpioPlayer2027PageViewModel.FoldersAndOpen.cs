/*
 * Lets the user pick a folder or open a path or URL, lists a folder's video files into the bound
 * Files collection, and sends media to remote or local playback. The picker, ReadFolderAsync and
 * the folder branch of OpenAsync all go through ListFolderAsync, which builds the item list first
 * and then replaces Files, SelectedFile and HasFiles in one UI-thread step. OpenAsync reads
 * optional JSON options and answers with an AgentReply built from a state snapshot. EncodePngAsync
 * turns a BGRA pixel buffer into PNG bytes.
 */
namespace WelnoVik;

using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

public partial class ScorpioPlayer2027PageViewModel : ViewModelBase
{
    // ==================================================================== folder contents

    public async Task OpenFolderAsync()
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
                FileTypeFilter = { ".mp4", ".mkv" },
            };
            picker.Initialize();
            var folder = await picker.PickSingleFolderAsync();
            // A cancelled picker yields null, so the listing and status stay unchanged.
            if (folder is null) return;
            GlobalApp.AddUpdateFutureAccessList(FalToken, folder);
            await ListFolderAsync(folder);
        }
        catch (Exception ex)
        {
            Log("open folder error: " + ex.Message);
            UiDispatch.RunAtUI(() => StatusText = ex.Message);
        }
    }

    private async Task ListFolderAsync(StorageFolder folder)
    {
        try
        {
            FolderPath = folder.Path;
            // An empty or null DisplayName falls back to the full path, so the shown name is not
            // blank.
            FolderName = string.IsNullOrEmpty(folder.DisplayName) ? folder.Path : folder.DisplayName;
            StatusText = FolderName;
            var all = await folder.GetFilesAsync();
            var list = new List<ScorpioPlayer2027FileItem>();
            foreach (var f in all)
            {
                // The extension is lower-cased so that names like "CLIP.MP4" still match the
                // entries in VideoExtensions.
                var ext = System.IO.Path.GetExtension(f.Name)?.ToLowerInvariant() ?? "";
                bool videoOK = false;
                foreach (var v in VideoExtensions) { if (ext == v) { videoOK = true; break; } }
                if (!videoOK) continue;

                // size — best effort (BasicProperties.Size is WinRT ulong → long here)
                long sizeBytes = -1;
                try
                {
                    var props = await f.GetBasicPropertiesAsync();
                    sizeBytes = (long)props.Size;
                }
                catch { }

                string sizeText = sizeBytes >= 0 ? FormatSize(sizeBytes) : "";
                list.Add(new ScorpioPlayer2027FileItem
                {
                    Name = f.Name,
                    Path = f.Path,
                    SizeText = sizeText,
                    SizeBytes = sizeBytes,
                });
            }
            // The first item becomes selected; an empty folder leaves Files empty, SelectedFile
            // null and HasFiles false.
            await RunAtUIAsync(() =>
            {
                Files.Clear(); foreach (var f in list) Files.Add(f);
                SelectedFile = list.Count > 0 ? list[0] : null;
                HasFiles = list.Count > 0;
            });
            Log($"list: {list.Count} video file(s) in {folder.Path}");
        }
        catch (Exception ex)
        {
            Log("list error: " + ex.Message);
            UiDispatch.RunAtUI(() => StatusText = ex.Message);
        }
    }

    /// <summary>Lists the folder at <paramref name="path"/> as a picked folder is listed.</summary>
    private async Task ReadFolderAsync(string path)
    {
        // A missing or inaccessible path is logged and shown in StatusText. Unlike the picker and
        // OpenAsync, this path does not register the folder with the future access list.
        try { await ListFolderAsync(await StorageFolder.GetFolderFromPathAsync(path)); }
        catch (Exception ex)
        {
            Log("open folder error: " + ex.Message);
            UiDispatch.RunAtUI(() => StatusText = ex.Message);
        }
    }

    // ==================================================================== open by path / url

    public async Task<AgentReply> OpenAsync(string urlOrPath, string optionsJson)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath)) return AgentReply.Bad("url/path is empty");

        double startSec = 0;
        int audioStream = -1;
        try
        {
            // Malformed JSON, or JSON that is not an object, is swallowed by the catch, leaving
            // startSec at 0 and audioStream at -1.
            var opts = string.IsNullOrEmpty(optionsJson) ? null : JToken.Parse(optionsJson) as JObject;
            if (opts != null)
            {
                // "start_sec" takes precedence over "start": {"start":12.5} gives 12.5,
                // {"start_sec":3,"start":12.5} gives 3, and neither key gives 0.
                startSec = opts.Value<double?>("start_sec") ?? opts.Value<double?>("start").GetValueOrDefault();
                audioStream = opts.Value<int?>("audio_stream") ?? -1;
            }
        }
        catch { }

        var target = urlOrPath.Trim();
        if (target.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            target = Uri.UnescapeDataString(new Uri(target).LocalPath);

        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // The display name is the last segment of the URL path. A start time is passed only
            // when it is positive, and audioStream is not used for remote media.
            await PlayRemoteAsync(target, System.IO.Path.GetFileName(new Uri(target).AbsolutePath), false, null,
                startSec > 0 ? startSec : (double?)null);
        }
        else if (System.IO.Directory.Exists(target))
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(target);
            GlobalApp.AddUpdateFutureAccessList(FalToken, folder);
            await ListFolderAsync(folder);
            // A folder open returns here with its own snapshot and skips the playback check below.
            var folderState = await StateAfterAsync(0);
            folderState["opened"] = "folder";
            return AgentReply.Ok(folderState);
        }
        else
        {
            if (!System.IO.File.Exists(target)) return AgentReply.NotFound("no such file: " + target);
            await PlayPathAsync(target, System.IO.Path.GetFileName(target), audioStream, startSec);
        }

        // Success is judged only by PlayingFile being non-empty. A failure returns
        // SPCTL_ERR_BACKEND together with the same state.
        var state = await StateAfterAsync(600);
        bool opened = !string.IsNullOrEmpty(PlayingFile);
        state["opened"] = opened ? "media" : "failed";
        ScorpioPlayer2027AgentLog.Add("open " + target + " -> " + (opened ? (_usingOwnEngine ? "ffmpeg" : "wmf") : "failed"), "playback");
        return opened ? AgentReply.Ok(state) : new AgentReply(SpctlNative.SPCTL_ERR_BACKEND, state);
    }

    // ==================================================================== png encoding

    private static async Task<byte[]> EncodePngAsync(byte[] bgra, int w, int h, BitmapAlphaMode alpha)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // bgra must hold w*h*4 bytes, and the DPI is fixed at 96.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, alpha, (uint)w, (uint)h, 96, 96, bgra);
        await encoder.FlushAsync();

        // After the flush, the stream holds the whole PNG; its Size sizes the buffer, and reading
        // from position 0 copies every byte.
        var bytes = new byte[stream.Size];
        stream.Seek(0);
        using (var reader = new DataReader(stream.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
        }
        return bytes;
    }
}
