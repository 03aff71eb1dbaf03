/*
 * Codec-neutral reader and writer used by messages. Subclasses supply the parsing into IElement
 * trees and the byte-level writing of tags and values. This class adds typed extract helpers and
 * the recursive toStream writer. Each helper calls extractElement, parses the child's Text and
 * returns the caller's default when parsing fails. toStream chooses, for each content, between a
 * compact tag, a single value, or a start tag followed by nested content and an end tag.
 */
using System;
using System.IO;

using Nexus.Protocol.HiveSync.Codecs.Binary;

namespace Nexus.Protocol.HiveSync.Codecs
{
    //============================================================ 
    // <T>Base class for reading and writing message elements.</T> 
    //============================================================ 
    public abstract class DOMOperationBase
    {
        private readonly int _codePage;

        /// <summary>
        /// Aliases for the iHow values that elementRepresentation accepts.
        /// </summary>
        public const int START = Constants.ELEMENT_START;
        public const int END = Constants.ELEMENT_END;
        public const int SINGLE = Constants.ELEMENT_COMPACT;

        public abstract IElement toElement(byte[] aMessage, string strElementName);
        public abstract IElement toElement(Stream stream, string strElementName);

        public abstract IElement extractElement(object eParent, string childName, bool isRequired);
        public abstract string extractElementText(object eParent, string childName, bool isRequired);

        public abstract void elementRepresentation(Stream ms, string strElementName, int iHow);
        public abstract void contentRepresentation(Stream ms, object oContent);

        protected DOMOperationBase(int codePage)
        {
            _codePage = codePage;
        }

        public int CodePage { get { return _codePage; } }

        /// <summary>
        /// Boolean.Parse accepts only true/false text in any letter case; other text returns the
        /// default. A missing required child still throws from extractElement, because only parse
        /// errors are caught.
        /// </summary>
        public bool extractElementBool(object eParent, string childName, bool isRequired, bool bDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return bDefaultValue;

            try
            {
                return Boolean.Parse(e.Text);
            }
            catch (Exception) { }

            return bDefaultValue;
        }

        public char extractElementChar(object eParent, string childName, bool isRequired, char cDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return cDefaultValue;

            try
            {
                // Empty text throws IndexOutOfRangeException and null text a
                // NullReferenceException; both are caught and give the default.
                return e.Text[0];
            }
            catch (Exception) { }

            return cDefaultValue;
        }

        public double extractElementDouble(object eParent, string childName, bool isRequired, double dblDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return dblDefaultValue;

            try
            {
                return Double.Parse(e.Text);
            }
            catch (Exception) { }

            return dblDefaultValue;
        }

        public short extractElementShort(object eParent, string childName, bool isRequired, short iDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return iDefaultValue;

            try
            {
                // Text "12" yields 12, while "abc", an empty string or anything above 32767 throws
                // and yields the default.
                return Int16.Parse(e.Text);
            }
            catch (Exception) { }

            return iDefaultValue;
        }

        public int extractElementInt(Object eParent, String childName, bool isRequired, int iDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return iDefaultValue;

            try
            {
                return Int32.Parse(e.Text);
            }
            catch (Exception) { }

            return iDefaultValue;
        }

        public UInt32 extractElementUInt(object eParent, string childName, bool isRequired, UInt32 iDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return iDefaultValue;

            try
            {
                return UInt32.Parse(e.Text);
            }
            catch (Exception) { }

            return iDefaultValue;
        }

        public long extractElementLong(object eParent, string childName, bool isRequired, long lDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return lDefaultValue;

            try
            {
                return Int64.Parse(e.Text);
            }
            catch (Exception) { }

            return lDefaultValue;
        }

        public byte extractElementByte(object eParent, String childName, bool isRequired, byte nDefaultValue)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return nDefaultValue;

            try
            {
                return Byte.Parse(e.Text);
            }
            catch (Exception) { }

            return nDefaultValue;
        }

        public byte[] extractElementByteArray(object eParent, String childName, bool isRequired)
        {
            IElement e = extractElement(eParent, childName, isRequired);

            if (e == null) return null;

            try
            {
                // Value is the node's raw Data, so only a binary payload casts. A string or a
                // number makes the cast fail, and the method returns null.
                return (byte[])e.Value;
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Writes aContent inside the named element. Commands pass the object[] from
        /// AbstractCommand.GetInternalObjects, whose first entry is the CmdID or RefID NamedValue.
        /// A command therefore becomes its start tag, each nested value, then its end tag.
        /// </summary>
        public virtual void toStream(String strElementName, object aContent, System.IO.Stream stream)
        {
            if (aContent == null)
            {
                elementRepresentation(stream, strElementName, Constants.ELEMENT_COMPACT);
            }
            else
            {
                System.Type t = aContent.GetType();
                // Null and zero-length arrays, an empty byte[] included, become a compact tag with
                // no content.
                if (t.IsArray && ((System.Array)aContent).Length == 0)
                {
                    elementRepresentation(stream, strElementName, Constants.ELEMENT_COMPACT);
                }
                else
                {
                    elementRepresentation(stream, strElementName, Constants.ELEMENT_START);

                    // byte[] is tested before the general array branch so it is written as one
                    // binary value, not element by element.
                    if (t.Equals(typeof(byte[])))
                    {
                        contentRepresentation(stream, aContent);
                    }
                    else if (t.IsArray)
                    {
                        // Other arrays are enumerated as object[]. Each IMessageElement item
                        // writes itself, recursing back into this method for nested elements.
                        foreach (object o in (object[])aContent)
                        {
                            try
                            {
                                ((IMessageElement)o).ToStream(this, stream);
                            }
                            catch (System.InvalidCastException)
                            {
                                // An item that is not an IMessageElement fails the cast and is
                                // written as a plain typed value instead.
                                contentRepresentation(stream, o);
                            }
                        }
                    }
                    else if (aContent is IMessageElement)
                    {
                        ((IMessageElement)aContent).ToStream(this, stream);
                    }
                    else
                    {
                        contentRepresentation(stream, aContent);
                    }

                    // Reached only on the start-tag path, so each start tag written above gets its
                    // matching end.
                    elementRepresentation(stream, strElementName, Constants.ELEMENT_END);
                }
            }
        }
    }//class DOMOperationBase
}
