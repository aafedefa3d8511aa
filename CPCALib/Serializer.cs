/*
 * Reads the element lists that follow a list-element reply header. readListElements reads a
 * two-byte count and then calls readListElement once per element. The attribute code alone decides
 * each element's width and type, so an unlisted code stops decoding with an exception. The read
 * helpers fill part of an existing array in place. ByteArrayToHexString produces the hex text that
 * the numeric fields are parsed from.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace CPCALib
{
    class Serializer
    {
        public Serializer()
        {
        }
        public static object readListElement(BinaryReader outputReader, int attribute)
        {
            // Each group of codes below fixes how many bytes one element takes and what type it is
            // returned as.
            switch (attribute)
            {
                case 89:
                case 91:
                case 129:
                case 160:
                case 363:
                case 1089:
                case 2031:
                case 2228:
                case 2364:
                case 2424:
                case 2466:
                case 2469:
                case 2470:
                case 3144:
                case 4140:
                case 10422:
                case 11620:
                case 11622:
                    // One byte is widened to short, giving the range 0..255.
                    return (short)outputReader.ReadByte();
                case 76:
                case 130:
                case 132:
                case 147:
                case 165:
                case 166:
                case 167:
                case 181:
                case 185:
                case 186:
                case 187:
                case 190:
                case 194:
                case 198:
                case 231:
                case 255:
                case 262:
                case 1047:
                case 1081:
                case 2018:
                case 2027:
                case 2345:
                case 10644:
                case 11508:
                case 12008:
                    // Four bytes are read big-endian through hex text: 00 00 01 00 gives 256, and
                    // the largest value is 4294967295.
                    return long.Parse(ByteArrayToHexString(outputReader.ReadBytes(4)), System.Globalization.NumberStyles.HexNumber);
                case 241:
                case 242: {
                        // Structured elements decode themselves from the same reader, which leaves
                        // it at the start of the next element.
                        ComponentPart componentPart = new ComponentPart();
                        componentPart.DeSerialize(outputReader);
                        return componentPart;
                    }
                case 1088: {
                        IdUlong idUlong = new IdUlong();
                        idUlong.DeSerialize(outputReader);
                        return idUlong;
                    }
                case 2157: {
                        MarkerColorantInfo markerColorantInfo = new MarkerColorantInfo();
                        markerColorantInfo.DeSerialize(outputReader);
                        return markerColorantInfo;
                    }
                // A code not listed here throws, leaving the reader partway through the reply.
                default:
                    throw new Exception("Internal Error");
            }
        }
        public static object readListElements(BinaryReader outputReader, int attribute)
        {
            // The count is two big-endian bytes, so it ranges over 0..65535.
            int num = ushort.Parse(ByteArrayToHexString(outputReader.ReadBytes(2)), System.Globalization.NumberStyles.HexNumber);
            // Zero elements give null, not an empty array, so callers must check for null.
            if (num == 0)
            {
                return null;
            }
            // The first element is read alone so that its runtime type can set the array type. For
            // example, count 00 03 with attribute 89 and bytes 05 07 09 first yields a short, and
            // short[3] then becomes {5, 7, 9}.
            object obj = readListElement(outputReader, attribute);
            if (!(obj is ushort) && !(obj is uint) && !(obj is ulong) && !(obj is byte) && !(obj is sbyte) && !(obj is string) && !(obj is bool))
            {
                // Array.CreateInstance uses the first element's exact type, which readListElement
                // returns for every element of the same attribute.
                object obj2 = Array.CreateInstance(obj.GetType(), num);
                ((Array)obj2).SetValue(obj, 0);
                for (int i = 1; i < num; i++)
                {
                    ((Array)obj2).SetValue(readListElement(outputReader, attribute), i);
                }
                return obj2;
            }
            if (obj is long)
            {
                long[] array = new long[num];
                array[0] = (long)obj;
                if (array.Length > 1)
                {
                    readULong(outputReader, array, 1, array.Length - 1);
                }
                return array;
            }
            if (obj is int)
            {
                int[] array2 = new int[num];
                array2[0] = (int)obj;
                if (array2.Length > 1)
                {
                    readUShort(outputReader, array2, 1, array2.Length - 1);
                }
                return array2;
            }
            if (!(obj is short))
            {
                throw new Exception("Internal Error");
            }
            short[] array3 = new short[num];
            array3[0] = (short)obj;
            if (array3.Length > 1)
            {
                readUByte(outputReader, array3, 1, array3.Length - 1);
            }
            return array3;
        }
        /// <summary>
        /// Fills values[start] through values[start + count - 1] using BinaryReader.ReadUInt16,
        /// which reads little-endian; each int holds 0..65535.
        /// </summary>
        public static void readUShort(BinaryReader reader, int[] values, int start, int count)
        {
            for (int i = start; i < start + count; i++)
            {
                values[i] = reader.ReadUInt16();
            }
        }
        /// <summary>
        /// Follows the same pattern with ReadUInt64, reading eight little-endian bytes. The
        /// unchecked cast to long turns values above long.MaxValue negative.
        /// </summary>
        public static void readULong(BinaryReader reader, long[] values, int start, int count)
        {
            for (int i = start; i < start + count; i++)
            {
                values[i] = (long)reader.ReadUInt64();
            }
        }
        /// <summary>
        /// Follows the same pattern, reading one byte per slot.
        /// </summary>
        public static void readUByte(BinaryReader reader, short[] values, int start, int count)
        {
            for (int i = start; i < start + count; i++)
            {
                values[i] = reader.ReadByte();
            }
        }
        /// <summary>
        /// Uses the same mapping as OutParam.ByteArrayToHexString: two uppercase digits per byte,
        /// high nibble first.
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
