/*
 * Supplies a User, the name and password pair that Authentication encodes.
 */
namespace Nexus.Core.Security
{
	public interface ICredential
	{
		User getUser();
	}
}
