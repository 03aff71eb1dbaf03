namespace Nexus.Protocol.HiveSync
{
	/// <summary>
	/// Marks a command a client sends; it is written with its CmdID.
	/// </summary>
	public interface RequestCommand { }

	/// <summary>
	/// Marks a command that answers one; it is written with its RefID.
	/// </summary>
	public interface ResponseCommand { }
}
