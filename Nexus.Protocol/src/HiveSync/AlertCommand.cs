using System;
using Nexus.Protocol.HiveSync.Codecs;
using System.IO;


namespace Nexus.Protocol.HiveSync
{
    //============================================================ 
    // <T>Class that abstracts the operations of an Alert Command.</T> 
    //============================================================ 
    public sealed class AlertCommand : AbstractCommand, RequestCommand
    {
        // The expected command name
        public const string COMMAND_NAME = "Alert";

        // Parameter
        private AlertCode m_iAlertCode;
        // The parameterized Alert constructor.
        // Build a command from data provided by caller.
        public AlertCommand(short cmdid, AlertCode iAlertCode)
            : base(cmdid)
        {
            m_iAlertCode = iAlertCode;
        }

        /// <summary>
        /// Both the id and the code are read from the element before the base constructor runs, so
        /// an element whose id is zero throws RepresentationException.
        /// </summary>
        public AlertCommand(DOMOperationBase helper, IElement eAlert)
            : this(Util.extractCommandId(helper, eAlert, true), (AlertCode)Util.extractAlertCode(helper, eAlert, true))
        {
        }

        // <T>Property reading the event code of the alert</T> 
        // 
        // @return  AlertCode Event code
        public AlertCode AlertCode
        {
            get { return this.m_iAlertCode; }
        }

        //	<T>Property returning the staticly allocated string "Alert"</T> 
        // 
        // @return  String Name of the package
        public override string Name
        {
            get { return COMMAND_NAME; }
        }

        // <T>Converts the Alert command to a stream</T> 
        public override void ToStream(DOMOperationBase helper, Stream stream)
        {
            // This writes its own start and end markers instead of using GetInternalObjects. The
            // order is fixed: CmdID, then Code, with the code written as a short.
            helper.elementRepresentation(stream, Name, Constants.ELEMENT_START);
            new NamedValue("CmdID", m_cmdid).ToStream(helper, stream);
            new NamedValue("Code", (short)m_iAlertCode).ToStream(helper, stream);
            helper.elementRepresentation(stream, Name, Constants.ELEMENT_END);
        }
    }
}
