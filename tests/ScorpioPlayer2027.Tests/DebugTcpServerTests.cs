/*
 * Drives DebugTcpServer over a real loopback TCP connection. TalkAsync starts the server on a free
 * port with a command callback and a busy callback, connects, checks the greeting line, runs one
 * line-based conversation and stops the server in finally. The tests cover the built-in ping,
 * STATUS and QUIT replies, how other lines reach the command callback, and how an exception in
 * that callback is answered as JSON.
 */
using System.Net;
using System.Net.Sockets;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

public class DebugTcpServerTests
{
    /// <summary>
    /// Binding port 0 makes the OS choose a free port, which is read back and released for the
    /// server to take.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Starts a server on a free port with these callbacks, connects as a client, reads the
    // greeting and holds the conversation.
    static async Task TalkAsync(Func<string, int> sendMessage, Func<int> isBusy, Func<StreamReader, StreamWriter, Task> conversation)
    {
        int port = FreePort();
        var server = new DebugTcpServer(port, sendMessage, isBusy);
        server.Start();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            using var reader = new StreamReader(client.GetStream());
            // AutoFlush sends each command line at once; without it each read would wait for a
            // reply to a line still sitting in the buffer.
            using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            Assert.Contains("connected", await reader.ReadLineAsync());
            await conversation(reader, writer);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task AnswersPingStatusAndHandsOtherLinesToTheCommandCallback()
    {
        var received = new List<string>();
        int busy = 0;
        await TalkAsync(line => { lock (received) received.Add(line); return 7; }, () => busy, async (reader, writer) =>
        {
            await writer.WriteLineAsync("ping");
            Assert.Equal("PONG", await reader.ReadLineAsync());

            await writer.WriteLineAsync("STATUS");
            Assert.Equal("{\"type\":\"status\",\"busy\":false}", await reader.ReadLineAsync());
            // The busy callback is asked at each STATUS, so changing the captured variable turns
            // the answer from false to true.
            busy = 1;
            await writer.WriteLineAsync("STATUS");
            Assert.Equal("{\"type\":\"status\",\"busy\":true}", await reader.ReadLineAsync());

            // The line reaches the callback trimmed, as "play C:/a.mkv", and the callback's return
            // value 7 comes back in an info line.
            await writer.WriteLineAsync("  play C:/a.mkv  ");
            Assert.Equal("{\"type\":\"info\",\"content\":\"sx_send returned 7\"}", await reader.ReadLineAsync());
            lock (received) Assert.Equal(new[] { "play C:/a.mkv" }, received);

            await writer.WriteLineAsync("QUIT");
            // QUIT makes the server close the connection, so the next read returns null.
            Assert.Null(await reader.ReadLineAsync());
        });
    }

    [Fact]
    public async Task ACallbackExceptionComesBackAsAnEscapedErrorLine()
    {
        // With a null busy callback, STATUS still answers busy false. The exception message's
        // quotes come back escaped inside the JSON error line.
        await TalkAsync(_ => throw new InvalidOperationException("bad \"arg\""), null!, async (reader, writer) =>
        {
            await writer.WriteLineAsync("boom");
            Assert.Equal("{\"type\":\"error\",\"content\":\"bad \\\"arg\\\"\"}", await reader.ReadLineAsync());
            await writer.WriteLineAsync("STATUS");
            Assert.Equal("{\"type\":\"status\",\"busy\":false}", await reader.ReadLineAsync());
        });
    }
}
