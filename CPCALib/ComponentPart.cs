/*
 * Holds one component part record and rebuilds it from a stream in wire order: key, part ID,
 * replacement date, total counter, then a one-byte count and that many counter and durability
 * entries. Clone gives the copy its own entry array with each entry cloned.
 */
using System;
using System.Globalization;
using System.IO;
namespace CPCALib
{
	public class ComponentPart
	{


		public int key;
		public long partId;
		public Date replacementDate;
		public long totalCounterValueOnReplacement;
		public CounterAndDurability[] counterAndDurabilityList;

		public ComponentPart()
		{
			this.replacementDate = new Date();

			this.counterAndDurabilityList = new CounterAndDurability[0];

		}

		public object Clone()
		{
			ComponentPart Work = (ComponentPart)this.MemberwiseClone();
			Work.counterAndDurabilityList = new CounterAndDurability[this.counterAndDurabilityList.Length];
			for (int i = 0; i < this.counterAndDurabilityList.Length; i++)
			{
				Work.counterAndDurabilityList[i] = (CounterAndDurability)this.counterAndDurabilityList[i].Clone();
			}
			return Work;
		}

		/// <summary>
		/// Each multi-byte field is parsed from its hex text, so bytes 00 00 01 00 become 256; the
		/// replacement date consumes four bytes.
		/// </summary>
		public void DeSerialize(BinaryReader r)
		{
			//key						
			this.key = Int32.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(2)), NumberStyles.HexNumber);
			//partId
			this.partId = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);
			//replacementDate						
			this.replacementDate = new Date();
			this.replacementDate.Deserialize(r);
			//totalCounterValueOnReplacement											
			this.totalCounterValueOnReplacement = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);
			//counterAndDurabilityList
			short cadLen = Int16.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(1)), NumberStyles.HexNumber);
			this.counterAndDurabilityList = new CounterAndDurability[cadLen];
			for (int i = 0; i < cadLen; i++)
			{
				this.counterAndDurabilityList[i] = new CounterAndDurability();
				this.counterAndDurabilityList[i].DeSerialize(r);
			}

		}
	}
}
