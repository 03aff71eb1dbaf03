/*
 * Names the kinds of device as lowercase strings. The fields are static but not readonly, so any
 * code can reassign them.
 */
namespace Nexus.Protocol.HiveSync
{
	public class DeviceType
	{
		public DeviceType() {
		}

		public static string PAGER = "pager";
		public static string HANDHELD = "handheld";
		public static string PDA = "pda";
		public static string PHONE = "phone";
		public static string SMARTPHONE = "smartphone";
		public static string SERVER = "server";
		public static string WORKSTATION = "workstation";
	}
}
