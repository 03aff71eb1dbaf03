/*
 * Base for commands that carry a Meta, a more-data flag and a list of Items. They serialize either
 * with start and end tags or, when empty, as one compact tag.
 */
using System.Collections;
using System.IO;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;

namespace Nexus.Protocol.HiveSync {
	public abstract class ItemizedCommand : AbstractCommand {
		protected Item[] m_items;
		protected Meta m_meta = null;
		protected bool m_bMoreData = false;

		/// <summary>
		/// A null list leaves m_items null. Otherwise ArrayList.ToArray(typeof(Item)) throws
		/// InvalidCastException for any non-Item entry, and a null entry is rejected with its index
		/// in the message.
		/// </summary>
		protected ItemizedCommand(short cmdid, Meta meta, ArrayList items, bool bMoreData) : base (cmdid) {
			m_meta = meta;
			m_bMoreData = bMoreData;
			if(items != null) {
				m_items = (Item[])items.ToArray(typeof(Item));
				for(int i=0; i<m_items.Length; i++) {
					if(m_items[i] == null)
						throw new RepresentationException("Item[] array contains a null value at index " + i);
				}
			}
		}

		public Item[] Items {
			get {
				return m_items;
			}
		}

		public Meta Meta {
			get {
				return m_meta;
			}
		}

		public bool HasMoreData {
			get {
				return m_bMoreData;
			}
		}

		public override void ToStream(DOMOperationBase helper, Stream stream) {
			// The compact single tag is used only for a command that is neither a request nor a
			// response and has no Meta, no more-data flag and no items.
			if(this is RequestCommand == false && this is ResponseCommand == false && m_meta == null && m_bMoreData == false) {
				if(m_items == null || m_items.Length == 0) {
					helper.elementRepresentation(stream, Name, DOMOperationBase.SINGLE);
					return;
				}
			}
			helper.elementRepresentation(stream, Name, DOMOperationBase.START);
			// The two checks are separate, so a class implementing both interfaces would write
			// CmdID and then RefID, each carrying m_cmdid.
			if(this is RequestCommand)
				new NamedValue(Constants.TAG_CMDID, m_cmdid).ToStream(helper, stream);
			if(this is ResponseCommand)
				new NamedValue(Constants.TAG_REFID, m_cmdid).ToStream(helper, stream);
			if(m_meta != null)
				m_meta.ToStream(helper, stream);
			if(m_bMoreData)
    			new NamedValue(Constants.TAG_MOREDATA, (string) null).ToStream(helper, stream);
			if(m_items != null) {
				foreach(Item e in m_items) {
					try {
						e.ToStream(helper, stream);
					}catch(System.InvalidCastException) {
						helper.contentRepresentation(stream, e);
					}
				}
			}
			helper.elementRepresentation(stream, Name, DOMOperationBase.END);
		}

		/// <summary>
		/// Gathers children in the order Meta, MoreData, items, then the caller's extra objects,
		/// and passes them to the base overload.
		/// </summary>
		protected override void ToStream(DOMOperationBase helper, object[] aObject, Stream stream) {
			ArrayList l = new ArrayList();
			if(m_meta != null)
				l.Add(m_meta);
			if(m_bMoreData)
				l.Add(new NamedValue(Constants.TAG_MOREDATA, (string) null));
			if(m_items != null)
				l.AddRange(m_items);
			if(aObject != null)
				l.AddRange(aObject);
			base.ToStream(helper, l.ToArray(), stream);
		}
	}
}
