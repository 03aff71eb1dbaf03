/*
 * Reads and writes 16- and 32-bit integers with the most significant byte first. Readers take a
 * buffer and an offset, and writers return a new 2- or 4-byte array. The signed writers reuse the
 * unsigned ones through a cast that keeps the bits.
 */
namespace Nexus.Core
{
	/// <summary>
	/// Integers in network byte order (big-endian), as the binary codec writes them.
	/// </summary>
	public class TypeUtil
	{
		public static short NetToHostInt16(byte[] data, int offset)
		{
			// The cast to short restores the sign: bytes 0xFF, 0xFE give 0xFFFE, which becomes -2.
			return (short)((data[offset] << 8) | data[offset + 1]);
		}

		public static int NetToHostInt32(byte[] data, int offset)
		{
			return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
		}

		public static byte[] HostToNetInt16(short value)
		{
			return HostToNetUInt16((ushort)value);
		}

		public static byte[] HostToNetUInt16(ushort value)
		{
			return new byte[] { (byte)(value >> 8), (byte)value };
		}

		public static byte[] HostToNetInt32(int value)
		{
			return HostToNetUInt32((uint)value);
		}

		public static byte[] HostToNetUInt32(uint value)
		{
			return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}
	}
}
