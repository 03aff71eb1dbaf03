using System.IO;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;
namespace Nexus.Protocol.HiveSync
{
	/// <summary>
	/// Represents a temporary data structure containing a name and value pair.
	/// <br/>This is done to promote code reusability.
	/// </summary>
    public class NamedValue : IMessageElement
    {
        /// <summary>
        /// Every public constructor chains through here, so a NamedValue can never have a null
        /// name. A null value is allowed.
        /// </summary>
        private NamedValue(string strName)
        {
            if (strName == null)
                throw new RepresentationException("The Name parameter cannot be null");
            // The name is set before the value in every constructor, so the null check runs first
            // and throws before any value is stored.
            m_strName = strName;
        }
        /// <summary>
        /// Constructor treating the value as a string.
        /// </summary>
        /// <param name="strName">element name</param>
        /// <param name="strValue">string element value</param>
        public NamedValue(string strName, string strValue)
            : this(strName)
        {
            // A null string is allowed here. SyncBody uses it to emit Final as an element with no
            // content.
            m_oValue = strValue;
        }
        /// <summary>
        /// Constructor treating the value as an integer.
        /// </summary>
        /// <param name="strName">element name.</param>
        /// <param name="iValue">integer element value.</param>
        public NamedValue(string strName, int iValue)
            : this(strName)
        {
            // The value is boxed as an int. The encoder receives the boxed object, so it sees the
            // runtime type chosen by the overload.
            m_oValue = iValue;
        }
        /// <summary>
        /// Constructor treating the value as an short.
        /// </summary>
        /// <param name="strName">element name.</param>
        /// <param name="shValue">short element value.</param>
        public NamedValue(string strName, short shValue)
            : this(strName)
        {
            m_oValue = shValue;
        }
        /// <summary>
        /// Constructor treating the value as an byte.
        /// </summary>
        /// <param name="strName">element name.</param>
        /// <param name="nValue">byte element value</param>
        public NamedValue(string strName, byte nValue)
            : this(strName)
        {
            // Byte overload. Meta uses it for enum values cast to byte.
            m_oValue = nValue;
        }
        /// <summary>
        /// Writes the Element information for this NamedValue to the stream.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="stream">Output stream</param>
        public void ToStream(DOMOperationBase helper, Stream stream)
        {
            // The encoder gets the name and the untyped value, and any formatting depends on the
            // boxed type.
            helper.toStream(m_strName, m_oValue, stream);
        }
        /// <summary>Name</summary>
        public string m_strName;
        /// <summary>Value</summary>
        public object m_oValue;
    }
}
