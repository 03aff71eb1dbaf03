using System.IO;
using Nexus.Core;
using Nexus.Protocol.HiveSync.Codecs;
namespace Nexus.Protocol.HiveSync
{
    /// <summary>
    /// Represents the SyncHeader exchanged as the main messaging construct in the HiveSync protocol.
    /// </summary>
	public class SyncHeader : IMessageElement
	{
		private ProtocolVersion m_verproto;
        private string m_ssid;
        private short m_uMsgID;
        private string m_strAppName;
        private string m_strAppVer;
        private string m_sessionURI;
        private int m_lMaxResponseSize;
        private Credential m_cred;
        private string m_strPlatform;
        private string m_strClientVer;
        private string m_strDeviceID;
        private string m_strDeviceModel;
        private string m_strDeviceSN;
        /// <summary>
        /// Creates a SyncHeader
        /// </summary>
        /// <param name="verproto">ProtocolVersion </param>
        /// <param name="ssid">sync session ID</param>
        /// <param name="uMsgID">message identifier</param>
        /// <param name="strAppName">application name</param>
        /// <param name="strAppVer">application version</param>
        /// <param name="sessionURI">session URI</param>
        /// <param name="lMaxResponseSize">maximum response size</param>
        /// <param name="cred">credentials</param>
        /// <param name="strPlatform">platform name</param>
        /// <param name="strClientVer">client version</param>
        /// <param name="strDeviceID">device identifier</param>
        /// <param name="strDeviceModel">device model</param>
        /// <param name="strDeviceSN">device serial number</param>
        public SyncHeader(ProtocolVersion verproto, string ssid, short uMsgID, string strAppName, string strAppVer, string sessionURI, int lMaxResponseSize, Credential cred, string strPlatform, string strClientVer, string strDeviceID, string strDeviceModel, string strDeviceSN)
        {
            // The protocol version is the only argument checked here, and all other fields may be
            // null or zero.
            Nexus.Core.Util.verifyNonNull(verproto);
            m_verproto = verproto;
			m_ssid           = ssid;
            m_uMsgID = uMsgID;
            m_strAppName = strAppName;
            m_strAppVer      = strAppVer;
            m_sessionURI = sessionURI;
            m_lMaxResponseSize = lMaxResponseSize;
            m_cred = cred;
            m_strPlatform = strPlatform;
            m_strClientVer = strClientVer;
            m_strDeviceID = strDeviceID;
            m_strDeviceModel = strDeviceModel;
            m_strDeviceSN = strDeviceSN;
        }
        /// <summary>
        /// Creates a SyncHeader
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="syncHeaderElement">Element Node From a parsed HiveSync SyncHeader element.</param>
        public SyncHeader(DOMOperationBase helper, IElement syncHeaderElement)
            : this(Util.extractVerProto(helper, syncHeaderElement, true), Util.extractSessionID(helper, syncHeaderElement, true), Util.extractMessageID(helper, syncHeaderElement, true), 
            Util.extractAppName(helper, syncHeaderElement, false), Util.extractAppVer(helper, syncHeaderElement, false), Util.extractSessionURI(helper, syncHeaderElement, false), Util.extractMaxRespSize(helper, syncHeaderElement, false),
            Util.extractCred(helper, syncHeaderElement, false), Util.extractPlatform(helper, syncHeaderElement, false), Util.extractClientVersion(helper, syncHeaderElement, true), 
            Util.extractDeviceID(helper, syncHeaderElement, false), Util.extractDeviceModel(helper, syncHeaderElement, false), Util.extractDeviceSN(helper, syncHeaderElement, false)){}
        #region Properties
        /// <summary>
        /// Gets SyncML Element.
        ///	<para>A protocol version element.</para>
        /// </summary>
        public ProtocolVersion ProtoVersion { get { return m_verproto; } }
        /// <summary>
        /// Gets and Sets the SyncSessionID.
        /// <para>Identifies the sync session and aligns requests and responses.  Can be used for security validation of the session.</para>
        /// </summary>
        public string SyncSessionID { get { return m_ssid; } set { m_ssid = value; } }
        /// <summary>
        /// Gets the message ID.
        /// </summary>
        public short MessageID { get { return m_uMsgID; } }
        /// <summary>
        /// Gets and Sets the application name.
        /// </summary>
        public string AppName { get { return m_strAppName; } set { m_strAppName = value; } }
        /// <summary>
        /// Gets and Sets the application version.
        /// </summary>
        public string AppVer { get { return m_strAppVer; } set { m_strAppVer = value; } }
        /// <summary>
        /// Gets and Sets the session URI.
        /// </summary>
        public string SessionURI { get { return m_sessionURI; } set { m_sessionURI = value; } }
        /// <summary>
        /// Gets the Cred element.
        /// </summary>
        public Credential Cred { get { return m_cred; } }
        /// <summary>
        /// Gets the platform name.
        /// </summary>
        public string Platform { get { return m_strPlatform; } }
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        public string DeviceID { get { return m_strDeviceID; } }

        #endregion
        /// <summary>
        /// Writes the Element information to the stream.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="stream">Output stream</param>
        public void ToStream(DOMOperationBase helper, Stream stream)
        {
			# region header reps.
			System.Collections.ArrayList items = new System.Collections.ArrayList();
			// ProtoVer is always the first child of the Header element.
			items.Add(m_verproto);
			items.Add(new NamedValue("MsgID", m_uMsgID));
			// These pairs are always written, even when their string is null, because NamedValue
			// accepts a null value.
			items.Add(new NamedValue("AppVer", m_strAppVer));
			items.Add(new NamedValue("AppName", m_strAppName));
			items.Add(new NamedValue("ClientVer", m_strClientVer));
			items.Add(new NamedValue("DeviceID", m_strDeviceID));
			items.Add(new NamedValue("DeviceModel", m_strDeviceModel));
			items.Add(new NamedValue("DeviceSN", m_strDeviceSN));
			
			// Optional fields follow the always-written ones. They are written only when set: a
			// non-null string, or a positive size for MaxRespSize.
			if (m_sessionURI != null)
				items.Add(new NamedValue("SessionURI", m_sessionURI));
			if (m_lMaxResponseSize > 0)
				items.Add(new NamedValue("MaxRespSize", m_lMaxResponseSize));
			if (m_strPlatform != null)
				items.Add(new NamedValue("Platform", m_strPlatform));
			// The credential is added as its own element, not as a NamedValue.
			if (m_cred != null)
				items.Add(m_cred);
			// SessionID is written last, so it follows the credential in the output.
			if (m_ssid != null)
				items.Add(new NamedValue("SessionID", m_ssid));
			# endregion
			helper.toStream("Header", items.ToArray(), stream);

        }
	}
}
