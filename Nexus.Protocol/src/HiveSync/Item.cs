/*
 * One Item of a command: an optional Meta and optional Data, both of which can be replaced after
 * construction.
 */
using System.Collections;
using System.IO;
using Nexus.Protocol.HiveSync.Codecs;

namespace Nexus.Protocol.HiveSync 
{
	public class Item : IMessageElement
	{
		private Meta m_meta;
		private Data m_data;

		public Item(Meta meta, Data d) 
		{
			m_meta = meta;
			m_data = d;
		}

		public Item(DOMOperationBase helper, IElement eItem) : this(Util.extractMeta(helper, eItem, false), Util.extractData(helper, eItem, false))
		{
		}

		public Meta Meta 
		{
			get 
			{
				return m_meta;
			}
			set 
			{
				m_meta = value;
			}
		}

		public Data Data 
		{
			get 
			{
				return m_data;
			}
			set 
			{
				m_data = value;
			}
		}

		/// <summary>
		/// Children are written Meta first, then Data, leaving out whichever is null. With both
		/// null, the Item element gets an empty child array.
		/// </summary>
		public void ToStream(DOMOperationBase helper, Stream stream) 
		{
			ArrayList l = new ArrayList();
			
			if (m_meta != null)
				l.Add(m_meta);

			if (m_data != null)
				l.Add(m_data);

			helper.toStream(Constants.TAG_ITEM, l.ToArray(), stream);
		}
	}
}
