// Replacement for the SnmpSharpNet library: SMI value types and BER encoding/decoding.
using System.Net;
using System.Text;

namespace SnmpSharpNet
{
    /// <summary>
    /// Only SMI_COUNTER32 is defined here, out of the library's many tag, error and OID constants.
    /// </summary>
    public static class SnmpConstants
    {
        public const byte SMI_COUNTER32 = 0x41;

        public static string GetTypeName(byte type)
        {
            switch (type)
            {
                case 0x02: return "Integer32";
                case 0x04: return "OctetString";
                case 0x05: return "Null";
                case 0x06: return "ObjectId";
                case 0x40: return "IPAddress";
                case 0x41: return "Counter32";
                case 0x42: return "Gauge32";
                case 0x43: return "TimeTicks";
                case 0x46: return "Counter64";
                case 0x80: return "noSuchObject";
                case 0x81: return "noSuchInstance";
                case 0x82: return "endOfMibView";
                default: return "Unknown";
            }
        }
    }

    public abstract class AsnType
    {
        public byte Type { get; protected set; }
    }

    public class Integer32 : AsnType
    {
        private readonly int value;
        /// <summary>
        /// The constructor is internal here, so code outside the assembly cannot build an Integer32
        /// from an int as it can with the library.
        /// </summary>
        internal Integer32(int value) { Type = 0x02; this.value = value; }
        public override string ToString() => value.ToString();
    }

    // Counter32 (0x41), Gauge32 (0x42) and TimeTicks (0x43)
    public class UInteger32 : AsnType
    {
        private readonly uint value;
        /// <summary>
        /// Counter32, Gauge32 and TimeTicks share this one class and are told apart only by Type,
        /// whereas the library gives each its own class.
        /// </summary>
        internal UInteger32(byte type, uint value) { Type = type; this.value = value; }
        public override string ToString()
        {
            if (Type != 0x43) return value.ToString();
            var t = TimeSpan.FromMilliseconds(value * 10.0);
            return $"{t.Days}d {t.Hours}h {t.Minutes}m {t.Seconds}s {t.Milliseconds}ms";
        }
    }

    public class Counter64 : AsnType
    {
        private readonly ulong value;
        internal Counter64(ulong value) { Type = 0x46; this.value = value; }
        public override string ToString() => value.ToString();
    }

    // Null (0x05) and the v2 exceptions noSuchObject (0x80), noSuchInstance (0x81), endOfMibView (0x82)
    public class Null : AsnType
    {
        /// <summary>
        /// The v2 exception tags decode to this class with the tag kept in Type, where the library
        /// has separate NoSuchObject, NoSuchInstance and EndOfMibView types.
        /// </summary>
        internal Null(byte type = 0x05) { Type = type; }
        public override string ToString() => Type switch
        {
            0x80 => "SNMP No-Such-Object",
            0x81 => "SNMP No-Such-Instance",
            0x82 => "SNMP End-of-MIB-View",
            _ => "Null"
        };
    }

    public class OctetString : AsnType
    {
        internal readonly byte[] Data;
        internal OctetString(byte[] data) { Type = 0x04; Data = data; }
        public OctetString(string value) : this(Encoding.UTF8.GetBytes(value ?? "")) { }

        public override string ToString()
        {
            int n = Data.Length > 0 && Data[^1] == 0 ? Data.Length - 1 : Data.Length;
            for (int i = 0; i < n; i++)
                if ((Data[i] < 0x20 || Data[i] > 0x7e) && Data[i] != '\r' && Data[i] != '\n' && Data[i] != '\t')
                    return BitConverter.ToString(Data).Replace('-', ' ');
            return Encoding.ASCII.GetString(Data, 0, n);
        }

        public string ToMACAddressString() =>
            string.Join(".", Data.Chunk(2).Select(Convert.ToHexString));
    }

    public class IpAddress : AsnType
    {
        private readonly IPAddress address;
        internal IpAddress(byte[] data) { Type = 0x40; address = new IPAddress(data); }

        public IpAddress(string host)
        {
            Type = 0x40;
            if (!IPAddress.TryParse(host, out address))
                address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }

        public static explicit operator IPAddress(IpAddress ip) => ip.address;
        public override string ToString() => address.ToString();
    }

