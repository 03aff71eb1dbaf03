/*
 * Protocol error carrying an optional short status code, which stays UNKNOWN (-1) unless a
 * constructor sets it.
 */
using System;
using Nexus.Core.Error;

namespace Nexus.Protocol 
{
	public class ProtocolException : NexusException 
	{
		public static short UNKNOWN = -1;
		private short statusCode = UNKNOWN;

		public ProtocolException(string strMsg) : base(strMsg)
		{
		}

		public ProtocolException(short statusCode, string strMsg) : this(statusCode, strMsg, null)
		{
		}

		public ProtocolException(string strMsg, Exception cause) : this(UNKNOWN, strMsg, cause)
		{
		}

		/// <summary>
		/// Every constructor except the message-only one ends here. The cause is wrapped in a
		/// one-element array, which holds null when no cause is given.
		/// </summary>
		public ProtocolException(short statusCode, string strMsg, Exception cause) : base(strMsg, new Exception[] { cause })
		{
			this.statusCode = statusCode;
		}

		public ProtocolException(Exception cause) : this(UNKNOWN, "", cause)
		{
		}

		public short Status
		{
			get
			{
				return statusCode;
			}
		}
	}
}
