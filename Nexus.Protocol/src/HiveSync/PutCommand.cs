using System;
using System.Collections;
using Nexus.Protocol.HiveSync.Codecs;
namespace Nexus.Protocol.HiveSync
{
	/// <summary>
	/// Represents a <b>Put</b> Command, as defined in the HiveSync protocol.
	/// </summary>
	public sealed class PutCommand :  ItemizedCommand, RequestCommand
	{
        /// <summary> Command name</summary>
        public const string COMMAND_NAME = "Put";
        /// <summary>
        /// Constructor taking  &lt;Meta&gt; and set of items.
        /// </summary>
        /// <param name="cmdid">Identifier for this Put Command.</param>
        /// <param name="m">The track information</param>
        /// <param name="items">set of items</param>
        /// <param name="bMoreData">flag indicating the availability of data</param>
        public PutCommand(short cmdid, Meta m, ArrayList items, bool bMoreData)
            : base(cmdid, m, items, bMoreData)
        {
            // This runs after the base constructor has stored the items, so the length check is on
            // m_items. A Put must carry at least one item, and an empty list throws
            // ArgumentException.
            if (m_items.Length < 1)
				throw new ArgumentException("Item[] array: length is less than 1");
        }
        /// <summary>
        /// PutCommand, derived DOMOperationBase for encoding 
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="ePut">Element Node From a parsed HiveSync Command element.</param>
        public PutCommand(DOMOperationBase helper, IElement ePut)
            : this(Util.extractCommandId(helper, ePut, true), Util.extractMeta(helper, ePut, false), Util.extractItems(helper, ePut, true), Util.extractMoreData(helper, ePut, false)) { }

        /// <summary>
        /// Name of this command.
        /// </summary>
        public override string Name { get { return COMMAND_NAME; } }
	}
}
