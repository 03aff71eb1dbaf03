/*
 * Gives names to numeric alert codes in three ranges: 100-104 display and readiness codes, 200-210
 * sync modes with 206-210 mirroring 200 and 202-205, and 221-224 message-flow codes.
 */
namespace Nexus.Protocol.HiveSync
{
	// valid Synchronization Alert codes
	public enum AlertCode {
		DISPLAY = 100,
		DB_READY_TO_SYNC = 101,
		EXEC_READY_TO_SYNC = 104,

		TWO_WAY = 200,
		SLOW = 201,
		ONE_WAY_FROM_CLIENT = 202,
		REFRESH_FROM_CLIENT = 203,
		ONE_WAY_FROM_SERVER = 204,
		REFRESH_FROM_SERVER = 205,

		TWO_WAY_BY_SERVER = 206,
		ONE_WAY_FROM_CLIENT_BY_SERVER = 207,
		REFRESH_FROM_CLIENT_BY_SERVER = 208,
		ONE_WAY_FROM_SERVER_BY_SERVER = 209,
		REFRESH_FROM_SERVER_BY_SERVER = 210,

		RESULT_ALERT = 221,
		NEXT_MESSAGE = 222,
		SUSPEND_MESSAGE = 223,
		EXEC_MESSAGE = 224
	}
}
