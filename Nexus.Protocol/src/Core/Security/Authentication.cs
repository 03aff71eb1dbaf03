using System;
using System.Security.Cryptography;

namespace Nexus.Core.Security
{
	/// <summary>
	/// Turns a user into the text of a Cred element and back.
	/// </summary>
	public abstract class Authentication
	{
		protected readonly int _codePage;

		protected Authentication(int codePage)
		{
			_codePage = codePage;
		}

		public abstract string getData(User user);
		public abstract User getUser(string data);

		protected User Split(string text)
		{
			int i = text.IndexOf(':');
			return i < 0 ? new User(text, "") : new User(text.Substring(0, i), text.Substring(i + 1));
		}
	}

	/// <summary>
	/// "name:password" in base64.
	/// </summary>
	public class BasicAuthentication : Authentication
	{
		public BasicAuthentication(int codePage) : base(codePage) { }

		public override string getData(User user)
		{
			return Convert.ToBase64String(StringUtils.StringToASCIIArray(_codePage, user.Name + ":" + user.Password));
		}

		public override User getUser(string data)
		{
			return Split(StringUtils.ASCIIArrayToString(_codePage, Convert.FromBase64String(data)));
		}
	}

	/// <summary>
	/// "name:md5(password)" as hex; the password itself is not sent.
	/// </summary>
	public class MD5Authentication : Authentication
	{
		public MD5Authentication(int codePage) : base(codePage) { }

		public override string getData(User user)
		{
			using (MD5 md5 = MD5.Create())
				return user.Name + ":" + BitConverter.ToString(md5.ComputeHash(StringUtils.StringToASCIIArray(_codePage, user.Password))).Replace("-", "").ToLowerInvariant();
		}

		public override User getUser(string data)
		{
			return Split(data);
		}
	}
}
