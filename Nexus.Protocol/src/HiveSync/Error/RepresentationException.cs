namespace Nexus.Protocol.HiveSync.Error
{
	/// <summary>
	/// A message or element that breaks the protocol's structure.
	/// </summary>
	public class RepresentationException : ProtocolException
	{
		public RepresentationException(string msg) : base(msg) { }
	}

	/// <summary>
	/// A content type or charset that no codec handles.
	/// </summary>
	public class UnsupportedMediaTypeException : ProtocolException
	{
		public UnsupportedMediaTypeException(string msg) : base(msg) { }
	}
}
