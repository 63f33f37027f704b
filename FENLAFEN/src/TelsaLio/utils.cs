/*
 * Converts between byte arrays and hex strings without separators, and copies slices out of
 * arrays.
 */
namespace TelsaLio
{
	using System;

	public class utils
	{
		public static string ByteArrayToHexString(byte[] data)
		{
			return BitConverter.ToString(data).Replace("-", "");
		}

		public static byte[] HexStringToByteArray(string hex)
		{
			byte[] ba = null;
			// An odd length gets a leading zero, so "ABC" becomes {0x0A, 0xBC}. An empty string
			// returns null, and a pair that fails to parse becomes 0.
			if (hex.Length % 2 == 1)
			{
				hex = '0' + hex;
			}
			if (hex.Length > 0)
			{
				ba = new byte[hex.Length / 2];
			}
			for (int i = 0; i < hex.Length; i += 2)
			{
				string pair = hex.Substring(i, 2);
				try
				{
					ba[i / 2] = byte.Parse(pair, System.Globalization.NumberStyles.HexNumber);
				}
				catch
				{
					ba[i / 2] = 0;
				}
			}
			return ba;
		}
		public static T[] SubArray<T>(T[] Source, int index, int length = -1)
		{
			// Returns null for a null source or an index at or past the end. A length of -1 takes
			// the rest, so index 2 of 5 elements copies 3.
			if (Source != null && Source.Length > index)
			{
				if (length == -1)
					length = Source.Length - index;

				T[] dest = new T[length];
				Array.Copy(Source, index, dest, 0, length);
				return dest;
			}
			return null;
		}
	}
}
