/*
 * Parses the binary form of a message into a tree of BinNode elements, either from a byte array
 * (Load) or straight from a stream (LoadFromStream). Both loaders keep a stack of open elements
 * and read one tag byte at a time. Bytes 1–63 open a child of the stack top. A byte whose low
 * seven bits match the top's tag closes it. Bytes above 240 carry a typed value that is stored in
 * the top element's Data. SelectSingleNode needs a prior load to have set the root.
 */
using System;
using System.IO;
using Nexus.Core;

namespace Nexus.Protocol.HiveSync.Codecs.Binary
{
	/// <summary>
	/// Tree of BinNode elements read from the binary representation.
	/// </summary>
	public class BinDocument
	{
		/// <summary>
		/// Set by the first element opened while the stack is empty; a later top-level element
		/// replaces it.
		/// </summary>
		private BinNode rootNode;
		private readonly int _codePage;

		public BinDocument(Int32 codepage)
		{
			_codePage = codepage;
		}

		/// <summary>
		/// Returns the index just past the root's closing byte when one is found, or data.Length if
		/// the array ends first; zero bytes are skipped.
		/// </summary>
		public Int32 Load(byte[] data)
		{
			System.Collections.Stack contextStack = new System.Collections.Stack();
			//temporary reference
			BinNode tmpRef;

			Int32 i;
			for (i = 0; i < data.Length; i++)
			{
				if (data[i] > 0)
				{
					BinNode headOfTheStack = null;
					if (contextStack.Count > 0)
					{
						headOfTheStack = (BinNode)contextStack.Peek();
					}

					// Bytes 1–63 are start tags; the BinNode constructor adds the new node to its
					// parent's children.
					if (data[i] < 64)
					{
						BinNode element = new BinNode(data[i], headOfTheStack);
						contextStack.Push(element);
						if (headOfTheStack == null)
							rootNode = element;
					}
						//
						//end tag
						//
					else if (data[i] < 192)
					{
						// Bytes 64–191 are end tags whose low seven bits must equal the open
						// element's tag, so 0x85 closes an element opened by 0x05. Peek on an
						// empty stack throws InvalidOperationException.
						BinNode topOfContStack = (BinNode)contextStack.Peek();
						if (topOfContStack.ByteName == (data[i] & 0x7F))
						{
							contextStack.Pop();
							//root element finished
							if (data[i] == (Constants.ELEMENT_END | 0x80))
							{
								// Counts this closing byte as consumed; anything after it in the
								// array is left unread.
								return i + 1;
							}
						}
						else
							throw new DOMException("The tag " + Constants.TagByValue(data[i]) + " was not closed");
					}
						//
						//data block
						//
					else if (data[i] > 240)
					{
						// Each case moves i to the last payload byte, so the loop's i++ lands on
						// the next tag.
						tmpRef = (BinNode)contextStack.Peek();
						switch (data[i])
						{
							//one byte
							case Constants.TYPE_UNSIGNED_BYTE:
								tmpRef.Data = data[i + 1];
								i++;
								break;
								//boolean
							case Constants.TYPE_BOOLEAN:
								tmpRef.Data = (data[i + 1] == 'Y' ? "Y" : "N");
								i++;
								break;
								//char
							case Constants.TYPE_CHAR:
								tmpRef.Data = System.Text.Encoding.GetEncoding(_codePage).GetChars(data, i + 1, 1)[0];
								i++;
								break;
								//2 byte int
							case Constants.TYPE_UNSIGNED_SHORT:
								tmpRef.Data = TypeUtil.NetToHostInt16(data, i + 1);
								i += 2;
								break;
								//4 byte int
							case Constants.TYPE_UNSIGNED_INT:
								tmpRef.Data = TypeUtil.NetToHostInt32(data, i + 1);
								i += 4;
								break;
								//string
							case Constants.TYPE_CSTRING:
								// The 16-bit length is read signed and recast to UInt16, so
								// lengths from 32768 to 65535 stay positive. Tracing "abc" with
								// its type byte at i: the length bytes are at i+1 and i+2, the
								// text is at i+3..i+5, i becomes i+5, and the loop continues at
								// i+6.
								int sLen = (UInt16)TypeUtil.NetToHostInt16(data, i + 1);
								tmpRef.Data = StringUtils.ASCIIArrayToString(_codePage, data, i + 3, sLen);
								i += sLen + 2;
								break;
							case Constants.TYPE_BINARY: // byte Array
								// Same length prefix as strings; the payload is copied into a new
								// array of exactly that length.
								int bytLen = (UInt16)TypeUtil.NetToHostInt16(data, i + 1);
								byte[] content = new byte[bytLen];
								for (int byteArrayIndex = 0; byteArrayIndex < bytLen; byteArrayIndex++)
								{
									content[byteArrayIndex] = data[i + 3 + byteArrayIndex];
								}
								tmpRef.Data = content;
								i += bytLen + 2;
								break;
							default:
								throw new DOMException("data type not supported!");
						}
					}
						//
						//undefined
						//
					else
						throw new DOMException("Undefined tag !!");
				}
			}

			return i;
		}

		/// <summary>
		/// Fills array from offset 0 with exactly count bytes, looping because Stream.Read may
		/// return fewer bytes than requested. A zero read means the stream ended early and throws
		/// DOMException.
		/// </summary>
		private int ReadBytes(byte[] array, Stream stream, int count)
		{
			int remaining = count;
			int total = 0;
			do
			{
				int read = stream.Read(array, total, remaining);
				if (read == 0)
				{
					throw new DOMException("The stream ended before the element's data");
				}
				total += read;
				remaining -= read;
			} while (total < count);
			return total;
		}

