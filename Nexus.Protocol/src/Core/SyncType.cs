using System;

namespace Nexus.Core
{
	/// <summary>
	/// Sync modes, a bit each; Meta writes them as one byte.
	/// </summary>
	[Flags]
	public enum SyncType
	{
		SYNC_ALL = 0x01,
		SYNC_BY_REFRESH = 0x02,
		SYNC_BY_VALUE = 0x04,
		SYNC_BY_REFRESH_SYNC = 0x08,
		SYNC_ONE_WAY = 0x10,
		FILE_TRANSFER = 0x20
	}
}
