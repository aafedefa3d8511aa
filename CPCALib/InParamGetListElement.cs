/*
 * Builds the request byte array that asks for the elements of one attribute of an object. The
 * fixed header values are byte arrays, each converted once by HexUtil.ToBytes. The caller sets
 * continuation, mode, Object, attribute and start, picks the option with setUserId, setCodeSet or
 * setNone, and then calls serialize. The option setter also decides the length field, so it must
 * run before serialize.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace CPCALib
{
    class InParamGetListElement
    {
        byte[] seperationSize = HexUtil.ToBytes("0x0200");
        byte[] headerId = HexUtil.ToBytes("0xCDCA");
        byte[] version = HexUtil.ToBytes("0x10");
        byte[] reqRep = HexUtil.ToBytes("0x04");
        byte[] paraLen = HexUtil.ToBytes("0x000F");
        byte[] blockNo = HexUtil.ToBytes("0x0000");
        byte[] userId = HexUtil.ToBytes("0x00000000");
        byte[] pass = HexUtil.ToBytes("0x00000000");
        byte[] status = HexUtil.ToBytes("0x0000");
        byte[] operationCode = HexUtil.ToBytes("0x0067");
        public int continuation;
        public short mode;
        /// <summary>
        /// These three are set together, and only by the three setters. Left at their defaults they
        /// match setNone.
        /// </summary>
        short optionType;
        short optionSize;
        object optionData;
        public long Object;
        public int attribute;
        public int start;
        public InParamGetListElement()
        {
        }
        public object Clone()
        {
            // MemberwiseClone shares the header byte arrays, which are never written after
            // construction, so only optionData gets its own copy through Tools.cloneAny.
            InParamGetListElement _this = (InParamGetListElement)this.MemberwiseClone();
            _this.optionData = Tools.cloneAny(optionData);
            return _this;
        }
        public byte[] serialize()
        {
            byte[] arrayOfByte;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter outputStream = new BinaryWriter(memoryStream))
                {
                    // The header field widths in order are 2, 1, 1, 2 (operation code), 2, 2
                    // (length), 4, 4 and 2 (status). The reply readers skip and read the same
                    // widths at the same offsets.
                    outputStream.Write(headerId);
                    outputStream.Write(version);
                    outputStream.Write(reqRep);
                    outputStream.Write(operationCode);
                    outputStream.Write(blockNo);
                    // The length is 15 plus optionSize, written as four hex digits: setUserId
                    // gives 19 ("0013"), setCodeSet gives 17 ("0011") and setNone gives 15
                    // ("000F").
                    outputStream.Write(HexUtil.ToBytes((15 + optionSize).ToString("X4")));
                    outputStream.Write(userId);
                    outputStream.Write(pass);
                    outputStream.Write(status);
                    outputStream.Write(HexUtil.ToBytes(continuation.ToString("X4")));
                    outputStream.Write(seperationSize);
                    outputStream.Write(HexUtil.ToBytes(mode.ToString("X2")));
                    outputStream.Write(HexUtil.ToBytes(optionType.ToString("X2")));
                    outputStream.Write(HexUtil.ToBytes(optionSize.ToString("X2")));
                    // The option value is written only when optionSize is nonzero. Types 1 and 2
                    // unbox a long and write it as eight hex digits, type 4 unboxes an int and
                    // writes it as four, and any other type throws.
                    if (optionSize != 0)
                    {
                        switch (optionType)
                        {
                            case 1:
                            case 2:
                                outputStream.Write(HexUtil.ToBytes(((long)optionData).ToString("X8")));
                                break;
                            case 4:
                                outputStream.Write(HexUtil.ToBytes(((int)optionData).ToString("X4")));
                                break;
                            case 3:
                                throw new Exception("unknown optionType");
                            default: throw new Exception("unknown optionType");
                        }
                    }
                    // Object is written as eight hex digits, attribute and start as four each,
                    // after the option if there is one.
                    outputStream.Write(HexUtil.ToBytes(Object.ToString("X8")));
                    outputStream.Write(HexUtil.ToBytes(attribute.ToString("X4")));
                    outputStream.Write(HexUtil.ToBytes(start.ToString("X4")));
                }
                // This runs after the BinaryWriter is disposed, which flushes it;
                // MemoryStream.ToArray still works on the closed stream.
                arrayOfByte = memoryStream.ToArray();
            }
            return arrayOfByte;
        }
        public void setUserId(long paramLong)
        {
            optionType = 2;
            optionSize = 4;
            optionData = paramLong;
        }
        public void setCodeSet(int paramInt)
        {
            optionType = 4;
            optionSize = 2;
            optionData = paramInt;
        }
        public void setNone()
        {
            optionType = 0;
            optionSize = 0;
            optionData = null;
        }
    }
}
