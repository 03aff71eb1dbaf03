/*
 * A name and password, both set only by the constructor; Guest is one shared instance.
 */
namespace Nexus.Core.Security
{
	public class User
	{
		public static readonly User Guest = new User("guest", "");

		public User(string name, string password)
		{
			Name = name;
			Password = password;
		}

		public string Name { get; private set; }
		public string Password { get; private set; }
	}
}
