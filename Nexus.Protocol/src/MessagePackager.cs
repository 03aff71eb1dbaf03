/*
 * Base for message codecs. It holds the code page used for text and maps charset names to Windows
 * code pages in both directions. The static table is built once and is looked up without regard to
 * case.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Error;
namespace Nexus.Protocol
{
	public abstract class MessagePackager
	{
		protected int _codePage;
		protected string _charset;

		private static readonly HybridDictionary _codePageMapping;

		public abstract IMessageElement DecodeMessage(byte[] aMessage);
		public abstract IMessageElement ReadMessageFromStream(Stream stream);
		public abstract IMessageElement ReadMessageFromStream(byte[] buff);
		public abstract void WriteMessageToStream(IMessageElement msg, Stream stream);

		static MessagePackager()
		{
			// Case-insensitive, so "utf-8" and "UTF-8" hit the same entry; 1252 and 65001 each
			// appear under two names.
			_codePageMapping = new HybridDictionary(15, true);
			_codePageMapping.Add(string.Empty, 1252);
			_codePageMapping.Add("UTF8", 65001);
			_codePageMapping.Add("UTF-8", 65001);
			_codePageMapping.Add("UTF7", 65000);
			_codePageMapping.Add("ASCII", 20127);
			_codePageMapping.Add("iso-8859-1", 1252);
			_codePageMapping.Add("iso-8859-2", 1250);
			_codePageMapping.Add("iso-8859-5", 1251);
			_codePageMapping.Add("iso-8859-7", 1253);
			_codePageMapping.Add("iso-8859-9", 1254);
			_codePageMapping.Add("iso-8859-8", 1255);
			_codePageMapping.Add("iso-8859-6", 1256);
		}

		protected MessagePackager(int codePage)
		{
			_codePage = codePage;
			_charset = String.Empty;

			// Takes the first name the enumeration reaches for this code page. A code page not in
			// the table leaves Charset empty.
			foreach (System.Collections.DictionaryEntry de in _codePageMapping)
			{
				if ((int)de.Value == _codePage)
				{
					_charset = de.Key.ToString();
					break;
				}
			}
		}

		//
		// Helper method to convert a content type into the codepage required
		//
        public static int GetCodePageFromContentType(String contentType)
        {
            string sCharset = "UTF8";

            // The first part is the media type and is skipped; a later charset parameter overrides
            // an earlier one. "text/plain; charset=utf-8" gives "utf-8" and 65001, while plain
            // "text/plain" keeps the "UTF8" default and also gives 65001.
            string[] parameters = contentType.Split(";".ToCharArray());
            for (int i = 1; i < parameters.Length; i++)
            {
                if (parameters[i].Trim().StartsWith("charset=", StringComparison.OrdinalIgnoreCase))
                    sCharset = parameters[i].Trim().Substring(8);
            }

            // A charset missing from the table throws UnsupportedMediaTypeException instead of
            // falling back to a default.
            if (_codePageMapping[sCharset] == null)
            {
                throw new UnsupportedMediaTypeException("Unable to find a handler for " + sCharset);
            }

            return (int)_codePageMapping[sCharset];
        }

		public string Charset { get { return _charset; } }
		public int CodePage { get { return _codePage; } }
	}	
}
