/*
 * A whole HiveSync message: one SyncHeader and one SyncBody, both required. It is written as the
 * root element with the header before the body.
 */
using System.IO;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;

namespace Nexus.Protocol.HiveSync {
	public class Message : IMessageElement {
		private SyncHeader header;
		private SyncBody body;

		/// <summary>
		/// The this(...) call runs first, so extraction and null errors come before the check that
		/// the root has exactly two children. A root with a third child fails here even when header
		/// and body were found.
		/// </summary>
		public Message(DOMOperationBase helper, IElement root) : this(Util.extractSyncHeader(helper, root), Util.extractSyncBody(helper, root))
		{
			int iRootCount = root.Children.Count;
			if (iRootCount != 2)
			{
				throw new RepresentationException("A message must have two elements (current: " + iRootCount + ")");
			}
		}

		public Message(SyncHeader header, SyncBody body) 
		{
			if (header == null)
			{
				throw new RepresentationException("SyncHeader is null");
			}
			if (body == null)
			{
				throw new RepresentationException("SyncBody is null");
			}
			this.header = header;
			this.body = body;
		}

		public SyncHeader Header {
			get {
				return header;
			}
		}

		public SyncBody Body {
			get {
				return body;
			}
		}

		public void ToStream(DOMOperationBase helper, Stream stream) {
			helper.toStream(Constants.TAG_HIVESYNC, new object[] {header, body}, stream);
		}
	}
}
