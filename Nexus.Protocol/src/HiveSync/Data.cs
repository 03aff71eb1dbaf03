/*
 * Carries a Data payload as a raw object (bytes, number or string) and exposes it as bytes.
 * ToStream hands the helper the raw object, not the byte form.
 */
using System.IO;
using Nexus.Core;
using Nexus.Protocol.HiveSync.Codecs;

namespace Nexus.Protocol.HiveSync
{
	public class Data : IMessageElement
	{
		private object m_oData;

		public Data(object data) 
		{
			m_oData = data;
		}

		public Data(byte[] abData)
		{
			m_oData = abData;
		}

		public Data(short iData)
		{
			m_oData = iData;
		}

		public Data(string strData)
		{
			m_oData = strData;
		}

		public Data(long lData)
		{
			m_oData = lData;
		}

		public Data(DOMOperationBase helper, IElement eData)
		{
			m_oData = eData.Value;
		}

		public byte[] Value
		{
			get
			{
				// Byte arrays are returned as stored. Anything else is converted from its string
				// form, so a short 7 goes through "7". A null payload throws
				// NullReferenceException here.
				if (m_oData.GetType() == typeof(byte[]))
					return (byte[]) m_oData;
				else
					return Nexus.Core.Util.StringToByteArray(m_oData.ToString());
			}
		}

		public static Data Empty
		{
			get
			{
				return new Data(new byte[0]);
			}
		}

		public void ToStream(DOMOperationBase helper, Stream stream) 
		{
			helper.toStream(Constants.TAG_DATA, m_oData, stream);
		}
	}
}
