using System.IO;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;
namespace Nexus.Protocol.HiveSync
{
	/// <summary>
	/// Represents the ProtoVer exchanged in the SyncHeader element of the HiveSync protocol.
	/// </summary>
	public class ProtocolVersion : IMessageElement
	{
		/// <summary>
		/// The value is readonly, so once construction succeeds it is always non-null and
		/// non-empty.
		/// </summary>
		private readonly string m_strValue;
        /// <summary>
        /// Creates a ProtocolVersion object.
        /// </summary>
        /// <param name="strValue">protocol version string.</param>
        public ProtocolVersion(string strValue)
        {
            // The null and empty checks throw RepresentationException, so both a missing and a
            // blank ProtoVer are rejected when parsing and when building.
            if (strValue == null)
            {
                throw new RepresentationException("strValue parameter is null");
            }
            if (strValue.Length == 0)
            {
                throw new RepresentationException("strValue parameter length is zero");
            }
            m_strValue = strValue;
        }
        /// <summary>
        /// Gets the value of the protocol ProtocolVersion
        /// </summary>
        public string Value { get { return m_strValue; } }
        /// <summary>
        /// Writes the Element information for this ProtoVer to the stream.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="stream">Output stream</param>
        public void ToStream(DOMOperationBase helper, Stream stream)
        {
            // The value is written as the ProtoVer element.
            helper.toStream("ProtoVer", m_strValue, stream);
        }
	}
}
