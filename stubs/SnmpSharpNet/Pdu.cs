// Replacement for the SnmpSharpNet library: PDUs, packets and agent parameters.
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace SnmpSharpNet
{
    /// <summary>
    /// Only Get, GetNext, Response and Report exist here; the library also has Set, GetBulk and
    /// trap types.
    /// </summary>
    public enum PduType : byte { Get = 0xa0, GetNext = 0xa1, Response = 0xa2, Report = 0xa8 }

    /// <summary>
    /// There is no Ver3 member here, unlike the library; version 3 requests go through
    /// SecureAgentParameters.
    /// </summary>
    public enum SnmpVersion { Ver1 = 0, Ver2 = 1 }

    public enum AuthenticationDigests { None, MD5, SHA1 }

    /// <summary>
    /// Only DES and AES128 are offered; the library also has AES192, AES256 and TripleDES.
    /// </summary>
    public enum PrivacyProtocols { None, DES, AES128 }

    [Flags]
    public enum MsgFlags : byte { None = 0, Authentication = 1, Privacy = 2, Reportable = 4 }

    public class Vb
    {
        public Oid Oid { get; }
        public AsnType Value { get; }
        internal Vb(Oid oid, AsnType value) { Oid = oid; Value = value; }
    }

    public class VbList : List<Vb>
    {
        public void Add(Oid oid) => Add(new Vb(oid, new Null()));
        public void Add(string oid) => Add(new Oid(oid));
    }

    public class Pdu : IEnumerable<Vb>
    {
        public PduType Type { get; }
        public int RequestId { get; set; } = Random.Shared.Next(1, 1 << 30);
        public int ErrorStatus { get; internal set; }
        public VbList VbList { get; } = new VbList();

        public Pdu(PduType type) { Type = type; }

        public IEnumerator<Vb> GetEnumerator() => VbList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Each binding is sent with a Null value whatever its Value holds, and error status and
        /// index are always 0, whereas the library encodes each binding's value.
        /// </summary>
        internal byte[] Encode() => Ber.Encode((byte)Type, Ber.Int(RequestId), Ber.Int(0), Ber.Int(0),
            Ber.Encode(0x30, VbList.Select(v => Ber.Encode(0x30, Ber.Oid(v.Oid), Ber.Encode(0x05))).ToArray()));

        internal static Pdu Decode(byte[] d, Tlv t)
        {
            int p = t.Off;
            var pdu = new Pdu((PduType)t.Tag) { RequestId = (int)Ber.Int(d, Ber.Read(d, ref p)) };
            pdu.ErrorStatus = (int)Ber.Int(d, Ber.Read(d, ref p));
            Ber.Read(d, ref p);
            var list = Ber.Read(d, ref p);
            for (p = list.Off; p < list.End;)
            {
                int q = Ber.Read(d, ref p).Off;
                var oid = Ber.ReadOid(d, Ber.Read(d, ref q));
                pdu.VbList.Add(new Vb(oid, Ber.Value(d, Ber.Read(d, ref q))));
            }
            return pdu;
        }
    }

    public abstract class SnmpPacket
    {
        public Pdu Pdu { get; internal set; }
    }

    public class SnmpV1Packet : SnmpPacket { }

    public class SnmpV2Packet : SnmpPacket { }

    public class SnmpV3Packet : SnmpPacket
    {
        public Pdu ScopedPdu => Pdu;
        public MsgFlags MsgFlags { get; internal set; }
    }

    public class AgentParameters
    {
        internal readonly OctetString Community;
        public SnmpVersion Version { get; set; } = SnmpVersion.Ver1;
        public AgentParameters(OctetString community) { Community = community; }
    }

    public class SecureAgentParameters
    {
        internal string SecurityName = "";
        internal AuthenticationDigests Authentication;
        internal PrivacyProtocols Privacy;
        internal byte[] AuthKey, PrivKey; // password-derived keys (Ku), localised per engine on use

        public void noAuthNoPriv(string securityName) => authPriv(securityName, AuthenticationDigests.None, null, PrivacyProtocols.None, null);

        public void authNoPriv(string securityName, AuthenticationDigests authentication, string authSecret) =>
            authPriv(securityName, authentication, authSecret, PrivacyProtocols.None, null);

        public void authPriv(string securityName, AuthenticationDigests authentication, string authSecret, PrivacyProtocols privacy, string privSecret)
        {
            SecurityName = securityName ?? "";
            Authentication = authentication;
            Privacy = authentication == AuthenticationDigests.None ? PrivacyProtocols.None : privacy;
            AuthKey = Authentication == AuthenticationDigests.None ? null : PasswordToKey(authSecret);
            PrivKey = Privacy == PrivacyProtocols.None ? null : PasswordToKey(privSecret);
        }

        internal byte[] Hash(byte[] data) => Authentication == AuthenticationDigests.MD5 ? MD5.HashData(data) : SHA1.HashData(data);

        internal byte[] Hmac(byte[] key, byte[] data) =>
            (Authentication == AuthenticationDigests.MD5 ? HMACMD5.HashData(key, data) : HMACSHA1.HashData(key, data))[..12];

        // RFC 3414 A.2: the password repeated over 1 MiB, hashed
        private byte[] PasswordToKey(string password)
        {
            var pw = Encoding.UTF8.GetBytes(password);
            var buf = new byte[1 << 20];
            for (int i = 0; i < buf.Length; i++) buf[i] = pw[i % pw.Length];
            return Hash(buf);
        }

        internal byte[] Localize(byte[] ku, byte[] engineId) => Hash(ku.Concat(engineId).Concat(ku).ToArray());
    }
}
