/*
 * Decodes a reply that lists several objects with their attributes. After the same 20-byte header
 * as OutParam, it reads a two-byte object count. It then decodes that many ObjAttribListInfo2
 * entries one after another from the shared reader, so each entry's length decides where the next
 * one starts. flagAdd must be set before DeSerialize, because it is handed to every entry. clone
 * copies the list entry by entry.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace CPCALib
{
    public class OutParamGet2
    {
        public byte[] parameterLength;
        public byte[] operationCode;
        public int status;
        int objLstCount;
        public int flagAdd;
        public ObjAttribListInfo2[] list = new ObjAttribListInfo2[0];
        public OutParamGet2()
        {
        }
        public object clone()
        {
            // The header byte arrays stay shared with the original; only list is rebuilt.
            OutParamGet2 _this = (OutParamGet2)this.MemberwiseClone();
            _this.list = new ObjAttribListInfo2[this.list.Length];
            for (int i = 0; i < this.list.Length; i++)
            {
                _this.list[i] = new ObjAttribListInfo2();
                _this.list[i] = (ObjAttribListInfo2)this.list[i].clone();
            }
            return _this;
        }
        public void DeSerialize(byte[] stream)
        {
            using (MemoryStream memoryStream = new MemoryStream(stream))
            {
                using (BinaryReader outputReader = new BinaryReader(memoryStream))
                {
                    outputReader.ReadBytes(3);
                    outputReader.ReadBytes(1);
                    operationCode = outputReader.ReadBytes(2);
                    outputReader.ReadBytes(2);
                    parameterLength = outputReader.ReadBytes(2);
                    outputReader.ReadBytes(8);
                    status = int.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    objLstCount = int.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    // A count of 0 leaves an empty array rather than null.
                    list = new ObjAttribListInfo2[objLstCount];
                    for (int i = 0; i < list.Length; i++)
                    {
                        list[i] = new ObjAttribListInfo2();
                        // Both branches give the child the same flagAdd value this object holds.
                        if (flagAdd == 1)
                        {
                            list[i].flagAdd = 1;
                        }
                        else
                        {
                            list[i].flagAdd = this.flagAdd;
                        }
                        list[i].serialDecode(outputReader);
                    }
                }
            }
        }
    }
}
