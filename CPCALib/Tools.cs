/*
 * Holds static range checks and a general copy helper. Each is* method throws an Exception with
 * "Illegal Number" when its argument falls outside an inclusive range, and otherwise returns
 * nothing. cloneAny copies null, boxed primitives, ICloneable objects and arrays. It turns any
 * failure into a generic "Internal Error" exception after writing the message to the console.
 */
using System;
using System.Runtime.CompilerServices;

namespace CPCALib
{
    public class Tools
    {
        public Tools()
        {
        }
        public static void isByte(short paramShort)
        {
            // Accepts -128..127, so isByte(128) throws.
            if (paramShort < -128 || paramShort > 127)
            {
                throw new Exception("Illegal Number");
            }
        }
        public static void isUbyte(short paramShort)
        {
            // Accepts 0..255, so isUbyte(255) passes and isUbyte(256) throws.
            if (paramShort < 0 || paramShort > 255)
            {
                throw new Exception("Illegal Number");
            }
        }
        public static void isShort(int paramInt)
        {
            // Accepts -32768..32767.
            if (paramInt < -32768 || paramInt > 32767)
            {
                throw new Exception("Illegal Number");
            }
        }
        public static void isUshort(int paramInt)
        {
            // Accepts 0..65535.
            if (paramInt < 0 || paramInt > 65535)
            {
                throw new Exception("Illegal Number");
            }
        }
        public static void isLong(long paramLong)
        {
            // Accepts only the 32-bit signed range -2147483648..2147483647 of its long argument.
            if (paramLong < -2147483648L || paramLong > 2147483647L)
            {
                throw new Exception("Illegal Number");
            }
        }
        public static void isUlong(long paramLong)
        {
            // Accepts 0..4294967295, the unsigned 32-bit range.
            if (paramLong < 0L || paramLong > 4294967295L)
            {
                throw new Exception("Illegal Number");
            }
        }
        public static object cloneAny(object paramObject)
        {
            // A null input is returned as null, so an absent list copies as null.
            if (paramObject == null)
            {
                return null;
            }
            try
            {
                // For a non-array, GetElementType returns null and IsAssignableFrom(null) is
                // false, so every ICloneable object, strings included, takes this branch. Arrays
                // take it too unless their element type is ICloneable, and Array.Clone then makes
                // a shallow copy, as with the short[] and long[] lists from Serializer.
                if (paramObject is ICloneable && !typeof(ICloneable).IsAssignableFrom(paramObject.GetType().GetElementType()))
                {
                    return ((ICloneable)paramObject).Clone();
                }
                // Boxed primitives are immutable, so returning the same reference is enough.
                if (paramObject is ushort || paramObject is uint || paramObject is ulong || paramObject is byte || paramObject is short || paramObject is int || paramObject is long || paramObject is sbyte || paramObject is string || paramObject is bool)
                {
                    return paramObject;
                }
                // Anything that reaches this point must be an array; any other object fails this
                // cast, and the catch below reports it as "Internal Error".
                int num = ((Array)paramObject).Length;
                Type elementType = paramObject.GetType().GetElementType();
                Type cloneableType = Type.GetType("System.ICloneable");
                Type stringType = Type.GetType("System.String");
                // Arrays whose element type is ICloneable are rebuilt element by element, with
                // each element cloned and null elements kept as null. A jagged array lands here
                // too, because arrays are ICloneable, so each inner array gets a shallow copy.
                if (cloneableType.IsAssignableFrom(elementType))
                {
                    object obj = Array.CreateInstance(elementType, new int[]
                    {
                        num
                    });
                    for (int i = 0; i < num; i++)
                    {
                        ICloneable element = (ICloneable)((Array)paramObject).GetValue(i);
                        element = (ICloneable)element?.Clone();
                        ((Array)obj).SetValue(element, i);
                    }
                    return obj;
                }
                if (elementType.IsPrimitive || stringType.IsAssignableFrom(elementType))
                {
                    Array array = Array.CreateInstance(elementType, new int[]
                    {
                        num
                    });
                    Array.Copy((Array)paramObject, 0, array, 0, num);
                    return array;
                }
                if (elementType.IsArray)
                {
                    Type elementType2 = elementType.GetElementType();
                    if (elementType2.IsArray)
                    {
                        throw new Exception("Internal Error");
                    }
                    if (cloneableType.IsAssignableFrom(elementType2))
                    {
                        object obj2 = Array.CreateInstance(elementType, new int[]
                        {
                            num
                        });
                        for (int j = 0; j < num; j++)
                        {
                            object value = ((Array)paramObject).GetValue(j);
                            int length = ((Array)value).Length;
                            object obj3 = Array.CreateInstance(elementType2, new int[]
                            {
                                length
                            });
                            for (int k = 0; k < length; k++)
                            {
                                ICloneable innerElement = (ICloneable)((Array)value).GetValue(k);
                                innerElement = (ICloneable)innerElement.Clone();
                                ((Array)obj3).SetValue(innerElement, k);
                            }
                            ((Array)obj2).SetValue(obj3, j);
                        }
                        return obj2;
                    }
                    if (elementType2.IsPrimitive || stringType.IsAssignableFrom(elementType2))
                    {
                        object obj4 = Array.CreateInstance(elementType, new int[]
                        {
                            num
                        });
                        for (int l = 0; l < num; l++)
                        {
                            object value2 = ((Array)paramObject).GetValue(l);
                            int length2 = ((Array)value2).Length;
                            object obj5 = Array.CreateInstance(elementType2, new int[]
                            {
                                length2
                            });
                            Array.Copy((Array)value2, 0, (Array)obj5, 0, length2);
                            ((Array)obj4).SetValue(obj5, l);
                        }
                        return obj4;
                    }
                }
                Console.WriteLine("cloneAny(): Unknown Object Type.");
                throw new Exception("Internal Error");
            }
            catch (Exception ex)
            {
                // Every exception, including those thrown above, is logged to the console and
                // replaced by a new "Internal Error" exception, so callers lose the original type
                // and stack.
                Console.WriteLine(ex.Message);
                throw new Exception("Internal Error");
            }
        }
    }
}
