/*
 * Drives a started receiver with phone-side datagrams built by the native v2 codec, then checks
 * what reaches OnCommand and the receiver's counters. Started wires the callback into a shared
 * list. PhoneSend accepts a pairing as a chosen sender and sends every datagram the codec emits to
 * the receiver's bound port. WaitFor polls because delivery happens off the test thread. The tests
 * cover accepted commands including a fragmented one, three kinds of forged message, a superseded
 * pairing and the self-test path.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

public class RemoteReceiverTests
{
    /// <summary>
    /// One delivered command without its id. Fields a command does not carry arrive as 0 for Pos,
    /// -1 for Vol and Rate and "" for Uri, as the first test's expectations show.
    /// </summary>
    record Command(string Name, ulong Pos, int Vol, int Rate, string Uri);

    static (ScorpioPlayer2027RemoteReceiver, List<Command>) Started()
    {
        var got = new List<Command>();
        var r = new ScorpioPlayer2027RemoteReceiver();
        // The list is locked here and in the WaitFor predicates, since the callback and the test
        // touch it on different threads.
        r.OnCommand = (id, name, pos, vol, rate, uri) => { lock (got) got.Add(new Command(name, pos, vol, rate, uri)); };
        // Started with port 0; the helpers never assume a port and send to BoundPort instead.
        r.Start(0);
        Assert.True(r.IsListening, r.LastError);
        return (r, got);
    }

    // A phone: takes the sender role in a pairing and sends what the codec makes to the receiver.
    // Returns the datagrams sent.
    static List<byte[]> PhoneSend(ScorpioPlayer2027RemoteReceiver r, string pairingJson, uint senderId, string payload,
        Func<byte[], byte[]>? alter = null)
    {
        // The sender id comes from the caller, not from the pairing JSON, so a test can sign as an
        // id the receiver did not pair.
        Assert.Equal(0, ScorpioPlayer2027Interop.sprc_v2_accept_pairing(pairingJson, senderId));
        var sent = new List<byte[]>();
        using var udp = new UdpClient();
        int n = ScorpioPlayer2027Interop.sprc_v2_send(payload, (uint)JObject.Parse(pairingJson)["receiverId"]!, (ctx, d, len, idx, count) =>
        {
            var b = new byte[(int)len];
            // Copies the datagram out of native memory inside the callback, before alter may
            // change it; sent keeps the bytes actually put on the wire.
            Marshal.Copy(d, b, 0, b.Length);
            b = alter?.Invoke(b) ?? b;
            udp.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, r.BoundPort));
            sent.Add(b);
        }, IntPtr.Zero);
        // The codec returns the datagram count, so it must match the number of callbacks.
        Assert.Equal(sent.Count, n);
        return sent;
    }

    static uint PairedSender(ScorpioPlayer2027RemoteReceiver r) => (uint)JObject.Parse(r.PairingJson)["senderId"]!;

    static void WaitFor(Func<bool> done)
    {
        // At most 300 polls of 10 ms, about three seconds; the final assert checks once more, so a
        // condition that turns true at the last poll still passes.
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(10);
        Assert.True(done());
    }

    [Fact]
    public void APairedPhonesCommandsReachOnCommandWithTheirValuesAndAreCounted()
    {
        var (r, got) = Started();
        Assert.Matches("^[0-9]{6}$", r.PairingCode);
        string uri = "http://127.0.0.1/" + new string('a', 3000);
        PhoneSend(r, r.PairingJson, PairedSender(r), "{\"cmd\":\"Seek\",\"pos\":754,\"seq\":1}");
        PhoneSend(r, r.PairingJson, PairedSender(r), "{\"cmd\":\"Volume\",\"vol\":250,\"seq\":2}");
        // Too long for one datagram: the fragments are put back together.
        Assert.True(PhoneSend(r, r.PairingJson, PairedSender(r), new JObject { ["cmd"] = "PlayUri", ["uri"] = uri }.ToString()).Count > 1);
        WaitFor(() => { lock (got) return got.Count == 3; });
        Assert.Equal(new[] { new Command("Seek", 754, -1, -1, ""), new Command("Volume", 0, 250, -1, ""), new Command("PlayUri", 0, -1, -1, uri) }, got);
        Assert.Equal(3, r.CommandsReceived);
        Assert.Equal(0, r.RejectedCount);
        Assert.Equal("PlayUri", r.LastCommand);
        Assert.Equal(2, r.NegotiatedLevel);
    }

    [Fact]
    public void MessagesNotSignedByTheCurrentPairingAreRejectedAndCounted()
    {
        var (r, got) = Started();
        string paired = r.PairingJson;
        // The right key under another sender id, another secret, a changed byte of the payload.
        PhoneSend(r, paired, PairedSender(r) + 1, "{\"cmd\":\"Stop\"}");
        var forged = JObject.Parse(paired);
        // A secret that is not the pairing's, with the pairing's ids left as they are.
        forged["secret"] = Convert.ToBase64String(new byte[32]);
        PhoneSend(r, forged.ToString(), PairedSender(r), "{\"cmd\":\"Stop\"}");
        PhoneSend(r, paired, PairedSender(r), "{\"cmd\":\"Stop\"}", b => { b[25] ^= 1; return b; });
        WaitFor(() => r.RejectedCount == 3);
        Assert.Contains("bad signature", r.LastError);
        // A new pairing drops the phone paired before it.
        r.BeginNewPairing();
        Assert.NotEqual(paired, r.PairingJson);
        PhoneSend(r, paired, (uint)JObject.Parse(paired)["senderId"]!, "{\"cmd\":\"Stop\"}");
        PhoneSend(r, r.PairingJson, PairedSender(r), "{\"cmd\":\"GoBack\"}");
        WaitFor(() => r.CommandsReceived == 1);
        // Four rejections: the three forged messages and the one signed with the superseded
        // pairing.
        Assert.Equal(4, r.RejectedCount);
        Assert.Equal(new[] { "GoBack" }, got.Select(c => c.Name));
    }

    [Fact]
    public void SendSelfTestRoundTripsAndReportsWhatTheCodecRejects()
    {
        var (r, got) = Started();
        Assert.True(r.SendSelfTest("TogglePlayPause", 5, out var why), why);
        Assert.Equal("TogglePlayPause", Assert.Single(got).Name);
        Assert.Equal(1, r.CommandsReceived);
        Assert.False(r.SendSelfTest("Dance", 6, out why));
        Assert.Contains("unknown command Dance", why);
        Assert.Equal(1, r.RejectedCount);
    }
}
