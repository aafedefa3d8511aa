/*
 * Reads one attribute record from a reply stream: two ID bytes, two length bytes, a code whose
 * width depends on flagAdd, then that many value bytes, kept as a byte array.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace CPCALib
{
	public class AttribInfo2
	{
		public int attribute;
		public int count;
		public object value;
		public string code;
		public int flagAdd;
		private byte[] dataSize;
		private byte[] attrID;

		public AttribInfo2()
		{
		}

		public object clone()
		{
			AttribInfo2 attribInfo = (AttribInfo2)MemberwiseClone();
			attribInfo.value = Tools.cloneAny(value);
			return attribInfo;
		}

		public void serialDecode(BinaryReader stream)
		{
			this.attrID = stream.ReadBytes(2);
			this.dataSize = stream.ReadBytes(2);
			// The length bytes are turned into hex text and parsed, so 01 0A gives 266 value
			// bytes.
			this.attribute = int.Parse(ByteArrayToHexString(dataSize), NumberStyles.HexNumber);

			// flagAdd must be set before this call; 1 reads a one-byte code and no count byte, any
			// other value reads a two-byte code and a count byte.
			if (this.flagAdd == 1)
			{
				this.code = ByteArrayToHexString(stream.ReadBytes(1));
			}
			else
			{

				this.code = ByteArrayToHexString(stream.ReadBytes(2));
				this.count = stream.ReadByte();

			}
			try
			{
				this.value = stream.ReadBytes(this.attribute);
				if (this.value == null)
				{

					throw new Exception("Internal Error");
				}
			}
			catch (Exception)
			{
				throw new Exception("Internal Error");
			}
		}

		public static string ByteArrayToHexString(byte[] arr)
		{
			var sb = new StringBuilder(arr.Length * 2);
			var hex = "0123456789ABCDEF";
			foreach (var b in arr)
			{
				sb.Append(hex[b >> 4]);
				sb.Append(hex[b & 0xF]);
			}
			return sb.ToString();
		}
	}
}
