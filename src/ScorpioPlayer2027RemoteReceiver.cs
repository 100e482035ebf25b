using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelnoVik
{
    /// <summary>
    /// UDP receiver for the phone remote. Every datagram goes through the native codec (sprc) on
    /// the receiver's own thread, and each whole command is raised there through OnCommand.
    /// </summary>
    public class ScorpioPlayer2027RemoteReceiver
    {
        public Action<string>? LogHook;
        /// <summary>
        /// (command id, command name, position in seconds, volume permille, rate permille, uri);
        /// volume and rate are -1 when the command does not carry them.
        /// </summary>
        public Action<int, string, ulong, int, int, string>? OnCommand;

        private UdpClient? _socket;
        private uint _receiverId, _senderId;
        private int _commands, _rejected;

        public int BoundPort { get; private set; }
        public string PairingCode { get; private set; } = "";
        /// <summary>
        /// What a phone takes to pair (receiver, sender and key ids and the shared secret).
        /// </summary>
        public string PairingJson { get; private set; } = "";
        public int CommandsReceived => _commands;
        public int RejectedCount => _rejected;
        public string LastCommand { get; private set; } = "";
        public bool IsListening => _socket != null;
        public int NegotiatedLevel { get; private set; }
        public string LastError { get; private set; } = "";

        private void Log(string m) { try { LogHook?.Invoke("remote: " + m); } catch { } }

        /// <summary>
        /// Binds the port on every interface (0 picks a free one, see BoundPort), starts a new
        /// pairing and the receive thread. A second Start keeps the first socket.
        /// </summary>
        public void Start(int port)
        {
            if (_socket != null) return;
            UdpClient? socket = null;
            try
            {
                socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                BoundPort = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
                BeginNewPairing();
                _socket = socket;
                new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = "remote receiver" }.Start();
                Log($"listening on udp {BoundPort}, pairing code {PairingCode}");
            }
            catch (Exception ex) { socket?.Dispose(); LastError = ex.Message; Log("start failed: " + ex.Message); }
        }

        /// <summary>
        /// Forgets every paired phone and makes a new secret, ids and code.
        /// </summary>
        public void BeginNewPairing()
        {
            ScorpioPlayer2027Interop.sprc_v2_reset_keys();
            var buf = new byte[1024];
            int n = ScorpioPlayer2027Interop.sprc_v2_begin_pairing(Environment.MachineName, buf, (UIntPtr)buf.Length);
            if (n <= 0) { LastError = ScorpioPlayer2027Interop.SprcLastError(); Log("pairing failed: " + LastError); return; }
            PairingJson = Encoding.UTF8.GetString(buf, 0, n);
            var p = JObject.Parse(PairingJson);
            _receiverId = (uint)p["receiverId"]!;
            _senderId = (uint)p["senderId"]!;
            string secret = (string)p["secret"]!;
            ScorpioPlayer2027Interop.sprc_v2_register_key(_senderId, secret, (uint)p["keyId"]!);
            var code = new byte[7];
            ScorpioPlayer2027Interop.sprc_v2_pairing_code(secret, code, (UIntPtr)code.Length);
            PairingCode = Encoding.ASCII.GetString(code, 0, 6);
            Log("new pairing, code " + PairingCode);
        }

        private void ReceiveLoop(UdpClient socket)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] d;
                // On Windows an ICMP "port unreachable" for an earlier send surfaces here as a
                // SocketException; the socket stays usable.
                try { d = socket.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                int rc = ScorpioPlayer2027Interop.sprc_decode(d, (UIntPtr)d.Length);
                if (rc < 0)
                {
                    LastError = ScorpioPlayer2027Interop.SprcLastError();
                    Interlocked.Increment(ref _rejected);
                    Log($"rejected {d.Length} bytes from {from}: {LastError}");
                    continue;
                }
                // 0: a fragment of a message not yet complete.
                if (rc == 0) continue;
                int id = ScorpioPlayer2027Interop.sprc_command();
                string name = ScorpioPlayer2027Interop.SprcCommandName(id);
                NegotiatedLevel = ScorpioPlayer2027Interop.sprc_negotiated_level();
                LastCommand = name;
                try
                {
                    OnCommand?.Invoke(id, name, ScorpioPlayer2027Interop.sprc_position(), ScorpioPlayer2027Interop.sprc_volume_permille(),
                        ScorpioPlayer2027Interop.sprc_rate_permille(), ScorpioPlayer2027Interop.SprcUri());
                }
                catch (Exception ex) { Log($"{name} failed: {ex.Message}"); }
                // Counted once handed on, so a self-test that sees the count knows the handler ran.
                Interlocked.Increment(ref _commands);
            }
        }

        /// <summary>
        /// Loopback test: sends cmd as the paired phone would, to this receiver's own port, and
        /// waits up to two seconds for it to come back as a command. True when it did.
        /// </summary>
        public bool SendSelfTest(string cmd, long seq, out string why)
        {
            if (_socket == null) { why = "not listening: " + LastError; return false; }
            int commands = _commands, rejected = _rejected;
            if (ScorpioPlayer2027Interop.sprc_v2_accept_pairing(PairingJson, _senderId) != 0) { why = ScorpioPlayer2027Interop.SprcLastError(); return false; }
            string payload = new JObject { ["cmd"] = cmd, ["seq"] = seq }.ToString(Formatting.None);
            using var udp = new UdpClient();
            var to = new IPEndPoint(IPAddress.Loopback, BoundPort);
            int frags = ScorpioPlayer2027Interop.sprc_v2_send(payload, _receiverId, (ctx, datagram, len, idx, count) =>
            {
                var b = new byte[(int)len];
                Marshal.Copy(datagram, b, 0, b.Length);
                udp.Send(b, b.Length, to);
            }, IntPtr.Zero);
            if (frags < 0) { why = ScorpioPlayer2027Interop.SprcLastError(); return false; }
            for (int i = 0; i < 200 && _commands == commands && _rejected == rejected; i++) Thread.Sleep(10);
            if (_commands != commands) { why = $"{frags} fragment(s) to {to}, came back as {LastCommand}"; return true; }
            why = _rejected != rejected ? "rejected: " + LastError : $"{frags} fragment(s) to {to}, nothing came back within 2 s";
            return false;
        }
    }
}
