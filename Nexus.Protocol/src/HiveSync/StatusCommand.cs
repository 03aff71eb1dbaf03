using System.IO;
using Nexus.Protocol.HiveSync.Codecs;
namespace Nexus.Protocol.HiveSync
{
    /// <summary>
    /// Represents a Status Command, as defined in the HiveSync protocol.
    /// </summary>
    public sealed class StatusCommand : AbstractCommand, ResponseCommand
    {
        /// <summary>
        /// Status Command name.
        /// </summary>
        public const string COMMAND_NAME = "Status";
        /// <summary>
        /// Null is allowed here. The Description property maps it to an empty string, but ToStream
        /// writes the raw value.
        /// </summary>
        private readonly string m_strDesc;
        private int m_iStatus;
        /// <summary>
        /// Constructor for StatusCommand, taking the status code and its description.
        /// </summary>
        /// <param name="cmdid">Identifier for this StatusCommand.</param>
        /// <param name="status">status code.</param>
        /// <param name="strDesc">Description of the the status.</param>
        public StatusCommand(short cmdid, int status, string strDesc)
            : base(cmdid)
        {
            m_strDesc = strDesc;
            m_iStatus = status;
        }
        /// <summary>
        /// StatusCommand, derived DOMOperationBase for encoding 
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="eStatus">Element Node From a parsed HiveSync Command element.</param>
        public StatusCommand(DOMOperationBase helper, IElement eStatus)
            : this(Util.extractCommandRef(helper, eStatus, true), Util.extractStatusCode(helper, eStatus, true), Util.extractStatusDesc(helper, eStatus, false)) { }


        /// <summary>
        /// Name of this command.
        /// </summary>
        public override string Name { get { return COMMAND_NAME; } }
        /// <summary>
        /// Writes the Element information for StatusCommand to the stream.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="stream">Output stream</param>
        public override void ToStream(DOMOperationBase helper, Stream stream)
        {
            // The children between the Status element's start and end are written in a fixed
            // order: RefID, Code, Desc.
            helper.elementRepresentation(stream, this.Name, DOMOperationBase.START);
            // m_cmdid is written as RefID. When parsing, the same slot is filled from the command
            // reference, not a command id.
            new NamedValue("RefID", m_cmdid).ToStream(helper, stream);
            // The status is written through the int overload, so codes above short range, such as
            // SESSION_EXPIRED, are also sent.
            new NamedValue("Code", m_iStatus).ToStream(helper, stream);
            new NamedValue("Desc", m_strDesc).ToStream(helper, stream);
            helper.elementRepresentation(stream, this.Name, DOMOperationBase.END);
        }
        #region Properties
        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        public int Status { get { return m_iStatus; } set { m_iStatus = value; } }
        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description { get { return m_strDesc == null ? "" : m_strDesc; } }
        #endregion
    }
}
