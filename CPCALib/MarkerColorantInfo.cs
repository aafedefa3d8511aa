/*
 * Holds the three one-byte fields that Serializer.readListElement decodes for attribute 2157.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace CPCALib
{
    public class MarkerColorantInfo
    {
        public short color;
        public short linger;
        public short detectLevel;
        public MarkerColorantInfo()
        {
        }
        public object clone()
        {
            return this.MemberwiseClone();
        }
        public void DeSerialize(BinaryReader r)
        {
            // Each field takes one byte, turned into two hex digits and parsed back, so it lands
            // in 0..255; byte 0x1F gives 31.
            this.color = short.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(1)), System.Globalization.NumberStyles.HexNumber);
            this.linger = short.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(1)), System.Globalization.NumberStyles.HexNumber);
            this.detectLevel = short.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(1)), System.Globalization.NumberStyles.HexNumber);
        }
    }
}
