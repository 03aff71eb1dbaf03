using System.IO;
using Nexus.Protocol.HiveSync.Codecs;

namespace Nexus.Protocol
{
	// the general contract for a hivesync message element
	public interface IMessageElement
	{
		/// <summary>
		/// Writes this element to the stream through the codec helper.
		/// </summary>
		void ToStream(DOMOperationBase helper, Stream stream);
	}
}
