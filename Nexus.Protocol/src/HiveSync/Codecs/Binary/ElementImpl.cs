/*
 * Adapts a BinNode to IElement so that codec-neutral code can read names, text, values, parents
 * and children. Parent, Children and findChildren build new wrappers on every call, so two
 * wrappers for one node are different objects. Children and findChildren return new lists that
 * later changes to the node do not alter.
 */
using System;
using System.Collections;

namespace Nexus.Protocol.HiveSync.Codecs.Binary
{
    //============================================================ 
    // <T>IElement wrapper around a BinNode.</T> 
    //============================================================ 

    public class ElementImpl : IElement
    {
        private readonly BinNode m_oElement;

        /// <summary>
        /// Takes object but requires a BinNode; anything else throws InvalidCastException.
        /// </summary>
        public ElementImpl(object e)
        {
            m_oElement = (BinNode)e;
        }

        public BinNode Element { get { return m_oElement; } }

        public String Name { get { return m_oElement.Name; } }

        public String Text { get { return m_oElement.Text; } }

        public object Value { get { return m_oElement.Data; } }

        public IElement Parent { get { return m_oElement.Parent == null ? null : new ElementImpl(m_oElement.Parent); } }

        public ICollection Children
        {
            get
            {
                ArrayList returnArray = new ArrayList();
                foreach (BinNode bn in m_oElement.Children)
                {
                    returnArray.Add(new ElementImpl(bn));
                }
                return returnArray;
            }
        }

        /// <summary>
        /// Returns every direct child with this name, in child order; the result is empty when none
        /// match.
        /// </summary>
        public ICollection findChildren(String name)
        {
            ArrayList al = new ArrayList();
            foreach (BinNode bn in m_oElement.Children)
            {
                if (bn.Name == name)
                {
                    al.Add(new ElementImpl(bn));
                }
            }
            return al;
        }

        public string getChildText(String name)
        {
            BinNode bn = m_oElement.SelectSingleNode(name);
            if (bn == null) return null;

            return bn.Text;
        }

        /// <summary>
        /// The ns argument is ignored; lookup is by name among direct children only.
        /// </summary>
        public BinNode getChild(String name, Object ns)
        {
            return m_oElement.SelectSingleNode(name);
        }
    } //class ElementImpl
}
