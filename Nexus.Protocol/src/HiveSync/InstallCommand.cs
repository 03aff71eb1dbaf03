/*
 * Install request command carrying only a command id and an optional Meta, with no items or
 * more-data flag.
 */
using System.IO;
using Nexus.Protocol.HiveSync.Codecs;

namespace Nexus.Protocol.HiveSync {
	public sealed class InstallCommand : AbstractCommand, RequestCommand {

		public const string COMMAND_NAME = Constants.TAG_INSTALL;

		private readonly Meta m_meta;

		public InstallCommand(short cmdid, Meta meta) : base(cmdid)
		{
			m_meta = meta;
		}

		public InstallCommand(DOMOperationBase helper, IElement eParent) : this(Util.extractCommandId(helper, eParent, true), Util.extractMeta(helper, eParent, false))
		{
		}

		public override string Name {
			get {
				return COMMAND_NAME;
			}
		}

		public Meta Meta {
			get {
				return m_meta;
			}
		}

		/// <summary>
		/// Always writes separate start and end tags, never the compact form. CmdID comes first,
		/// followed by the Meta only when one is present.
		/// </summary>
		public override void ToStream(DOMOperationBase helper, Stream stream) {
			helper.elementRepresentation(stream, Name, DOMOperationBase.START);
			new NamedValue(Constants.TAG_CMDID, m_cmdid).ToStream(helper, stream);
			if(m_meta != null)
				m_meta.ToStream(helper, stream);
			helper.elementRepresentation(stream, Name, DOMOperationBase.END);
		}
	}
}
