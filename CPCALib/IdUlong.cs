/*
 * Holds an ID and value pair read as two four-byte big-endian numbers, each parsed from hex text
 * into a long, so it is never negative.
 */
using System;
using System.Globalization;
using System.IO;
namespace CPCALib
{
	class IdUlong
	{

		public Int64 id;
		public Int64 value;

		public IdUlong()
		{
		}

		//Clone info
		public object clone()
		{
			return this.MemberwiseClone();
		}


		/*
			 * Deserialize byte Data
			 */
		public void DeSerialize(BinaryReader r)
		{
			this.id = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);
			this.value = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);


		}
	}
}
