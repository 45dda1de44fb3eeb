/*
 * Turns a scheme command line into a concrete command object and prepares that object's argument
 * dictionary. Create first logs a sanitized copy of the line and parses its outer arguments. It
 * then stores the raw line under an extra key and looks up the command-name value in a fixed table
 * to get a type name. That type is built through its non-public constructor, which takes the
 * dictionary. An unknown name falls back to a default type built with its parameterless non-public
 * constructor. The base constructor runs DecryptParam, which merges decoded pairs into the same
 * dictionary before any subclass constructor body runs.
 */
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
		/// <summary>
		/// Several command names map to the same type name, so one class can serve more than one
		/// command; such classes compare the command name again to choose their behavior.
		/// </summary>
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
			// An unparsable line throws instead of falling back; only a parsed line with an
			// unknown command name reaches the default type.
			if (!Command.TryParseCommandLine(cmdLine, out var cmdArgs))
			{
				throw new Exception(Localization.StringTable.a());
			}
			string typeName;
			// IDictionary.Add throws if the parser already produced this key, and the indexer on
			// the next line throws if no command-name key was parsed.
			cmdArgs.Add(Localization.StringTable.b(), cmdLine.Replace(Localization.StringTable.C(), Localization.StringTable.B()));
			if (Command._commandTypes.TryGetValue(cmdArgs[Localization.StringTable.c()], out typeName))
			{
				// NonPublic is needed because the command constructors are private; if
				// Type.GetType cannot resolve the name it returns null and CreateInstance throws.
				return Activator.CreateInstance(Type.GetType(typeName), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[]
				{
					cmdArgs
				}, null) as Command ?? throw new InvalidOperationException(Localization.StringTable.D() + typeName);
			}
			AppLogger.Write(Localization.StringTable.d());
			return Activator.CreateInstance(Type.GetType(Localization.StringTable.E()), true) as Command ?? throw new InvalidOperationException(Localization.StringTable.e());
		}

		/// <summary>
		/// Decodes the parameter from its layout. Its first character is a hex digit giving
		/// keyOffset (0–15), and keyOffset % 4 picks one of the first four alphabets. The rest is
		/// mapped to hex digits; the 8 characters after position keyOffset are cut out and used as
		/// the DES key, and the remainder is decrypted. For example, a leading 'A' gives keyOffset
		/// 10 and alphabet 2, with the key at positions 11–18 of the mapped text.
		/// </summary>
		protected void DecryptParam()
		{
			// The two command names checked here never have their parameter decoded.
			if (_cmdArgs.TryGetValue(Localization.StringTable.c(), out var commandName) && (commandName == Localization.StringTable.F() || commandName == Localization.StringTable.f()))
				return;

			if (!_cmdArgs.TryGetValue(Localization.StringTable.G(), out var encryptedParam) || string.IsNullOrEmpty(encryptedParam))
				return;

			int keyOffset = Convert.ToInt32(encryptedParam.Substring(0, 1), 16);
			int alphabetIndex = keyOffset % 4;
			string payload = encryptedParam.Substring(1, encryptedParam.Length - 1);
			payload = PayloadCodec.EncodeText(alphabetIndex, payload);
			string desKey = payload.Substring(keyOffset + 1, 8);
			payload = payload.Remove(keyOffset + 1, 8);
			payload = PayloadCodec.DecryptDes(desKey, payload);
			string[] sections = payload.Split(new char[]
			{
				';'
			}, StringSplitOptions.None);
			// At least one ';' is required; only the first section is used.
			if (sections.Length < 2)
			{
				throw new Exception(Localization.StringTable.g());
			}
			List<string[]> pairs = (from pair in sections[0].Split(new char[]
			{
				'&'
			}, StringSplitOptions.RemoveEmptyEntries)
				select pair.Split(new char[]
				{
					'='
				}, StringSplitOptions.None)).ToList<string[]>();
			// Each pair must contain '=' and its key must not already be present, otherwise
			// indexing or Add throws.
			pairs.ForEach(delegate (string[] pair)
			{
				_cmdArgs.Add(pair[0], pair[1]);
			});
		}

		/// <summary>
		/// A null or empty dictionary skips decoding entirely.
		/// </summary>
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
