using System;
using System.Collections;

namespace Nexus.Protocol.HiveSync.Codecs
{
	// represents the XML element object independent of the storage representation
	public interface IElement
	{
		// name of this element
		string Name{ get; }
		// text value of this element
		string Text { get; }
		// non-text value of this element
		Object Value{ get; }
		// get the parent, returns null if this element is the top element
		IElement Parent { get; }
		// obtain a list of the sub elements if sub elements are allowed
		ICollection Children{ get;}
		// find a collection of children that have a specified name
		ICollection findChildren(string name);
		// get the text of a (only) child with a specified name
		string getChildText(string name);
	}
}
