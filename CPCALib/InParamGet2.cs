/*
 * Builds a get request for lists of object and attribute IDs. serialize writes a fixed header, a
 * parameter length computed from the lists, an option block set by setNone, setUserId or
 * setCodeSet, then a two-byte count and four bytes per object and a two-byte count and two bytes
 * per attribute, all big-endian. Clone copies both arrays and passes the option data to
 * Tools.cloneAny.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
namespace CPCALib
{
	/** Query and Response commands are created. 
	*/
	internal class InParamGet2 : ICloneable
	{

		byte[] seperationSize = HexUtil.ToBytes("0x0200");
		short optionType;
		short optionSize;
		object optionData;

		int objLen;

		int attrLen;

		byte[] headerId = HexUtil.ToBytes("0xCDCA"); //2
		byte[] version = HexUtil.ToBytes("0x10"); //1
		byte[] reqRep = HexUtil.ToBytes("0x04"); //1
		byte[] paraLen = HexUtil.ToBytes("0x000E");
		byte[] blockNo = HexUtil.ToBytes("0x0000");
		byte[] userId = HexUtil.ToBytes("0x00000000");
		byte[] pass = HexUtil.ToBytes("0x00000000");
		byte[] status = HexUtil.ToBytes("0x0000");
		byte[] operationCode = HexUtil.ToBytes("0x0066");
		public long[] objectList;

		public int[] attributeList;

		//create an default instance and assign default values to its fields.
		public InParamGet2()
		{
			objectList = new long[0];
			attributeList = new int[0];
		}


		public object Clone()
		{
			InParamGet2 In = (InParamGet2)this.MemberwiseClone();
			In.optionData = Tools.cloneAny(optionData);
			In.objectList = new Int64[this.objectList.Length];
			Array.Copy(objectList, 0, In.objectList, 0, objectList.Length);
			In.attributeList = new int[this.attributeList.Length];
			Array.Copy(attributeList, 0, In.attributeList, 0, attributeList.Length);
			return In;
		}

		public byte[] serialize()
		{
			int intValue;
			byte[] byteValue;
			short shortInt;
			byte[] attrBytes;
			using (var mem = new MemoryStream())
			{
				using (var bw = new BinaryWriter(mem))
				{
					bw.Write(headerId);
					bw.Write(version);
					bw.Write(reqRep);
					bw.Write(operationCode);
					bw.Write(blockNo);
					// Parameter length is 8 plus the option size plus 4 per object and 2 per
					// attribute; with no option, one object and one attribute that is 14, written
					// as 00 0E.
					bw.Write(HexUtil.ToBytes((8 + optionSize + 4 * objectList.Length + 2 * attributeList.Length).ToString("X4")));
					bw.Write(userId);
					bw.Write(pass);
					bw.Write(status);

					bw.Write(seperationSize);
					// Type and size are each written as one byte by way of two hex digits.
					bw.Write(HexUtil.ToBytes(optionType.ToString("X2")));
					bw.Write(HexUtil.ToBytes(optionSize.ToString("X2")));
					if (optionSize != 0)
					{
						switch (optionType)
						{
							// Types 1 and 2 expect optionData to hold a long and write four bytes;
							// type 4 expects an int and writes two bytes; any other type with a
							// non-zero size throws.
							case 1:
							case 2:
								bw.Write(HexUtil.ToBytes(((long)optionData).ToString("X8")));
								break;
							case 4:
								bw.Write(HexUtil.ToBytes(((int)optionData).ToString("X4")));
								break;
							case 3:
							default: throw new Exception("unknown optionType");
						}
					}

					this.objLen = this.objectList.Length;
					bw.Write(HexUtil.ToBytes(objLen.ToString("X4")));
					foreach (Int64 obj in objectList)
					{
						// Each object ID is cut to 32 bits, reversed from host order (big-endian
						// on little-endian hosts) and passed through hex text; 101 becomes 00 00
						// 00 65.
						intValue = (int)obj;
						byteValue = BitConverter.GetBytes(intValue);
						Array.Reverse(byteValue);
						bw.Write(HexUtil.ToBytes(Cpca.ByteArrayToHexString(byteValue)));

					}

					this.attrLen = this.attributeList.Length;
					bw.Write(HexUtil.ToBytes(attrLen.ToString("X4")));
					foreach (int attr in attributeList)
					{
						// Attribute IDs are cut to 16 bits the same way; 1071 becomes 04 2F.
						shortInt = (short)attr;
						attrBytes = BitConverter.GetBytes(shortInt);
						Array.Reverse(attrBytes);
						bw.Write(HexUtil.ToBytes(Cpca.ByteArrayToHexString(attrBytes)));

					}
				}
				return mem.ToArray();
			}
		}




		public byte[] LongArr2Bytes(Int64[] arr)
		{
			var bytes = new byte[arr.Length * 8];
			int pos = 0;


			foreach (Int64 item in arr)
			{
				var itemBytes = BitConverter.GetBytes(item);
				itemBytes.CopyTo(bytes, pos);
				pos += 8;
			}

			return bytes;

		}

		public byte[] IntArr2Bytes(int[] arr)
		{
			var bytes = new byte[arr.Length * 4];
			int pos = 0;


			foreach (int item in arr)
			{
				var itemBytes = BitConverter.GetBytes(item);
				itemBytes.CopyTo(bytes, pos);
				pos += 4;
			}

			return bytes;

		}





		public void setUserId(long paramLong)
		{
			this.optionType = 0x02;
			this.optionSize = 0x04;
			this.optionData = paramLong;
		}

		public void setCodeSet(int paramInt)
		{
			this.optionType = 0x04;
			this.optionSize = 0x02;
			this.optionData = paramInt;
		}

		public void setNone()
		{
			this.optionType = 0x00;
			this.optionSize = 0x00;
			this.optionData = null;
		}

	}
}
