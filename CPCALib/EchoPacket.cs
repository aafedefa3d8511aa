/*
 * Builds an echo request datagram: fixed header bytes, the caller-set opcode and parameter length,
 * zeroed block, user, password and status fields, then the message.
 */
using System.IO;
using System.Linq;
namespace CPCALib
{
	internal class EchoPacket
	{
		byte[] headerId = HexUtil.ToBytes("0xCDCA"); //2
		byte[] version = HexUtil.ToBytes("0x10"); //1
		byte[] reqRep = HexUtil.ToBytes("0x04"); //1

		public byte[] optcode;

		byte[] blockNo = HexUtil.ToBytes("0x0000");
		public byte[] paralen;
		byte[] userId = HexUtil.ToBytes("0x00000000");
		byte[] pass = HexUtil.ToBytes("0x00000000");
		byte[] status = HexUtil.ToBytes("0x0000");
		public string echomsg;

		public EchoPacket()
		{
		}

		public byte[] Serialize()
		{
			using (var mem = new MemoryStream())
			{
				using (var bw = new BinaryWriter(mem))
				{
					bw.Write(headerId);
					bw.Write(version);
					bw.Write(reqRep);

					bw.Write(optcode);

					bw.Write(blockNo);
					bw.Write(paralen);
					bw.Write(userId);
					bw.Write(pass);
					bw.Write(status);
					// BinaryWriter.Write(string) puts a 7-bit encoded length before the UTF-8
					// bytes, so the message goes out with that length prefix.
					bw.Write(echomsg);
				}
				return mem.ToArray();
			}
		}
	}
}
