/*
 * Exec request command holding a command id, a Meta and items, with more-data always off. As a
 * RequestCommand, it gets a CmdID when ItemizedCommand writes it.
 */
using System.Collections;
using Nexus.Protocol.HiveSync.Codecs;

namespace Nexus.Protocol.HiveSync {
	public sealed class ExecCommand : ItemizedCommand, RequestCommand {
		public const string COMMAND_NAME = Constants.TAG_EXEC;

		public ExecCommand(short cmdid, Meta meta, ArrayList items) : base(cmdid, meta, items, false)
		{
		}

		public ExecCommand(DOMOperationBase helper, IElement eExec) : this(Util.extractCommandId(helper, eExec, true), Util.extractMeta(helper, eExec, true), Util.extractItems(helper, eExec, false))
		{
		}

		public override string Name {
			get {
				return COMMAND_NAME;
			}
		}
	}
}
