using System.Collections;
using Nexus.Protocol.HiveSync;

namespace Nexus.Client
{
    /// <summary>
    /// The commands of one side of the conversation, in the order they were added.
    /// </summary>
    public class CommandList : IEnumerable
    {
        private readonly ArrayList _commands = new ArrayList();

        /// <summary>
        /// A list of responses holds commands whose CmdID is the RefID of the request they answer,
        /// so both kinds are found by LocateById alike.
        /// </summary>
        public CommandList(bool responses)
        {
        }

        public bool IsEmpty()
        {
            return _commands.Count == 0;
        }

        public void Add(AbstractCommand command)
        {
            _commands.Add(command);
        }

        public void Delete(AbstractCommand command)
        {
            _commands.Remove(command);
        }

        public AbstractCommand LocateById(short id)
        {
            foreach (AbstractCommand command in _commands)
                if (command.CmdID == id)
                    return command;
            return null;
        }

        public AbstractCommand[] ToArray()
        {
            return (AbstractCommand[])_commands.ToArray(typeof(AbstractCommand));
        }

        /// <summary>
        /// Replaces the list with the commands given.
        /// </summary>
        public void FromArray(AbstractCommand[] commands)
        {
            _commands.Clear();
            _commands.AddRange(commands);
        }

        public IEnumerator GetEnumerator()
        {
            return _commands.GetEnumerator();
        }
    }
}
