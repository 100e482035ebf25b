using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WelnoVik;

/// <summary>
/// Serves one media address over plain HTTP from this machine, so a device on the LAN can fetch
/// it: a local file, or an http(s) address read through range requests. Serving a new address
/// stops the previous streamer.
/// </summary>
public static class FilesBrowserNative
{
    public sealed record StreamerResult(int Rc, string Url)
    {
        public bool Ok => Rc == 0;
    }

    private static TcpListener? _current;

    /// <summary>
    /// Starts a streamer on a free port and returns its loopback address; Rc is -1 when the
    /// address is neither an existing file nor http(s), -2 when no port could be opened.
    /// </summary>
    public static StreamerResult CreateStreamer(string url)
    {
        Func<Stream> open;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            open = () => new ScorpioPlayer2027HttpRangeStream(url, 1024 * 1024, null, null);
        else if (File.Exists(url))
            open = () => File.OpenRead(url);
        else
            return new StreamerResult(-1, "");
        try
        {
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            try { _current?.Stop(); } catch { }
            _current = listener;
            _ = ServeAsync(listener, open);
            string name = Uri.EscapeDataString(Path.GetFileName(url.Split('?')[0]));
            return new StreamerResult(0, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/{name}");
        }
        catch (SocketException) { return new StreamerResult(-2, ""); }
    }

    /// <summary>The same address with this machine's LAN address in place of a loopback host.</summary>
    public static string PickLanUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !u.IsLoopback) return url;
        return new UriBuilder(u) { Host = AgentControlServerService.LocalLanAddress() }.Uri.ToString();
    }

    private static async Task ServeAsync(TcpListener listener, Func<Stream> open)
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener ends the loop.
            try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await ServeOneAsync(client.GetStream(), open); } catch { }
            });
        }
    }

    // One request per connection: GET or HEAD, with an optional "Range: bytes=from-[to]".
    private static async Task ServeOneAsync(NetworkStream net, Func<Stream> open)
    {
        using var reader = new StreamReader(net, Encoding.ASCII, false, 1024, leaveOpen: true);
        string method = ((await reader.ReadLineAsync()) ?? "").Split(' ')[0];
        string range = "";
        for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line.Substring(6).Trim();

        using var src = open();
        long length = src.Length, from = 0, to = length - 1;
        bool partial = range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase);
        if (partial)
        {
            var parts = range.Substring(6).Split('-');
            from = long.TryParse(parts[0], out var a) ? a : 0;
            if (parts.Length > 1 && long.TryParse(parts[1], out var b) && b < length) to = b;
        }
        if (from > to || from >= length)
        {
            await net.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{length}\r\nConnection: close\r\n\r\n"));
            return;
        }
        string head = (partial ? $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{to}/{length}\r\n" : "HTTP/1.1 200 OK\r\n")
            + $"Content-Length: {to - from + 1}\r\nAccept-Ranges: bytes\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n";
        await net.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (method == "HEAD") return;

        src.Position = from;
        var buf = new byte[64 * 1024];
        for (long left = to - from + 1; left > 0;)
        {
            int n = await src.ReadAsync(buf, 0, (int)Math.Min(buf.Length, left));
            if (n <= 0) break;
            await net.WriteAsync(buf.AsMemory(0, n));
            left -= n;
        }
    }
}
