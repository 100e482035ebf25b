using System.Net;
using System.Net.Sockets;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

public class DebugTcpServerTests
{
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task AnswersPingStatusAndHandsOtherLinesToTheCommandCallback()
    {
        var received = new List<string>();
        int busy = 0;
        int port = FreePort();
        var server = new DebugTcpServer(port, line => { lock (received) received.Add(line); return 7; }, () => busy);
        server.Start();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            using var reader = new StreamReader(client.GetStream());
            using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            Assert.Contains("connected", await reader.ReadLineAsync());

            await writer.WriteLineAsync("ping");
            Assert.Equal("PONG", await reader.ReadLineAsync());

            await writer.WriteLineAsync("STATUS");
            Assert.Equal("{\"type\":\"status\",\"busy\":false}", await reader.ReadLineAsync());
            busy = 1;
            await writer.WriteLineAsync("STATUS");
            Assert.Equal("{\"type\":\"status\",\"busy\":true}", await reader.ReadLineAsync());

            await writer.WriteLineAsync("  play C:/a.mkv  ");
            Assert.Equal("{\"type\":\"info\",\"content\":\"sx_send returned 7\"}", await reader.ReadLineAsync());
            lock (received) Assert.Equal(new[] { "play C:/a.mkv" }, received);

            await writer.WriteLineAsync("QUIT");
            Assert.Null(await reader.ReadLineAsync());
        }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task ACallbackExceptionComesBackAsAnEscapedErrorLine()
    {
        int port = FreePort();
        var server = new DebugTcpServer(port, _ => throw new InvalidOperationException("bad \"arg\""), null!);
        server.Start();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            using var reader = new StreamReader(client.GetStream());
            using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            await reader.ReadLineAsync();
            await writer.WriteLineAsync("boom");
            Assert.Equal("{\"type\":\"error\",\"content\":\"bad \\\"arg\\\"\"}", await reader.ReadLineAsync());
            await writer.WriteLineAsync("STATUS");
            Assert.Equal("{\"type\":\"status\",\"busy\":false}", await reader.ReadLineAsync());
        }
        finally { server.Stop(); }
    }
}
