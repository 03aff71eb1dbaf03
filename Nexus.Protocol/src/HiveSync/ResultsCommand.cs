using System.Collections;
using Nexus.Protocol.HiveSync.Codecs;
namespace Nexus.Protocol.HiveSync
{
	/// <summary>
	/// Represents a Results  Command, as defined in the HiveSync protocol.
	/// </summary>
	public sealed class ResultsCommand :  ItemizedCommand, ResponseCommand
    {
        /// <summary>
        /// Command Name.
        /// </summary>
        public const string COMMAND_NAME = "Results";
        /// <summary>
        /// Results Command constructor
        /// </summary>
        /// <param name="cmdid">Identifier for this Results Command.</param>
        /// <param name="m">The track information</param>
        /// <param name="items">set of items</param>
        /// <param name="bMoreData">flag indicating the availability of data</param>
        public ResultsCommand(short cmdid, Meta m, ArrayList items, bool bMoreData)
			:base(cmdid, m, items,bMoreData)
		{ }
        /// <summary>
        /// ResultsCommand, derived DOMOperationBase for encoding 
        /// </summary>
        /// <param name="helper">DOMOperationBase derived encoder to use to build the document.</param>
        /// <param name="eResults">Element Node From a parsed HiveSync Command element.</param>
        public ResultsCommand(DOMOperationBase helper, IElement eResults)
            : this(Util.extractCommandRef(helper, eResults, true), Util.extractMeta(helper, eResults, false), Util.extractItems(helper, eResults, false), Util.extractMoreData(helper, eResults, false)) { }

        /// <summary>
        /// Name of this command.
        /// </summary>
		public override string Name { get { return COMMAND_NAME; } }
	}
}
