/*
 * Decodes a list-element reply whose fields echo the ones InParamGetListElement sends. After the
 * 20-byte header it reads continuation, a one-byte flag, the object handle, the attribute code,
 * total and start. It then passes the attribute to Serializer.readListElements, which picks the
 * element format from it, so attribute must be read before the list. Clone copies list through
 * Tools.cloneAny.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace CPCALib
{
    public class OutParamGetListElement
    {
        public int continuation;
        public bool flag;
        public long Object;
        public int attribute;
        public int total;
        public int start;
        public object list;
        public int status;
        byte[] parameterLength;
        public string operationCode;
        byte[] lis;
        public OutParamGetListElement()
        {
            // list stays null until DeSerialize runs, and also afterwards when the reply holds
            // zero elements.
            this.flag = false;
            this.list = null;
        }
        public object Clone()
        {
            OutParamGetListElement _this = (OutParamGetListElement)this.MemberwiseClone();
            _this.list = Tools.cloneAny(list);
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
                    // Unlike OutParam, the operation code is kept as hex text; for example, bytes
                    // 00 67 give "0067".
                    operationCode = Cpca.ByteArrayToHexString(outputReader.ReadBytes(2));
                    outputReader.ReadBytes(2);
                    parameterLength = outputReader.ReadBytes(2);
                    outputReader.ReadBytes(8);
                    status = int.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    continuation = int.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    // ReadBoolean consumes one byte, and any nonzero value reads as true.
                    flag = outputReader.ReadBoolean();
                    // Four bytes are parsed as unsigned hex, so the handle fits in the long as
                    // 0..4294967295.
                    Object = long.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(4)), System.Globalization.NumberStyles.HexNumber);
                    attribute = int.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    total = int.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    start = int.Parse(Cpca.ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
                    list = Serializer.readListElements(outputReader, attribute);
                }
            }
        }
    }
}
