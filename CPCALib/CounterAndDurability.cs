/*
 * Holds a counter, its value at replacement, a durability and a unit, read as three four-byte
 * big-endian fields and one byte; Clone is a shallow copy, which is enough because every field is
 * a value type.
 */
using System;
using System.Globalization;
using System.IO;
namespace CPCALib
{
	public class CounterAndDurability
	{
		public long counterValue;
		public long counterValueOnReplacement;
		public long durability;
		public short unit;

		public CounterAndDurability()
		{

		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public void DeSerialize(BinaryReader r)
		{
			this.counterValue = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);
			this.counterValueOnReplacement = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);
			this.durability = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);
			this.unit = Int16.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(1)), NumberStyles.HexNumber);
		}
	}
}
