using System.IO;
using Nexus.Protocol.HiveSync.Codecs;
namespace Nexus.Protocol.HiveSync
{
    /// <summary>
    /// Represents a Sync Command, as defined in the HiveSync protocol.
    /// </summary>
	public class SyncCommand : AbstractCommand, RequestCommand
	{
		/// <summary>
		/// This may be null. The Meta element is then left out of the output.
		/// </summary>
		private readonly Meta m_meta;
        /// <summary>Sync Command</summary>
        public const string COMMAND_NAME = "Sync";
        /// <summary>
        /// SyncCommand constructor.
        /// </summary>
        /// <param name="cmdid">Identifier for this SyncCommand.</param>
        /// <param name="m">The track information</param>
        public SyncCommand(short cmdid, Meta m)
			: base(cmdid)
		{
			m_meta = m;
		}
        /// <summary>
        /// SyncCommand, derived DOMOperationBase for encoding 
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="eSync">Element Node From a parsed HiveSync Command element.</param>
        public SyncCommand(DOMOperationBase helper, IElement eSync)
            : this(Util.extractCommandId(helper, eSync, true), Util.extractMeta(helper, eSync, false)) { }
        
        /// <summary>
        /// Gets Meta Element.
        ///	<para>The Meta element, is sent for descriptive purposes, but not otherwise required.</para>
        /// </summary>
        public Meta Meta { get { return m_meta; } }
        /// <summary>
        /// Gets the name, indicating the implementation class.
        /// </summary>
        public override string Name { get { return COMMAND_NAME; } }
        /// <summary>
        /// Writes the Element information for Command to the stream.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="stream">Output stream</param>
        public override void ToStream(DOMOperationBase helper, Stream stream)
        {
            // The element is opened with CmdID first and then the optional Meta.
            helper.elementRepresentation(stream, this.Name, DOMOperationBase.START);
            new NamedValue("CmdID", m_cmdid).ToStream(helper, stream);
            // A null Meta is skipped, so a Sync with only a CmdID is valid output.
            if (m_meta != null)
                m_meta.ToStream(helper, stream);
            helper.elementRepresentation(stream, this.Name, DOMOperationBase.END);
        }
	}
}
