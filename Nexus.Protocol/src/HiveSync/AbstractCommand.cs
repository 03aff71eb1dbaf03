using System;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Error;

namespace Nexus.Protocol.HiveSync
{
    //============================================================ 
    // <T>Abstract class for both Request and Response commands.</T> 
    //==============================================================
    public abstract class AbstractCommand : IMessageElement
    {
        protected short m_cmdid = 0;

        /// <summary>
        /// Gets the human readable name of the command
        /// </summary>
        /// <value>The human readable name of the command.</value>
        public abstract String Name { get;}

        protected AbstractCommand(short cmdid)
        {
            // Zero is rejected, so every command, request or response, carries a nonzero id from
            // construction on.
            if (cmdid == 0)
            {
                throw new RepresentationException("cmdid == 0");
            }

            this.m_cmdid = cmdid;
        }

        public short CmdID
        {
            get { return this.m_cmdid; }
        }

        protected object[] GetInternalObjects(object[] aObject)
        {
            System.Collections.Generic.List<object> list = new System.Collections.Generic.List<object>();

            // The one id field is written as "CmdID" for requests and as "RefID" for responses. A
            // type implementing both interfaces gets both pairs, and one implementing neither gets
            // none.
            if (this is RequestCommand)
            {
                list.Add(new NamedValue("CmdID", m_cmdid));
            }

            if (this is ResponseCommand)
            {
                list.Add(new NamedValue("RefID", m_cmdid));
            }

            // The id pair always comes first and the caller's objects follow in their order. A
            // null array yields only the id.
            if (aObject != null)
            {
                list.AddRange(aObject);
            }

            return list.ToArray();
        }

        public virtual void ToStream(DOMOperationBase helper, System.IO.Stream stream)
        {
            ToStream(helper, null, stream);
        }

        /// <summary>
        /// Converts the command to a stream that can be sent to the server using encoding associated with the specified DOMOperationBase object.
        /// </summary>
        /// <param name="helper">DOMOperationBase used for encoding</param>
        /// <param name="aObject">array of object that specify the contents of the command</param>
        /// <param name="stream">the stream that is to receive the command</param>
        protected virtual void ToStream(DOMOperationBase helper, object[] aObject, System.IO.Stream stream)
        {
            helper.toStream(Name, GetInternalObjects(aObject), stream);
        }
    }//class AbstractCommand
}
