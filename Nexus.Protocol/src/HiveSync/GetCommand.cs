/*
 * Get request command holding a command id, a Meta and items, with more-data always off.
 * ItemizedCommand rejects null items and, because this is a RequestCommand, writes its CmdID.
 */
using System.Collections;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;

namespace Nexus.Protocol.HiveSync {
	public sealed class GetCommand : ItemizedCommand, RequestCommand {

		public const string COMMAND_NAME = Constants.TAG_GET;

		public GetCommand(short cmdid, Meta m, ArrayList items) : base(cmdid, m, items, false)
		{
		}

		public GetCommand(DOMOperationBase helper, IElement eGet) : this(Util.extractCommandId(helper, eGet, true), Util.extractMeta(helper, eGet, true), Util.extractItems(helper, eGet, false))
		{
		}

		public override string Name {
			get {
				return COMMAND_NAME;
			}
		}
	}
}
