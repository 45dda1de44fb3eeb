using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Authentication
{
	internal class PayloadCodec
	{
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

		public static string EncodeChars(int alphabetIndex, char[] chars)
		{
			string text = Localization.StringTable.B();
			for (int i = 0; i < chars.Length; i++)
			{
				for (int j = 0; j < _alphabets[alphabetIndex].Length; j++)
				{
					if (chars[i] == _alphabets[alphabetIndex][j])
					{
						text += Convert.ToString(j, 16);
						break;
					}
				}
			}
			return text;
		}

		public static string DecryptDes(string key, string hex)
		{
			ICryptoTransform cryptoTransform = new DESCryptoServiceProvider
			{
				Key = Encoding.UTF8.GetBytes(key),
				Mode = CipherMode.ECB,
				Padding = PaddingMode.None
			}.CreateDecryptor();
			byte[] bytes = AlriTec.Utils.Utils.StringToByteArray(hex);
			return Encoding.UTF8.GetString(cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length)).TrimEnd(new char[1]);
		}

		public static string ScrambleText(string text)
		{
			char[] array = Localization.StringTable.L().ToCharArray();
			char[] array2 = text.ToArray<char>();
			int num = array2.Length;
			for (int i = 0; i < num; i += 2)
			{
				if (i + 1 >= num)
				{
					break;
				}
				char c = array2[i];
				array2[i] = array2[i + 1];
				array2[i + 1] = c;
			}
			int num2 = 0;
			for (int j = 0; j < num; j++)
			{
				array2[j] = (char)(array2[j] ^ array[num2++]);
				if (num2 >= array.Length)
				{
					num2 = 0;
				}
			}
			return new string(array2);
		}
	}
}
