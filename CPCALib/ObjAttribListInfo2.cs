/*
 * Decodes one object entry of a reply: a four-byte object handle, a two-byte count, then that many
 * AttribInfo2 entries read in sequence from the same reader. flagAdd must be set before
 * serialDecode, because it is copied onto each AttribInfo2 before that entry decodes.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace CPCALib
{
    public class ObjAttribListInfo2
    {
        public long ObjectH;
        public AttribInfo2[] list;
        private int AttrSize;
        private int objH;
        public int flagAdd;
        public ObjAttribListInfo2()
        {
            list = new AttribInfo2[0];
        }
        public object clone()
        {
            ObjAttribListInfo2 _this = (ObjAttribListInfo2)this.MemberwiseClone();
            // A new array is built and every entry is cloned, so the copy shares no AttribInfo2
            // with the original.
            _this.list = new AttribInfo2[list.Length];
            for (int i = 0; i < list.Length; i++)
            {
                _this.list[i] = (AttribInfo2)list[i].clone();
            }
            return _this;
        }
        public void serialDecode(BinaryReader stream)
        {
            // The handle is read big-endian through hex text: bytes 00 00 01 02 become "00000102",
            // which parses to 258.
            ObjectH = long.Parse(Cpca.ByteArrayToHexString(stream.ReadBytes(4)), System.Globalization.NumberStyles.HexNumber);
            AttrSize = int.Parse(Cpca.ByteArrayToHexString(stream.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
            list = new AttribInfo2[AttrSize];
            for (int i = 0; i < list.Length; i++)
            {
                if (flagAdd == 1)
                {
                    list[i] = new AttribInfo2();
                    list[i].flagAdd = 1;
                    list[i].serialDecode(stream);
                }
                else
                {
                    list[i] = new AttribInfo2();
                    list[i].serialDecode(stream);
                }
            }
        }
    }
}
