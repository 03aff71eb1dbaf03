using System.Text;

namespace Nexus.Core
{
	/// <summary>
	/// Converts between text and bytes in a given code page.
	/// </summary>
	public class StringUtils
	{
		public static string ASCIIArrayToString(int codePage, byte[] data)
		{
			return ASCIIArrayToString(codePage, data, 0, data.Length);
		}

		public static string ASCIIArrayToString(int codePage, byte[] data, int offset, int length)
		{
			return Encoding.GetEncoding(codePage).GetString(data, offset, length);
		}

		public static byte[] StringToASCIIArray(int codePage, string str)
		{
			return Encoding.GetEncoding(codePage).GetBytes(str);
		}
	}
}
