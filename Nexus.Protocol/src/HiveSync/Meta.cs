using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Nexus.Core;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;
namespace Nexus.Protocol.HiveSync
{
    /// <summary>
    /// Represents the Meta element as defined in the HiveSync protocol.
    /// </summary>
	public class Meta : IMessageElement
	{
		private string	        m_strCreator;
		private string	        m_strType;
        private SyncType        m_eMode;
        /// <summary>
        /// int.MinValue marks "not set" for Offset, Length, LUID and GUID, so ToStream leaves that
        /// element out. Callers therefore cannot send int.MinValue as a real value.
        /// </summary>
        private int				m_lOffset  = int.MinValue;
		private int				m_lLength  = int.MinValue;
        private int             m_iLUID = int.MinValue;
        private int             m_iGUID = int.MinValue;
        private string          m_strName;
        private ReqClientAction m_eAction;
		/// <summary>
		/// DateTime.MinValue marks the last anchor as unset. While it is unset, ToStream writes
		/// neither the Last element nor the Next element.
		/// </summary>
		private DateTime	    m_oLastAnchor = DateTime.MinValue;
        /// <summary>
        /// The next anchor defaults to the local time at which the object was built, not at send
        /// time.
        /// </summary>
        private DateTime	    m_oNextAnchor = DateTime.Now;
        /// <summary>
        /// The default constructor
        /// </summary>
        public Meta() { }
        /// <summary>
        /// Creates a Meta object.
        /// </summary>
        /// <param name="strCreator">Creator of the messages</param>
        /// <param name="strType">Indicates the MIME type of the data that is being sent.</param>
        /// <param name="eMode">The SyncType being used in this synchronization.</param>
        ///  <param name="lOffset">Indicates the offset in bytes from the beginning of a synchronization session</param>
        /// <param name="lLength">Indicates the length of the data in bytes.</param>
        /// <param name="iLUID">Local Unique Identifier
        /// <para>Represents the identifier assigned by the HiveTasker database</para></param>
        /// <param name="iGUID">Global Unique Identifier
        /// <para>Represents the identifier provided in a Push request by the Originator</para>
        /// </param>
        /// <param name="strName">Name</param>
        /// <param name="clAction">Identifies the action being taking in a read or write operation</param>
        /// <param name="oLast">An anchor is used to identify the last sync time for a user.</param>
        /// <param name="oNext">An anchor is used to identify the current sync time for a user.</param>
		public Meta(string strCreator, string strType, SyncType eMode, int lOffset, int lLength, int iLUID, int iGUID, string strName, ReqClientAction clAction, DateTime oLast, DateTime oNext)
		{
			// Values are stored exactly as given, with no checks. Sentinel values passed in here
			// also suppress the matching elements on output.
			m_strCreator 	= strCreator;
			m_strType   	= strType;
            m_eMode         = eMode;
			m_lOffset       = lOffset;
			m_lLength       = lLength;
            m_iLUID         = iLUID;
            m_iGUID         = iGUID;
            m_strName       = strName;
            m_eAction       = clAction;
			m_oLastAnchor   = oLast;
            m_oNextAnchor   = oNext;
		}
        /// <summary>
        /// Creates a Meta object.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="eMeta">Element Node From a parsed HiveSync Meta element.</param>
        public Meta(DOMOperationBase helper, IElement eMeta)
            : this(Util.extractCreator(helper, eMeta, false), Util.extractType(helper, eMeta, false), Util.extractSyncType(helper, eMeta, false), Util.extractOffset(helper, eMeta, false),
             Util.extractLength(helper, eMeta, false), Util.extractLUID(helper, eMeta, false), Util.extractGUID(helper, eMeta, false), Util.extractName(helper, eMeta, false), Util.extractAction(helper, eMeta, false), 
             Util.extractLast(helper, eMeta, false), Util.extractNext(helper, eMeta, false)){}
        /// <summary>
        /// Provides information about the current state of the Meta object.
        /// </summary>
        /// <returns>a string that represents the current object</returns>
        override public String ToString()
        {
            // This returns only the element name, so field values never show up in logs.
            return "Meta ";
        }
        #region Properties
        /// <summary>
        /// Gets or sets the type of action being performed in a read or write operation.
        /// </summary>
        public ReqClientAction Action { get { return m_eAction; } set { m_eAction = value; } }
		/// <summary>
		/// Gets or sets indicates how a sync operation is performed. 
		/// </summary>
        public SyncType SyncMode { get { return m_eMode; } set { m_eMode = value; } }
        /// <summary>
        /// Gets or sets the Creator.
        /// </summary>
        public string Creator { get { return m_strCreator; } set { m_strCreator = value; } }
        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        public string Name { get { return m_strName; } set { m_strName = value; } }
        /// <summary>
        /// Gets or sets the Type.
        /// </summary>
        public string Type { get { return m_strType; } set { m_strType = value; } }
        /// <summary>
        /// Gets or sets an identifier that identifies an item (as opposed to the container).
        /// </summary>
        public int LUID { get { return m_iLUID; } set { m_iLUID = value; } }
        /// <summary>
        /// Gets or sets an identifier that identifies an item (as opposed to the container).
        /// </summary>
        public int GUID { get { return m_iGUID; } set { m_iGUID = value; } }
        /// <summary>
        /// Gets or sets Indicates the offset in bytes.
        /// </summary>
        public int Offset { get { return m_lOffset; } set { m_lOffset = value; } }
        /// <summary>
        /// Gets or sets the length, in bytes.
        /// </summary>
        public int Length { get { return m_lLength; } set { m_lLength = value; } }
		/// <summary>
		/// Gets or sets the last anchor.
		/// </summary>
        public DateTime Last { get { return m_oLastAnchor; } set { m_oLastAnchor = value; } }
		/// <summary>
		/// Gets or sets the next anchor.
		/// </summary>
        public DateTime Next { get { return m_oNextAnchor; } set { m_oNextAnchor = value; } }
        #endregion
        /// <summary>
        /// Writes the Element information to the stream.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="stream">Output stream</param>
        public void ToStream(DOMOperationBase helper, Stream stream)
        {
            // The order of the list below sets the order of the child elements in the encoded Meta
            // element.
            ArrayList    al = new ArrayList();
            // Null strings and zero enums count as absent and are skipped, so an empty Meta
            // encodes with no children.
            if (m_strCreator != null)    al.Add(new NamedValue("Creator", m_strCreator));
            if (m_strType != null)       al.Add(new NamedValue("Type", m_strType));
			// A SyncType of 0 is treated as "no mode" and is never written. The mode is written as
			// its byte value, so members above 255 would be truncated.
			if (m_eMode != 0)			 al.Add(new NamedValue("Mode", (byte)m_eMode));
            if (m_lOffset != int.MinValue)    al.Add(new NamedValue("Offset", m_lOffset));
            if (m_lLength != int.MinValue)    al.Add(new NamedValue("Length", m_lLength));
            if (m_iLUID != int.MinValue)    al.Add(new NamedValue("LUID", m_iLUID));
            if (m_iGUID != int.MinValue)    al.Add(new NamedValue("GUID", m_iGUID));
            if (m_strName != null)       al.Add(new NamedValue("Name", m_strName));
            // The action follows the same rule as the mode: 0 is skipped and anything else is
            // written as a byte.
            if (m_eAction != 0)          al.Add(new NamedValue("Action", (byte)m_eAction));
            // The "s" format with invariant culture gives yyyy-MM-ddTHH:mm:ss with no offset, so
            // the Kind and any time zone of the DateTime are lost.
            if (m_oLastAnchor != DateTime.MinValue) al.Add(new NamedValue("Last", m_oLastAnchor.ToString("s", DateTimeFormatInfo.InvariantInfo)));
            if (m_oLastAnchor != DateTime.MinValue) al.Add(new NamedValue("Next", m_oNextAnchor.ToString("s", DateTimeFormatInfo.InvariantInfo)));
            // All collected pairs go to the encoder as one Meta element in a single call.
            helper.toStream("Meta", al.ToArray(), stream);
        }
    }
}
