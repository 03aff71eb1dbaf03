using System;
using System.Text;

namespace Nexus.Core
{
	/// <summary>
	/// Small helpers shared by the protocol classes.
	/// </summary>
	public class Util
	{
		/// <summary>
		/// Text payloads travel as UTF-8, the client's code page.
		/// </summary>
		public static byte[] StringToByteArray(string str)
		{
			return Encoding.UTF8.GetBytes(str);
		}

		public static void verifyNonNull(object o)
		{
			if (o == null)
				throw new ArgumentNullException();
		}
	}
}
