using Nexus.Protocol;
using Nexus.Protocol.HiveSync;

namespace Nexus.Client
{
    /// <summary>
    /// Carries one message to the server and brings its answer back.
    /// </summary>
    public abstract class Transport
    {
        /// <summary>
        /// Returns the server's answer and its HTTP code; code 0 with no message when no server answered.
        /// </summary>
        public abstract Message DoRequest(MessagePackager packager, Message msg, string contentType, bool compression, bool encryption, string user, ref string cookie, out int code);
    }
}