    public class Oid : AsnType
    {
        internal readonly uint[] Ids;
        /// <summary>
        /// Internal here, so an Oid cannot be built from a uint array outside the assembly as the
        /// library allows.
        /// </summary>
        internal Oid(uint[] ids) { Type = 0x06; Ids = ids; }
        public Oid(string oid) : this(oid.Trim().Trim('.').Split('.', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray()) { }

        public Oid Clone() => new Oid((uint[])Ids.Clone());
        public bool IsRootOf(Oid leaf) => leaf != null && leaf.Ids.Length >= Ids.Length && Ids.SequenceEqual(leaf.Ids.Take(Ids.Length));
        public override string ToString() => string.Join(".", Ids);
    }

    // A decoded TLV: tag, and offset and length of its contents in the buffer
    internal readonly record struct Tlv(byte Tag, int Off, int Len)
    {
        public int End => Off + Len;
    }

    internal static class Ber
    {
        public static byte[] Encode(byte tag, params byte[][] parts)
        {
            int len = parts.Sum(p => p.Length);
            var head = new List<byte> { tag };
            if (len < 0x80) head.Add((byte)len);
            else
            {
                var l = BitConverter.GetBytes(len).Reverse().SkipWhile(b => b == 0).ToArray();
                head.Add((byte)(0x80 | l.Length));
                head.AddRange(l);
            }
            return head.Concat(parts.SelectMany(p => p)).ToArray();
        }

        public static byte[] Int(long v)
        {
            var b = BitConverter.GetBytes(v).Reverse().ToArray();
            int i = 0;
            while (i < 7 && ((b[i] == 0 && b[i + 1] < 0x80) || (b[i] == 0xff && b[i + 1] >= 0x80))) i++;
            return Encode(0x02, b[i..]);
        }

        public static byte[] Str(byte[] b) => Encode(0x04, b);

        public static byte[] Oid(Oid oid)
        {
            var ids = oid.Ids.Length >= 2 ? oid.Ids : new uint[2];
            var body = new List<byte>();
            foreach (var id in ids.Skip(2).Prepend(ids[0] * 40 + ids[1]))
            {
                var sub = new List<byte> { (byte)(id & 0x7f) };
                for (uint v = id >> 7; v > 0; v >>= 7) sub.Insert(0, (byte)(0x80 | (v & 0x7f)));
                body.AddRange(sub);
            }
            return Encode(0x06, body.ToArray());
        }

        public static Tlv Read(byte[] d, ref int p)
        {
            byte tag = d[p++];
            int len = d[p++];
            if (len > 0x80)
            {
                int n = len & 0x7f;
                len = 0;
                while (n-- > 0) len = len << 8 | d[p++];
            }
            var t = new Tlv(tag, p, len);
            p += len;
            return t;
        }

        public static long Int(byte[] d, Tlv t, bool signed = true)
        {
            long v = signed && t.Len > 0 && d[t.Off] >= 0x80 ? -1 : 0;
            for (int i = t.Off; i < t.End; i++) v = v << 8 | d[i];
            return v;
        }

        public static byte[] Bytes(byte[] d, Tlv t) => d[t.Off..t.End];

        public static Oid ReadOid(byte[] d, Tlv t)
        {
            var ids = new List<uint>();
            uint v = 0;
            for (int i = t.Off; i < t.End; i++)
            {
                v = v << 7 | (uint)(d[i] & 0x7f);
                if (d[i] >= 0x80) continue;
                if (ids.Count == 0) ids.AddRange(v < 80 ? new[] { v / 40, v % 40 } : new uint[] { 2, v - 80 });
                else ids.Add(v);
                v = 0;
            }
            return new Oid(ids.ToArray());
        }

        public static AsnType Value(byte[] d, Tlv t) => t.Tag switch
        {
            0x02 => new Integer32((int)Int(d, t)),
            0x04 => new OctetString(Bytes(d, t)),
            0x06 => ReadOid(d, t),
            0x40 => new IpAddress(Bytes(d, t)),
            0x41 or 0x42 or 0x43 => new UInteger32(t.Tag, (uint)Int(d, t, false)),
            0x46 => new Counter64((ulong)Int(d, t, false)),
            _ => new Null(t.Tag)
        };
    }
}
