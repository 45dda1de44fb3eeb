/*
 * Command with no arguments whose Execute does nothing; it passes null so the base constructor
 * skips decoding.
 */
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.WebStart;

namespace AlriTec
{
	public sealed class EmptyCommand : Command
	{
		private EmptyCommand() : base(null)
		{
		}

		public override void Execute()
		{
		}
	}
}
