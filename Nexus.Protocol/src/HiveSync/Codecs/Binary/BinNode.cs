using System;
using System.Collections;

namespace Nexus.Protocol.HiveSync.Codecs.Binary
{
	/// <summary>
	/// Node of a decoded binary tree, holding a tag byte, an optional parent, a data object and its
	/// children in insertion order.
	/// </summary>
	public class BinNode
	{
		//============================================================
		// <T>_tagName the tag byte of the element</T>
		//============================================================
		private readonly byte m_bTagName;

        //============================================================
        // <T>_parent BinNode the parent of the element</T>
        //============================================================
        private readonly BinNode m_oParent;

        //============================================================
        // <T>_data 	 the data this element contains</T>
        //============================================================
        private object m_oData;

        //============================================================
        // <T>_children    Each element can contain one or more children</T>
        //============================================================
        private readonly ArrayList m_aChildren;

		/// <summary>
		/// Default class constructor
		/// </summary>
		public BinNode() { m_aChildren = new ArrayList(); }

        /// <summary>
        /// This constructor is to be used when a parent is captured 
        /// </summary>
        public BinNode(byte tagName, BinNode parent)
            : this()
        {
            // The node adds itself to the parent before its own fields are set, so a parent's
            // children stay in construction order. The default constructor leaves tag 0 and no
            // parent.
            if (parent != null)
            {
                parent.AddChild(this);
            }

            m_bTagName = tagName;
            m_oParent = parent;
        }

        /// <summary>
        /// Returns the Text of the data held in this BinNode,
        /// or null if the element holds no data
        /// </summary>
        public string Text { get { return m_oData == null ? null : m_oData.ToString(); } }

        public object Data
        {
            get { return m_oData; }
            set { m_oData = value; }
        }

        public BinNode Parent { get { return m_oParent; } }

        /// <summary>
        /// Get the  name of this element
        /// </summary>
        public string Name { get { return Constants.TagByValue(m_bTagName); } }

        public byte ByteName { get { return m_bTagName; } }

        public ICollection Children { get { return m_aChildren; } }

        public void AddChild(BinNode child) { m_aChildren.Add(child); }

        public BinNode SelectSingleNode(String strNodeName)
        {

            // Only direct children are searched. The first name match wins, later duplicates are
            // never returned, and null means no match.
            foreach (BinNode bn in Children)
            {
                if (bn.Name.Equals(strNodeName))
                {
                    return bn;
                }
            }

            return null;
        }

        public override String ToString()
        {
            // Null data prints as "<empty>". Each line ends with CRLF, so concatenated nodes read
            // one per line.
            return this.Name + ":" + (this.Data != null ? this.Data.ToString() : "<empty>") + "\r\n";
        }
    }
}
