/*
 * Wraps login data for a message: an Authentication scheme, the encoded credential string and the
 * User it stands for. It is built from a scheme and user, from a parsed Cred element, or from a
 * code page, Meta and Data. It writes itself back as a Cred element holding only the data.
 */
using System.IO;
using Nexus.Core;
using Nexus.Core.Security;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;

namespace Nexus.Protocol.HiveSync
{
	public class Credential : IMessageElement, ICredential
	{

		private Authentication m_oAuth;
		private string m_strData;
		private User m_oUser;

		/// <summary>
		/// Encodes the user's data through the scheme at once, so any failure in getData surfaces
		/// here. getGuestCredential turns such failures into null.
		/// </summary>
		public Credential(Authentication auth, User user) {
			if (auth == null)
				throw new RepresentationException("auth parameter is null");
			m_oAuth = auth;
			m_strData = auth.getData(user);
			m_oUser = user;
		}

		public Credential(DOMOperationBase helper, IElement eCred) : this(helper, helper.extractElement(eCred, "Meta", false), Util.extractData(helper, eCred, true))
		{
		}

		/// <summary>
		/// A missing Meta gives basic, and so does a type of exactly "basic" (case-sensitive). Any
		/// other type, null included, gives MD5. The User is then derived from the decoded data.
		/// </summary>
		private Credential(DOMOperationBase helper, IElement eMeta, Data d) {
			if (eMeta == null)
				m_oAuth = new BasicAuthentication(helper.CodePage);
			else {
				string strType = Util.extractType(helper, eMeta, false);				
				if (strType == "basic")
					m_oAuth = new BasicAuthentication(helper.CodePage);
				else
					m_oAuth = new MD5Authentication(helper.CodePage);
			}
            m_strData = StringUtils.ASCIIArrayToString(helper.CodePage, d.Value);
			m_oUser = m_oAuth.getUser(m_strData);
		}

		public Credential(int codepage, Meta meta, Data data) {
			if (meta == null)
				m_oAuth = new BasicAuthentication(codepage);
			else {
				if(meta.Type == "basic")
					m_oAuth = new BasicAuthentication(codepage);
				else
					m_oAuth = new MD5Authentication(codepage);
			}
			m_strData = StringUtils.ASCIIArrayToString(codepage, data.Value);
			m_oUser = m_oAuth.getUser(m_strData);
		}

		public User getUser() {
			return m_oUser;
		}

		public Authentication getAuth() {
			return m_oAuth;
		}

		public string getData() {
			return m_strData;
		}

		public static Credential getGuestCredential(Authentication auth) {
			try {
				return new Credential(auth, User.Guest);
			} catch (System.Exception) {
				return null;
			}
		}

		/// <summary>
		/// Writes no Meta, so parsing the result back picks BasicAuthentication whichever scheme
		/// built it.
		/// </summary>
		public void ToStream(DOMOperationBase helper, Stream stream) {
			helper.toStream(Constants.TAG_CREDENTIAL, new Data(m_strData), stream);
		}
	}
}
