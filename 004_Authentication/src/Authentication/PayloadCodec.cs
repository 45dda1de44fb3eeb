/*
 * Decoding helpers for the launch parameter and OTP payloads. EncodeChars maps each character to
 * its index in a chosen alphabet written in hex. DecryptDes turns hex text into bytes and decrypts
 * it with an 8-character key.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Authentication
{
	internal class PayloadCodec
	{
		/// <summary>
		/// Callers index this array; DecryptParam only reaches the first four entries because it
		/// uses keyOffset % 4.
		/// </summary>
		private static readonly string[] _alphabets = new string[]
		{
			Localization.StringTable.l(),
			Localization.StringTable.M(),
			Localization.StringTable.m(),
			Localization.StringTable.N(),
			Localization.StringTable.n(),
			Localization.StringTable.O(),
			Localization.StringTable.o(),
			Localization.StringTable.P()
		};

		public static string EncodeText(int alphabetIndex, string text)
		{
			return PayloadCodec.EncodeChars(alphabetIndex, text.ToArray<char>());
		}

		/// <summary>
		/// Each character becomes its index in hex, so index 11 appends "b". Characters not in the
		/// alphabet are dropped, and indexes above 15 add two digits.
		/// </summary>
		public static string EncodeChars(int alphabetIndex, char[] chars)
		{
			string hex = Localization.StringTable.B();
			for (int i = 0; i < chars.Length; i++)
			{
				for (int j = 0; j < _alphabets[alphabetIndex].Length; j++)
				{
					if (chars[i] == _alphabets[alphabetIndex][j])
					{
						hex += Convert.ToString(j, 16);
						break;
					}
				}
			}
			return hex;
		}

		/// <summary>
		/// ECB with no padding: the key must encode to exactly 8 UTF-8 bytes, and the hex must
		/// decode to a multiple of 8 bytes. Trailing NUL fill is trimmed from the result.
		/// </summary>
		public static string DecryptDes(string key, string hex)
		{
			ICryptoTransform cryptoTransform = new DESCryptoServiceProvider
			{
				Key = Encoding.UTF8.GetBytes(key),
				Mode = CipherMode.ECB,
				Padding = PaddingMode.None
			}.CreateDecryptor();
			byte[] bytes = AlriTec.Utils.Utils.StringToByteArray(hex);
			return Encoding.UTF8.GetString(cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length)).TrimEnd('\0');
		}

		/// <summary>
		/// Swaps adjacent character pairs, leaving an odd last one in place, then XORs every
		/// character with a repeating key; "abc" becomes "bac" before the XOR.
		/// </summary>
		public static string ScrambleText(string text)
		{
			char[] key = Localization.StringTable.L().ToCharArray();
			char[] chars = text.ToArray<char>();
			int length = chars.Length;
			for (int i = 0; i < length; i += 2)
			{
				if (i + 1 >= length)
				{
					break;
				}
				char first = chars[i];
				chars[i] = chars[i + 1];
				chars[i + 1] = first;
			}
			int keyIndex = 0;
			for (int j = 0; j < length; j++)
			{
				chars[j] = (char)(chars[j] ^ key[keyIndex++]);
				if (keyIndex >= key.Length)
				{
					keyIndex = 0;
				}
			}
			return new string(chars);
		}
	}
}
