using System;
using System.Collections;
using System.IO;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;
namespace Nexus.Protocol.HiveSync
{
	/// <summary>
	/// Represents the SyncBody exchanged as the main messaging construct in the HiveSync protocol.
	/// </summary>
	public class SyncBody : IMessageElement
	{
		/// <summary>
		/// The constructor guarantees this array is non-null, non-empty, and holds only allowed,
		/// non-null commands.
		/// </summary>
		private AbstractCommand[] m_commands;
        private bool m_bFinal;
        /// <summary>
        /// Command names are wrapped in colons so each name can be matched with one IndexOf on this
        /// string.
        /// </summary>
        private static string ALLOWED_COMMANDS = ":Alert:Add:Exec:Get:Put:Results:Status:Install:Sync:";
        /// <summary>
        /// Creates a SyncBody
        /// </summary>
        /// <param name="commands">commands, there are many types all dervied from AbstractCommand</param>
        /// <param name="bFinal">messaging complete, false indicates another SyncML request follows.</param>
        public SyncBody(AbstractCommand[] commands, bool bFinal)
		{
			// The null check must come before storing and reading Length, or a null array would
			// throw NullReferenceException instead of RepresentationException.
			if (commands == null)
			{
				throw new RepresentationException("commands array parameter is null");
			}
			m_commands = commands;
			if (m_commands.Length < 1)
			{
				throw new RepresentationException("AbstractCommand[] array length is less than 1");
			}
			foreach (AbstractCommand ac in m_commands)
			{
				if (ac == null)
				{
					// IndexOf with null finds the first null entry, which is the one that
					// triggered this exception.
					throw new RepresentationException("AbstractCommand array contains a null value, index = " + Array.IndexOf(m_commands, ac));
				}
				// Any command whose Name is not in ALLOWED_COMMANDS is rejected when the body is
				// built.
				if (ALLOWED_COMMANDS.IndexOf(":" + ac.Name + ":") < 0)
					throw new RepresentationException("command array contains the wrong command: " + ac.Name);
			}
			m_bFinal = bFinal;
		}
        /// <summary>
        /// Creates a SyncBody
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="syncBodyElement">Element Node From a parsed HiveSync SyncBody element.</param>
        public SyncBody(DOMOperationBase helper, IElement syncBodyElement)
            : this(Util.extractCommands(helper, syncBodyElement, true), Util.extractFinal(helper, syncBodyElement, false)) { }
        #region Properties
        /// <summary>
        /// Gets the commands as an array of Command Objects.
        /// </summary>
        public AbstractCommand[] Commands { get { return m_commands; } }
        /// <summary>
        /// Gets/Sets the a flag indicating the end of the SyncML item.
        /// </summary>
        public bool Final { get { return m_bFinal;} set { m_bFinal = value; } }
        #endregion
        /// <summary>
        /// Writes the Element information to the stream.
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="stream">Output stream</param>
        public void ToStream(DOMOperationBase helper, Stream stream)
        {
            ArrayList aBodyItems = new ArrayList();
            aBodyItems.AddRange(m_commands);
            // Final is written as an empty element after all commands, and only when the flag is
            // true.
            if (Final)
                aBodyItems.Add(new NamedValue("Final", (string) null));
            helper.toStream("Body", aBodyItems.ToArray(), stream);
        }
	}
}
