/*
 * Binary implementation of the element reader and writer. Decoding loads a BinDocument, picks the
 * named element and wraps BinNodes in ElementImpl, which the extract methods then require as
 * parent objects. Encoding writes one tag byte for each start or end, plus a type byte and payload
 * for each value, in the layout BinDocument reads back.
 */
using System;
using System.IO;
using Nexus.Protocol.HiveSync.Error;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;
using Nexus.Core;

namespace Nexus.Protocol.HiveSync.Codecs.Binary
{
	/// <summary>
	/// BinaryFormat of the HiveSync message
	/// </summary>
	public class DOMOperationImpl : DOMOperationBase
	{
		public DOMOperationImpl(int codePage) : base(codePage) { }

		public override IElement toElement(Stream stream, String strElementName)
		{
			// validate the stream
			if (stream == null)
			{
				throw new DOMException("Stream is null");
			}
			else if (!stream.CanRead)
			{
				throw new DOMException("Input stream is not readable");
			}

            BinNode bnElement = null;
			// Any failure during the load, including stack errors on malformed input, is rewrapped
			// as a DOMException carrying the full exception text. The not-found check sits outside
			// the try, so it is not wrapped twice.
			try
			{
                BinDocument bd = new BinDocument(this.CodePage);
                // Reading stops after the root's closing byte, so the rest of the stream stays
                // unread.
                bd.LoadFromStream(stream);
				bnElement = bd.SelectSingleNode(strElementName);
			}
			catch (Exception ex) { throw new DOMException(ex.ToString()); }
                        
            if (bnElement == null)
			{
                throw new DOMException("expected <" + strElementName + "> but it was not found");
			}

			return new ElementImpl(bnElement);
		}

		public override IElement toElement(byte[] dataFragment, String strElementName)
		{
			// validate the byte array
			if (dataFragment == null)
			{
				throw new DOMException("Data Fragment is null");
			}
            BinNode binNode = null;
			try
			{
                BinDocument bd = new BinDocument(this.CodePage);
				bd.Load(dataFragment);
				binNode = bd.SelectSingleNode(strElementName);
			}
			catch (Exception ex) { throw new DOMException(ex.ToString()); }

			if (binNode == null)
			{
				throw new DOMException("expected <" + strElementName + "> but it was not found");
			}

			return new ElementImpl(binNode);
		}

		//
		//Returns the first child of type strChildName of strElementName.
		//
		public override IElement extractElement(object eParent, string strChildName, bool bElementIsRequired)
		{
            // eParent must be an ElementImpl; any other object fails the cast. Only direct
            // children are searched, and the first name match wins.
            BinNode bnElement = ((ElementImpl)eParent).Element;

            BinNode bnChild = bnElement.SelectSingleNode(strChildName);
            if (bnChild == null)
            {
                // A missing optional child returns null; a missing required child throws here.
                if (bElementIsRequired)
                    throw new DOMException("tag " + bnElement.Name + " is missing required child " + strChildName);

                return null;
            }
            else
                return new ElementImpl(bnChild);
		}

		//
		//Returns the text of the first child of type strChildName of strElementName.
		//
		public override string extractElementText(object eParent, string strChildName, bool bElementIsRequired)
		{
            IElement childElement = extractElement(eParent, strChildName, bElementIsRequired);

            if (childElement == null)
            {
				if (bElementIsRequired)
				{
                    throw new DOMException("element  is missing: <" + strChildName + ">");
				}
				return null;
            }
            else
            {
                BinNode bnChild = ((ElementImpl)childElement).Element;
                // Text is the child's Data converted with ToString, or null when the child holds
                // no data.
                return bnChild.Text;
            }
		}

