namespace Nexus.Protocol.HiveSync.Codecs
{
    using System;
    using Nexus.Core.Error;

    /// <summary>
    /// Adds no members of its own, and each constructor only forwards to a NexusException
    /// constructor.
    /// </summary>
    public class DOMException : NexusException
    {
        public DOMException(string msg) : base(msg) { }
        public DOMException(string msg, Exception[] par) : base(msg, par) { }
        /// <summary>
        /// The message is the cause's full ToString text, and the cause is not passed on to the
        /// base constructor.
        /// </summary>
        public DOMException(Exception cause) : base(cause.ToString()) { }
        public DOMException(string msg, Exception cause) : base(msg, cause) { }
    }
}
