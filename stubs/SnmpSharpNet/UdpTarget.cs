// Replacement for the SnmpSharpNet library: requests over UDP (v1, v2c, v3 with the User-based Security Model).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SnmpSharpNet
{
    public class UdpTarget
    {
        private static long saltCounter = Random.Shared.NextInt64();
        private static int msgCounter = Random.Shared.Next(1, 1 << 30);
        private readonly Socket socket;
        private readonly IPEndPoint peer;
        private readonly int timeout, retry;
        private byte[] engineId; // the agent's engine, learned by discovery
        private int engineBoots, engineTime;
        private long engineTimeAt;

        public UdpTarget(IPAddress peer, int port, int timeout, int retry)
        {
            this.peer = new IPEndPoint(peer, port);
            this.timeout = timeout;
            this.retry = retry;
            socket = new Socket(peer.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        }

        public void Close() => socket.Close();

        public SnmpPacket Request(Pdu pdu, AgentParameters param)
        {
            var msg = Ber.Encode(0x30, Ber.Int((int)param.Version), Ber.Str(param.Community.Data), pdu.Encode());
            return Exchange(msg, d =>
            {
                int p = 0, q = Ber.Read(d, ref p).Off;
                Ber.Read(d, ref q);
                Ber.Read(d, ref q);
                var r = Pdu.Decode(d, Ber.Read(d, ref q));
                if (r.RequestId != pdu.RequestId) return null;
                return param.Version == SnmpVersion.Ver1 ? new SnmpV1Packet { Pdu = r } : (SnmpPacket)new SnmpV2Packet { Pdu = r };
            });
        }

        /// <summary>
        /// Discovery runs inside this call, and the engine id, boots and time are kept on this
        /// target. So no separate Discovery call is needed first, as it is with the library.
        /// </summary>
        public SnmpPacket Request(Pdu pdu, SecureAgentParameters param)
        {
            // discovery: the agent's unknownEngineID report carries its engine id, boots and time
            if (engineId == null) Send(new Pdu(PduType.Get), new SecureAgentParameters());
            var r = Send(pdu, param);
            // a notInTimeWindow or unknownEngineID report has brought the agent's engine id, boots and time: send again
            for (int i = 0; i < 2 && r.Pdu.Type == PduType.Report && r.Pdu.VbList.Count > 0
                && r.Pdu.VbList[0].Oid.ToString() is "1.3.6.1.6.3.15.1.1.2.0" or "1.3.6.1.6.3.15.1.1.4.0"; i++)
                r = Send(pdu, param);
            return r;
        }

        private SnmpV3Packet Send(Pdu pdu, SecureAgentParameters param)
        {
            var eid = engineId ?? Array.Empty<byte>();
            int boots = engineBoots, time = engineTime + (int)((Environment.TickCount64 - engineTimeAt) / 1000);
            var authKey = param.AuthKey == null ? null : param.Localize(param.AuthKey, eid);
            var privKey = param.PrivKey == null ? null : param.Localize(param.PrivKey, eid);
            var flags = MsgFlags.Reportable | (authKey != null ? MsgFlags.Authentication : 0) | (privKey != null ? MsgFlags.Privacy : 0);
            var data = Ber.Encode(0x30, Ber.Str(eid), Ber.Str(Array.Empty<byte>()), pdu.Encode());
            var salt = Array.Empty<byte>();
            if (privKey != null)
            {
                long n = Interlocked.Increment(ref saltCounter);
                salt = param.Privacy == PrivacyProtocols.DES ? BigEndian(boots, 4).Concat(BigEndian(n, 4)).ToArray() : BigEndian(n, 8);
                data = Ber.Str(Crypt(param.Privacy, privKey, salt, boots, time, data, true));
            }
            int id = Interlocked.Increment(ref msgCounter);
            var sec = Ber.Encode(0x30, Ber.Str(eid), Ber.Int(boots), Ber.Int(time), Ber.Str(Encoding.UTF8.GetBytes(param.SecurityName)),
                Ber.Str(new byte[authKey != null ? 12 : 0]), Ber.Str(salt));
            var msg = Ber.Encode(0x30, Ber.Int(3), Ber.Encode(0x30, Ber.Int(id), Ber.Int(65507), Ber.Str(new[] { (byte)flags }), Ber.Int(3)),
                Ber.Str(sec), data);
            if (authKey != null)
                param.Hmac(authKey, msg).CopyTo(msg, msg.Length - data.Length - Ber.Str(salt).Length - 12);

            return Exchange(msg, d =>
            {
                int p = 0, q = Ber.Read(d, ref p).Off;
                Ber.Read(d, ref q);
                int g = Ber.Read(d, ref q).Off;
                if (Ber.Int(d, Ber.Read(d, ref g)) != id) return null;
                Ber.Read(d, ref g);
                var rflags = (MsgFlags)d[Ber.Read(d, ref g).Off];
                int s = Ber.Read(d, ref q).Off;
                s = Ber.Read(d, ref s).Off;
                var reid = Ber.Bytes(d, Ber.Read(d, ref s));
                int rboots = (int)Ber.Int(d, Ber.Read(d, ref s)), rtime = (int)Ber.Int(d, Ber.Read(d, ref s));
                Ber.Read(d, ref s);
                var authParams = Ber.Read(d, ref s);
                var privParams = Ber.Read(d, ref s);
                if (rflags.HasFlag(MsgFlags.Authentication))
                {
                    var copy = (byte[])d.Clone();
                    Array.Clear(copy, authParams.Off, authParams.Len);
                    if (authKey == null || !param.Hmac(authKey, copy).SequenceEqual(Ber.Bytes(d, authParams))) return null;
                }
                var scoped = Ber.Read(d, ref q);
                if (rflags.HasFlag(MsgFlags.Privacy))
                {
                    d = Crypt(param.Privacy, privKey, Ber.Bytes(d, privParams), rboots, rtime, Ber.Bytes(d, scoped), false);
                    int z = 0;
                    scoped = Ber.Read(d, ref z);
                }
                int c = scoped.Off;
                Ber.Read(d, ref c);
                Ber.Read(d, ref c);
                var r = new SnmpV3Packet { Pdu = Pdu.Decode(d, Ber.Read(d, ref c)), MsgFlags = rflags };
                if (reid.Length > 0)
                {
                    engineId = reid;
                    engineBoots = rboots;
                    engineTime = rtime;
                    engineTimeAt = Environment.TickCount64;
                }
                return r;
            });
        }

        // DES-CBC (key: first 8 bytes, pre-IV: the next 8) or AES-128-CFB (IV: boots, time, salt)
        private static byte[] Crypt(PrivacyProtocols privacy, byte[] key, byte[] salt, int boots, int time, byte[] data, bool encrypt)
        {
            if (privacy == PrivacyProtocols.DES)
            {
                using var des = DES.Create();
                des.Key = key[..8];
                var iv = key[8..16].Select((b, i) => (byte)(b ^ salt[i])).ToArray();
                return encrypt ? des.EncryptCbc(data.Concat(new byte[(8 - data.Length % 8) % 8]).ToArray(), iv, PaddingMode.None)
                    : des.DecryptCbc(data, iv, PaddingMode.None);
            }
            using var aes = Aes.Create();
            aes.Key = key[..16];
            var block = BigEndian(boots, 4).Concat(BigEndian(time, 4)).Concat(salt).ToArray();
            var output = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 16)
            {
                var stream = aes.EncryptEcb(block, PaddingMode.None);
                int end = Math.Min(i + 16, data.Length);
                for (int j = i; j < end; j++) output[j] = (byte)(data[j] ^ stream[j - i]);
                block = (encrypt ? output : data)[i..end];
            }
            return output;
        }

        private static byte[] BigEndian(long v, int n) => BitConverter.GetBytes(v).Take(n).Reverse().ToArray();

        // sends the request, and again after each timeout, until an answer to it arrives
        private T Exchange<T>(byte[] msg, Func<byte[], T> answer) where T : class
        {
            var buf = new byte[65535];
            for (int i = 0; i <= retry; i++)
            {
                socket.SendTo(msg, peer);
                long deadline = Environment.TickCount64 + timeout;
                for (long left; (left = deadline - Environment.TickCount64) > 0 && socket.Poll((int)left * 1000, SelectMode.SelectRead);)
                {
                    EndPoint from = new IPEndPoint(peer.Address, 0);
                    int n = socket.ReceiveFrom(buf, ref from);
                    T r = from.Equals(peer) ? answer(buf[..n]) : null;
                    if (r != null) return r;
                }
            }
            throw new TimeoutException($"No answer from {peer} after {retry + 1} tries");
        }
    }

    /// <summary>
    /// Only Get is offered here; the library's SimpleSnmp also has GetNext, GetBulk, Set and Walk.
    /// </summary>
    public class SimpleSnmp
    {
        private readonly IPAddress peer;
        private readonly string community;
        private readonly int port, timeout, retry;

        public bool Valid => peer != null && community != null;

        public SimpleSnmp(string host, int port, string community, int timeout, int retry)
        {
            try { peer = (IPAddress)new IpAddress(host); } catch (Exception) { }
            this.community = community;
            this.port = port;
            this.timeout = timeout;
            this.retry = retry;
        }

        public Dictionary<Oid, AsnType> Get(SnmpVersion version, string[] oids)
        {
            if (!Valid) return null;
            var target = new UdpTarget(peer, port, timeout, retry);
            try
            {
                var pdu = new Pdu(PduType.Get);
                foreach (var oid in oids) pdu.VbList.Add(oid);
                var r = target.Request(pdu, new AgentParameters(new OctetString(community)) { Version = version }).Pdu;
                return r.ErrorStatus != 0 ? null : r.VbList.Where(v => v.Value.Type < 0x80).ToDictionary(v => v.Oid, v => v.Value);
            }
            catch (Exception) { return null; }
            finally { target.Close(); }
        }
    }
}
