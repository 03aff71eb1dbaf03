using System;

namespace Nexus.Protocol.HiveSync
{
	// valid Sync 'Action' codes
	// the response state of important HiveSync operations are flagged to ensure backwards compatibility
	// __Only__ LoginCommand and SyncCommand offer a 'client action required?' flag in the response flag byte!
	// Though it may prove easiest to include it in all the responses from a client - so that the server
	// never has to check the message type before attempting to apply a client action...
	//
	// The ReqClientAction is a set of zero or more flags formatted as options in a byte
	//

	[Flags]
	public enum ReqClientAction : byte
	{
		/// <summary>
		/// Each value is a single bit so that actions can be combined: INSTALL | UPDATE | SYNC is
		/// 0x15.
		/// </summary>
		NONE = 0,

		INSTALL = 0x01,
		DELETE = 0x02,
		UPDATE = 0x04,
		INSERT = 0x08,

		// The client should perform a 'sync' after this
		SYNC = 0x10
		// The rest are unused at this time
	}
}
