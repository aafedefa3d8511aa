/*
 * Decodes a reply whose parameters are one block of text. DeSerialize walks a 20-byte header,
 * keeps the operation code and parameter-length bytes and parses the status. It then skips one
 * byte and reads parameter-length bytes as UTF-8 into reply.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace CPCALib
{
    public class OutParam
    {
        public string reply;
        public byte[] parameterLength;
        public byte[] operationCode;
        public byte[] objH;
        public byte[] wsize;
        int paramLength;
        public int status;
        public OutParam()
        {
        }
        public void DeSerialize(byte[] stream)
        {
            using (MemoryStream memoryStream = new MemoryStream(stream))
            {
                using (BinaryReader outputReader = new BinaryReader(memoryStream))
                {
                    // The widths skipped and read here (3, 1, 2, 2, 2, 8, 2) line up with the
                    // request header that InParamGetListElement.serialize writes.
                    outputReader.ReadBytes(3);
                    outputReader.ReadBytes(1);
                    operationCode = outputReader.ReadBytes(2);
                    outputReader.ReadBytes(2);
                    parameterLength = outputReader.ReadBytes(2);
                    outputReader.ReadBytes(8);
                    // Two bytes are parsed as hex, so 00 01 gives status 1. An exhausted stream
                    // yields an empty string, which int.Parse rejects.
                    status = int.Parse(ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    paramLength = int.Parse(ByteArrayToHexString(parameterLength), System.Globalization.NumberStyles.HexNumber);
                    outputReader.ReadByte();
                    // If fewer than paramLength bytes remain, ReadBytes returns only those left
                    // and the text is shorter.
                    reply = Encoding.UTF8.GetString(outputReader.ReadBytes(paramLength));
                }
            }
        }
        /// <summary>
        /// Writes two uppercase hex digits per byte, high nibble first: {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string ByteArrayToHexString(byte[] arr)
        {
            StringBuilder stringBuilder = new StringBuilder(arr.Length * 2);
            string text = "0123456789ABCDEF";
            foreach (byte value in arr)
            {
                stringBuilder.Append(text[value >> 4]);
                stringBuilder.Append(text[value & 15]);
            }
            return stringBuilder.ToString();
        }
    }
}
