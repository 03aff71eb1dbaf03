using System;

namespace Nexus.Core.Error
{
	/// <summary>
	/// Base of the project's exceptions; the first non-null cause becomes the inner exception.
	/// </summary>
	public class NexusException : Exception
	{
		public NexusException(string msg) : base(msg) { }

		public NexusException(string msg, Exception cause) : base(msg, cause) { }

		public NexusException(string msg, Exception[] causes)
			: base(msg, causes == null ? null : Array.Find(causes, c => c != null)) { }
	}
}
