using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authentication;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.WebStart;

namespace AlriTec
{
	public abstract class Command
	{
		private static IDictionary<string, string> _commandTypes = new Dictionary<string, string>
		{
			{
				Localization.StringTable.H(), Localization.StringTable.h()
			}, 
			{
				Localization.StringTable.I(), Localization.StringTable.h()
			}, 
			{
				Localization.StringTable.i(), Localization.StringTable.J()
			}, 
			{
				Localization.StringTable.j(), Localization.StringTable.J()
			}, 
			{
				Localization.StringTable.F(), Localization.StringTable.K()
			}, 
			{
				Localization.StringTable.f(), Localization.StringTable.k()
			}
		};
		protected IDictionary<string, string> _cmdArgs;

		public abstract void Execute();

		internal static bool TryParseCommandLine(string cmdLine, out IDictionary<string, string> cmdArgs)
		{
			return WebStartSchemeParser.TryParseOuterArgs(cmdLine, out cmdArgs);
		}

		public static Command Create(string cmdLine)
		{
			AppLogger.Write(Localization.StringTable.A() + SchemeLogSanitizer.Sanitize(cmdLine));
			if (!Command.TryParseCommandLine(cmdLine, out var dictionary))
			{
				throw new Exception(Localization.StringTable.a());
			}
			string text = Localization.StringTable.B();
			string text2 = Localization.StringTable.C();
			dictionary.Add(Localization.StringTable.b(), cmdLine.Replace(text2, Localization.StringTable.B()));
			if (Command._commandTypes.TryGetValue(dictionary[Localization.StringTable.c()], out text))
			{
				return Activator.CreateInstance(Type.GetType(text), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[]
				{
					dictionary
				}, null) as Command ?? throw new InvalidOperationException(Localization.StringTable.D() + text);
			}
			AppLogger.Write(Localization.StringTable.d());
			return Activator.CreateInstance(Type.GetType(Localization.StringTable.E()), true) as Command ?? throw new InvalidOperationException(Localization.StringTable.e());
		}

		protected void DecryptParam()
		{
			if (_cmdArgs.TryGetValue(Localization.StringTable.c(), out var value) && (value == Localization.StringTable.F() || value == Localization.StringTable.f()))
				return;

			if (!_cmdArgs.TryGetValue(Localization.StringTable.G(), out var value2) || string.IsNullOrEmpty(value2))
				return;

			int num = Convert.ToInt32(value2.Substring(0, 1), 16);
			int k = num % 4;
			string text = value2.Substring(1, value2.Length - 1);
			text = PayloadCodec.EncodeText(k, text);
			string text2 = text.Substring(num + 1, 8);
			text = text.Remove(num + 1, 8);
			text = PayloadCodec.DecryptDes(text2, text);
			string[] array = text.Split(new char[]
			{
				';'
			}, StringSplitOptions.None);
			if (array.Length < 2)
			{
				throw new Exception(Localization.StringTable.g());
			}
			List<string[]> list = (from e in array[0].Split(new char[]
			{
				'&', '&', '&', '&'
			}, StringSplitOptions.RemoveEmptyEntries)
				select e.Split(new char[]
				{
					'='
				}, StringSplitOptions.None)).ToList<string[]>();
			list.ForEach(delegate (string[] e)
			{
				_cmdArgs.Add(e[0], e[1]);
			});
		}

		protected Command(IDictionary<string, string> cmdArgs)
		{
			this._cmdArgs = cmdArgs;
			if (this._cmdArgs != null && this._cmdArgs.Count > 0)
			{
				this.DecryptParam();
			}
		}
	}
}
