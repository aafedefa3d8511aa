/*
 * Converts hex text, with or without a 0x prefix, into bytes, two characters per byte, through a
 * lookup table that accepts either letter case.
 */
using System;
using System.Collections.Generic;

namespace CPCALib
{
	public static class HexUtil
	{
		static readonly Dictionary<char, byte> hexmap = new Dictionary<char, byte>{
		{'a', 0xa},{'b', 0xb}, {'c', 0xc}, {'d', 0xd},
			{'e', 0xe}, {'f', 0xf}, {'A', 0xA}, {'B', 0xB},
			{'C', 0xC}, {'D', 0xD}, {'E', 0xE}, {'F', 0xF},
			{'0', 0x0}, {'1', 0x1}, {'2', 0x2}, {'3', 0x3},
			{'4', 0x4}, {'5', 0x5}, {'6', 0x6}, {'7', 0x7},
			{'8', 0x8}, {'9', 0x9}
	};
		public static byte[] ToBytes(this string hex)
		{
			if (string.IsNullOrWhiteSpace(hex))
			{
				throw new ArgumentException("Hex cannot be null/empty/whitspace");
			}
			// The length check counts the prefix too, so "0x123" is rejected as odd before the
			// prefix is stripped.
			if (hex.Length % 2 != 0)
			{
				throw new FormatException("Hex must have an even number of characters: " + hex);
			}

			var hasHexPrefix = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
			if (hasHexPrefix && hex.Length == 2)
			{
				throw new ArgumentException("There are no characters in the hex string");
			}
			var index = hasHexPrefix ? 2 : 0;
			var bytes = new byte[(hex.Length - index) / 2];


			try
			{
				for (int i = 0, j = index; j < hex.Length; i++, j += 2)
				{
					char high = hex[j], low = hex[j + 1];
					// A character missing from the table throws KeyNotFoundException, rethrown as
					// FormatException; "0x0A1F" gives bytes 0A and 1F.
					bytes[i] = (byte)((hexmap[high] << 4) | hexmap[low]);
				}
				return bytes;
			}
			catch (KeyNotFoundException)
			{
				throw new FormatException("Hex string has non-hex character");
			}

		}
	}
}