		//
		//convertor method
		//
		public Int32 LoadFromStream(Stream stream)
		{
			// Shared scratch buffer for length prefixes, numbers and strings; its size caps string
			// payloads below.
			byte[] bufferMemory = new byte[1024]; // should be enough for most uses....

			System.Collections.Stack contextStack = new System.Collections.Stack();
			//temporary reference
			BinNode tmpRef;

			// Indexes
			Int32 i = 0;

			// Streams
			Int32 activeRead;

			// Uses the same tag ranges as Load, but reading stops at the root's closing byte, so
			// the stream is left positioned right after the message.
			while ((activeRead = stream.ReadByte()) != -1)
			{
				byte thisTag = (byte)activeRead;
				if (thisTag > 0)
				{
					BinNode headOfTheStack = null;
					if (contextStack.Count > 0)
					{
						headOfTheStack = (BinNode)contextStack.Peek();
					}

					if (thisTag < 64)
					{
						BinNode element = new BinNode(thisTag, headOfTheStack);
						contextStack.Push(element);
						if (headOfTheStack == null)
							rootNode = element;
					}
						//
						//end tag
						//
					else if (thisTag < 192)
					{
						BinNode topOfContStack = (BinNode)contextStack.Peek();
						if (topOfContStack.ByteName == (thisTag & 0x7F))
						{
							contextStack.Pop();
							//root element finished
							if (thisTag == (Constants.ELEMENT_END | 0x80))
							{
								// i counts the bytes consumed before this tag, so i + 1 includes
								// the closing byte.
								return i + 1;
							}
						}
						else
							throw new DOMException("The tag " + Constants.TagByValue(thisTag) + " was not closed");
					}
						//
						//data block
						//
					else if (thisTag > 240)
					{
						tmpRef = (BinNode)contextStack.Peek();

						switch (thisTag)
						{
							//one byte
							case Constants.TYPE_UNSIGNED_BYTE:
								tmpRef.Data = (byte)stream.ReadByte();
								i++;
								break;
							//boolean
							case Constants.TYPE_BOOLEAN:
								tmpRef.Data = (stream.ReadByte() == 'Y' ? "Y" : "N");
								i++;
								break;
							//char
							case Constants.TYPE_CHAR:
								tmpRef.Data = System.Text.Encoding.GetEncoding(_codePage).GetChars(new byte[] { (byte)stream.ReadByte() })[0];
								i++;
								break;
							//2 byte int
							case Constants.TYPE_UNSIGNED_SHORT:
								ReadBytes(bufferMemory, stream, 2);
								tmpRef.Data = TypeUtil.NetToHostInt16(bufferMemory, 0);
								i += 2;
								break;
							//4 byte int
							case Constants.TYPE_UNSIGNED_INT:
								ReadBytes(bufferMemory, stream, 4);
								tmpRef.Data = TypeUtil.NetToHostInt32(bufferMemory, 0);
								i += 4;
								break;
							//string
							case Constants.TYPE_CSTRING:
								ReadBytes(bufferMemory, stream, 2);
								int stringLength = (UInt16)TypeUtil.NetToHostInt16(bufferMemory, 0);
								// Strings land in the 1024-byte buffer, so a length of 1024 or
								// more is rejected before any payload is read.
								if (stringLength >= 1024) // buffer length; can't get through the stack check for MaxLengthString otherwise.
								{
									throw new ProtocolException("String too long in protocol element");
								}
								if (stringLength > 0)
								{
									ReadBytes(bufferMemory, stream, stringLength);
									tmpRef.Data = StringUtils.ASCIIArrayToString(_codePage, bufferMemory, 0, stringLength);
								}
								else
								{
									// A zero length reads nothing and stores an empty string
									// rather than leaving Data null.
									tmpRef.Data = string.Empty;				
								}
								// Adds the prefix and the payload; the type byte itself is counted
								// by the i++ at the end of the loop.
								i += stringLength + 2;
								break;
							case Constants.TYPE_BINARY: // byte Array
								ReadBytes(bufferMemory, stream, 2);
								int bytLen = (UInt16)TypeUtil.NetToHostInt16(bufferMemory, 0);
								// Binary payloads get their own array sized from the prefix, so
								// the scratch buffer does not limit them.
								if (bytLen > 0)
								{
									tmpRef.Data = new byte[bytLen];
									ReadBytes(tmpRef.Data as byte[], stream, bytLen);
								}
								else
									tmpRef.Data = new byte[0];

								i += bytLen + 2;
								break;
							default:
								throw new DOMException("data type not supported!");
						}
					}
						//
						//undefined
						//
					else
						throw new DOMException("Undefined tag !!");
				}
				i++;
			}
			//
			return i;
		}

		/// <summary>
		/// Checks only the root and its direct children, not deeper levels, and returns null when
		/// no name matches.
		/// </summary>
		public BinNode SelectSingleNode(String strNodeName)
		{
			if (rootNode == null)
			{
				throw new DOMException("Root node is null. Use Load() to initialize the object");
			}

			if (rootNode.Name == strNodeName)
			{
				return rootNode;
			}

			foreach (BinNode llp in rootNode.Children)
			{
				if (llp.Name == strNodeName)
				{
					return llp;
				}
			}

			return null;
		}

		public byte[] Save()
		{
			return null;
		}

		public BinNode Root { get { return rootNode; } }
	}
}