		//
		//what start-tag/end-tag/compact-tag prefix to be used for the given element. 
		//iHow is Constants.ELEMENT_START, ELEMENT_END or ELEMENT_COMPACT
		public override void elementRepresentation(Stream ms, String strElementName, int iHow)
		{
			//build the tag from its name
			byte bytStart = Constants.TagByName(strElementName);
			// The end tag is the start tag with its high bit set, so 0x05 becomes 0x85, which
			// BinDocument matches by masking with 0x7F.
			byte bytStop = (byte)(bytStart | 0x80);

			switch (iHow)
			{
				case Constants.ELEMENT_START:
					ms.WriteByte(bytStart);
					break;

				case Constants.ELEMENT_END:
					ms.WriteByte(bytStop);
					break;

				// Any other iHow, such as ELEMENT_COMPACT, writes start and end back to back,
				// which decodes as an element with no data.
				default:
					ms.WriteByte(bytStart);
					ms.WriteByte(bytStop);
					break;
			}
		}

		//
		//indicates how to encode the element's "text" content
		//
		public override void contentRepresentation(Stream ms, Object oContent)
		{
			//content
			byte[] buffer;

			//type
			Type type = oContent.GetType();

			// Dispatch is on the exact runtime type; anything not listed, strings included, falls
			// through to the code-page string encoding.
			if (type.Equals(typeof(byte[])))
			{
				buffer = (byte[])oContent;
				ms.WriteByte(Constants.TYPE_BINARY);
				// Binary and string payloads carry a two-byte length prefix that the decoder reads
				// before the bytes.
				ms.Write(TypeUtil.HostToNetUInt16((UInt16)buffer.Length), 0, 2);
				ms.Write(buffer, 0, buffer.Length);
			}
			else if (type.Equals(typeof(byte)))
			{
				ms.WriteByte(Constants.TYPE_UNSIGNED_BYTE);
				ms.WriteByte((byte)oContent);
			}
			else if (type.Equals(typeof(bool)))
			{
				ms.WriteByte(Constants.TYPE_BOOLEAN);
				// Booleans go out as 'Y' or 'N', which the decoder turns back into the strings "Y"
				// and "N".
				ms.WriteByte(((bool)oContent) == true ? (byte)'Y' : (byte)'N');
			}
			else if (type.Equals(typeof(char)))
			{
				ms.WriteByte(Constants.TYPE_CHAR);
				ms.WriteByte((byte)(char)oContent);
			}
			else if (type.Equals(typeof(Int16)) || type.Equals(typeof(short)))
			{
				ms.WriteByte(Constants.TYPE_UNSIGNED_SHORT);
				ms.Write(TypeUtil.HostToNetInt16((Int16)oContent), 0, 2);
			}
			else if (type.Equals(typeof(UInt16)) || type.Equals(typeof(ushort)))
			{
				ms.WriteByte(Constants.TYPE_UNSIGNED_SHORT);
				ms.Write(TypeUtil.HostToNetUInt16((UInt16)oContent), 0, 2);
			}
			else if (type.Equals(typeof(Int32)) || type.Equals(typeof(int)))
			{
				ms.WriteByte(Constants.TYPE_UNSIGNED_INT);
				ms.Write(TypeUtil.HostToNetInt32((Int32)oContent), 0, 4);
			}
			else if (type.Equals(typeof(UInt32)) || type.Equals(typeof(uint)))
			{
				ms.WriteByte(Constants.TYPE_UNSIGNED_INT);
				ms.Write(TypeUtil.HostToNetUInt32((UInt32)oContent), 0, 4);
			}
			else
			{
				buffer = StringUtils.StringToASCIIArray(CodePage, oContent.ToString());
				ms.WriteByte(Constants.TYPE_CSTRING);
				ms.Write(TypeUtil.HostToNetUInt16((UInt16)buffer.Length), 0, 2);
				// An empty encoded string writes only the type byte and a zero prefix, which the
				// stream decoder reads back as an empty string.
				if (buffer.Length > 0)
				{
					ms.Write(buffer, 0, buffer.Length);
				}
			}
		}
	}
}
