/*
 * Runs a TCP listener bound to loopback that reads text commands one line at a time and replies
 * with single-line JSON or plain text. Start launches an accept loop on the thread pool. Each
 * accepted connection becomes the one active client: its writer replaces and disposes the previous
 * client's, and it gets its own read loop in HandleClient. Every write, including BroadcastEvent
 * pushes from elsewhere, goes through _activeWriter under _lock, so replies reach whichever client
 * is active at that moment. Stop cancels the shared token, closes the active client and clears the
 * listener, so a later Start creates a fresh one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelnoVik
{
    /// <summary>
    /// TCP debug server that forwards text commands to the player.
    /// </summary>
    public class DebugTcpServer
    {
        /// <summary>
        /// Null until Start and again after Stop; Start uses it as its already-running guard.
        /// </summary>
        private TcpListener _listener;
        private readonly int _port;
        /// <summary>
        /// Receives every line that isn't PING, QUIT or STATUS; its return value is echoed to the
        /// client in an info message.
        /// </summary>
        private readonly Func<string, int> _sendMessage;
        /// <summary>
        /// Queried only by STATUS; when it is null the reported busy flag is false.
        /// </summary>
        private readonly Func<int> _isBusy;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Guards _activeClient and _activeWriter, which the accept loop, each client handler, Stop
        /// and BroadcastEvent all touch from different threads.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Only one client is live at a time; a newer connection replaces it.
        /// </summary>
        private TcpClient _activeClient;
        private StreamWriter _activeWriter;

        static void DebugLog(string m) { }
        /// <param name="port">TCP port to listen on</param>
        /// <param name="sendMessage">Handles a received command line and returns a status code.</param>
        /// <param name="isBusy">Function that returns nonzero when a file is open for playback.</param>
        public DebugTcpServer(int port, Func<string, int> sendMessage, Func<int> isBusy)
        {
            _port = port;
            _sendMessage = sendMessage;
            _isBusy = isBusy;
        }

        public void Start()
        {
            // Calling Start again is a no-op while a listener exists.
            if (_listener != null)
                return;

            _cts = new CancellationTokenSource();
            // Loopback only, so only processes on the same machine can connect.
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            DebugLog($"Debug server listening on port {_port}");

            // Not awaited: the accept loop runs on until the token is cancelled or the listener is
            // disposed.
            _ = Task.Run(() => AcceptLoop(_cts.Token));
        }

        public void Stop()
        {
            // Cancels first so the loops see the request before their sockets are torn down.
            _cts?.Cancel();
            lock (_lock)
            {
                _activeWriter?.Dispose();
                _activeClient?.Dispose();
                _activeWriter = null;
                _activeClient = null;
            }
            // Stopping the listener also interrupts a pending accept; exceptions here are ignored
            // so Stop still completes.
            try { _listener?.Stop(); } catch { }
            _listener = null;
            DebugLog("Debug server stopped");
        }

        /// <summary>
        /// Pushes one line to the active client; with no client connected the event is dropped, and
        /// write failures are swallowed.
        /// </summary>
        public void BroadcastEvent(string json)
        {
            lock (_lock)
            {
                if (_activeWriter != null)
                {
                    try
                    {
                        _activeWriter.WriteLine(json);
                        // AutoFlush is off on this writer, so each write flushes explicitly to
                        // send the line immediately.
                        _activeWriter.Flush();
                    }
                    catch { }
                }
            }
        }

        private async Task AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    var endpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
                    DebugLog("Client connected: " + endpoint);

                    lock (_lock)
                    {
                        // Disposing the previous client closes its stream, so its handler's read
                        // loop ends; that handler's finally then leaves the new client alone
                        // because it is no longer _activeClient.
                        _activeWriter?.Dispose();
                        _activeClient?.Dispose();
                        _activeClient = client;
                        // UTF-8 without a byte-order mark, so the first line a client reads
                        // carries no BOM prefix.
                        _activeWriter = new StreamWriter(client.GetStream(), new System.Text.UTF8Encoding(false)) { AutoFlush = false };
                    }

                    // Not awaited, so the loop goes straight back to accepting the next
                    // connection.
                    _ = Task.Run(() => HandleClient(client, ct));
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    DebugLog("Accept error: " + ex.Message);
                    // Other errors back off for one second; the cancellable delay lets Stop cut
                    // the wait short.
                    await Task.Delay(1000, ct);
                }
            }
        }

        /// <summary>
        /// Reads until end of stream, QUIT, cancellation or an error. Lines are trimmed and matched
        /// case-insensitively: PING answers PONG, STATUS answers {"type":"status","busy":false}
        /// when _isBusy returns 0, and any other text is passed to _sendMessage.
        /// </summary>
        private async Task HandleClient(TcpClient client, CancellationToken ct)
        {
            var endpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
            try
            {
                using var reader = new StreamReader(client.GetStream(), System.Text.Encoding.UTF8);

                // Greeting sent once per connection, before any command is read.
                lock (_lock) { _activeWriter?.WriteLine("{\"type\":\"info\",\"content\":\"ixrevik debug server connected\"}"); _activeWriter?.Flush(); }

                while (!ct.IsCancellationRequested && client.Connected)
                {
                    var line = await reader.ReadLineAsync();
                    // Null means the peer closed its side of the connection.
                    if (line == null)
                        break;

                    line = line.Trim();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    DebugLog("Recv: " + line);

                    if (line.Equals("PING", StringComparison.OrdinalIgnoreCase))
                    {
                        lock (_lock) { _activeWriter?.WriteLine("PONG"); _activeWriter?.Flush(); }
                        continue;
                    }

                    if (line.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    if (line.Equals("STATUS", StringComparison.OrdinalIgnoreCase))
                    {
                        var busy = _isBusy?.Invoke() ?? 0;
                        lock (_lock) { _activeWriter?.WriteLine("{\"type\":\"status\",\"busy\":" + (busy != 0 ? "true" : "false") + "}"); _activeWriter?.Flush(); }
                        continue;
                    }

                    try
                    {
                        // A throwing handler produces an error line for the client instead of
                        // ending the session.
                        var st = _sendMessage.Invoke(line);
                        DebugLog($"sx_send returned: {st}");
                        lock (_lock) { _activeWriter?.WriteLine($"{{\"type\":\"info\",\"content\":\"sx_send returned {st}\"}}"); _activeWriter?.Flush(); }
                    }
                    catch (Exception ex)
                    {
                        DebugLog("sx_send error: " + ex.Message);
                        // The exception text is escaped so the reply stays a valid JSON string.
                        lock (_lock) { _activeWriter?.WriteLine("{\"type\":\"error\",\"content\":\"" + EscapeJson(ex.Message) + "\"}"); _activeWriter?.Flush(); }
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex)
            {
                DebugLog("Client error: " + ex.Message);
            }
            finally
            {
                DebugLog("Client disconnected: " + endpoint);
                lock (_lock)
                {
                    // Clears shared state only if this client is still active, since a newer
                    // connection may already have replaced it.
                    if (_activeClient == client)
                    {
                        _activeWriter?.Dispose();
                        _activeClient?.Dispose();
                        _activeWriter = null;
                        _activeClient = null;
                    }
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled first so the ones added for quotes and newlines aren't doubled
        /// again; for example C:\a "b" becomes C:\\a \"b\". Null yields an empty string.
        /// </summary>
        private static string EscapeJson(string s) =>
            s?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") ?? "";
    }
}
