/*
 * Binary codec. Each call builds a fresh DOMOperationImpl for the packager's code page. Decoding
 * locates the "HiveSync" element, either the root or one of its direct children, and wraps it in a
 * Message. Encoding lets the message write itself through the helper.
 */
using System.IO;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;

namespace Nexus.Protocol.HiveSync.Codecs.Binary
{
	/// <summary>
	/// Implements the binary representation for the HiveSync protocol 
	/// </summary>
	public class BinaryCodec : MessagePackager
	{
        public BinaryCodec(int codePage)
            : base(codePage)
		{
		}

		/// <summary>
		/// Byte-array decoding goes through BinDocument.Load, and any parse failure surfaces as
		/// DOMException.
		/// </summary>
		public override IMessageElement DecodeMessage(byte[] aMessage)
		{
			DOMOperationBase helper = new DOMOperationImpl(_codePage);
            return new Message(helper, helper.toElement(aMessage, "HiveSync"));
		}

		public override IMessageElement ReadMessageFromStream(Stream stream)
		{
			DOMOperationBase helper = new DOMOperationImpl(_codePage);
            return new Message(helper, helper.toElement(stream, "HiveSync"));
		}

		public override IMessageElement ReadMessageFromStream(byte[] buff)
		{
			DOMOperationBase helper = new DOMOperationImpl(_codePage);
            return new Message(helper, helper.toElement(buff, "HiveSync"));
		}

		public override void WriteMessageToStream(IMessageElement msg, Stream stream)
		{
			DOMOperationBase helper = new DOMOperationImpl(_codePage);
			msg.ToStream(helper, stream);
		}
	}
}
