/*
 * Holds the protocol's element names, MIME types and data-block type bytes, plus a static table
 * that maps each element name to a one-byte tag for the binary form. The static constructor fills
 * the table once, before first use. TagByName and TagByValue then translate between names and
 * bytes in either direction, throwing ProtocolException for anything not in the table.
 * CodePageToCharsetName turns a numeric code page into a charset name string.
 */
using System;
using System.Collections;

namespace Nexus.Protocol.HiveSync
{
	public class Constants
	{
		public const string MIMETYPE_HIVESYNC_XML = "application/vnd.hivesync.xml";
		public const string MIMETYPE_HIVESYNC_BIN = "application/vnd.hivesync.bin";

		// basic element names
		public const string TAG_HIVESYNC				= "HiveSync";
		public const string TAG_HEADER					= "Header";
		public const string TAG_BODY					= "Body";
		public const string TAG_SESSION_URI				= "SessionURI";
		public const string TAG_SESSION_ID				= "SessionID";
		public const string TAG_CREDENTIAL				= "Cred";
		public const string TAG_PROTOCOL_VERSION		= "ProtoVer";
		public const string TAG_MAX_RESPONSE_SIZE		= "MaxRespSize";
		public const string TAG_PLATFORM				= "Platform";
		public const string TAG_APPNAME					= "AppName";
		public const string TAG_APPVER					= "AppVer";
		public const string TAG_MSGID					= "MsgID";
		public const string TAG_CMDID					= "CmdID";
		public const string TAG_REFID					= "RefID";
		public const string TAG_MSGREFID				= "MsgRefID";
		public const string TAG_ALERT					= "Alert";
		public const string TAG_SYNC					= "Sync";
		public const string TAG_PUT						= "Put";
		public const string TAG_GET						= "Get";
		public const string TAG_FINAL					= "Final";
		public const string TAG_INSTALL					= "Install";
		public const string TAG_EXEC					= "Exec";
		public const string TAG_MAP						= "Map";
		public const string TAG_STATUS					= "Status";
		public const string TAG_RESULTS					= "Results";
		public const string TAG_CODE					= "Code";
		public const string TAG_DESCRIPTION				= "Desc";
		public const string TAG_ITEM					= "Item";
		public const string TAG_META					= "Meta";
		public const string TAG_DATA					= "Data";
		public const string TAG_MOREDATA				= "MoreData";
		public const string TAG_MODE					= "Mode";
		public const string TAG_CREATOR					= "Creator";
		public const string TAG_TYPE					= "Type";
		public const string TAG_ATTR					= "Attr";
		public const string TAG_LUID					= "LUID";
		public const string TAG_GUID					= "GUID";
		public const string TAG_OFFSET					= "Offset";
		public const string TAG_LENGTH					= "Length";
		public const string TAG_LAST					= "Last";
		public const string TAG_NEXT					= "Next";
		public const string TAG_ACTION					= "Action";
		public const string TAG_NAME					= "Name";
		public const string TAG_CVER					= "ClientVer";
		public const string TAG_DEVICE_ID				= "DeviceID";
		public const string TAG_DEVICE_MODEL			= "DeviceModel";
		public const string TAG_DEVICE_SN				= "DeviceSN";

		// how elementRepresentation writes a tag
		public const int ELEMENT_START					= 0;
		public const int ELEMENT_END					= 1;
		public const int ELEMENT_COMPACT				= 2;

		// data-block types, above 240 as BinDocument reads them
		public const byte TYPE_UNSIGNED_BYTE			= 0xF1;
		public const byte TYPE_BOOLEAN					= 0xF2;
		public const byte TYPE_CHAR						= 0xF3;
		public const byte TYPE_UNSIGNED_SHORT			= 0xF4;
		public const byte TYPE_UNSIGNED_INT				= 0xF5;
		public const byte TYPE_CSTRING					= 0xF6;
		/// <summary>
		/// The seven type bytes run from 0xF1 to 0xF7. Every tag value in the table below is 0x33
		/// or lower, so the two ranges never overlap.
		/// </summary>
		public const byte TYPE_BINARY					= 0xF7;

		// binary tags
		private static Hashtable tags_hash;

		/// <summary>
		/// Runs once, before any member of Constants is first used. Hashtable.Add throws on a key
		/// already present, so listing a tag name twice here would make type initialization fail,
		/// and every later use of Constants would then throw TypeInitializationException.
		/// </summary>
		static Constants()
		{
			// associate tags with values 
			tags_hash = new Hashtable();

			// Values run from 0x01 to 0x2B without gaps, then resume at 0x30 for the client and
			// device tags. 0x2C to 0x2F are not assigned, so TagByValue throws for them.
			AddMapping(TAG_HIVESYNC,				0x01);
			AddMapping(TAG_HEADER,					0x02);
			AddMapping(TAG_BODY,					0x03);
			AddMapping(TAG_SESSION_URI,				0x04);
			AddMapping(TAG_SESSION_ID,				0x05);
			AddMapping(TAG_CREDENTIAL,				0x06);
			AddMapping(TAG_PROTOCOL_VERSION,		0x07);
			AddMapping(TAG_MAX_RESPONSE_SIZE,		0x08);
			AddMapping(TAG_PLATFORM,				0x09);
			AddMapping(TAG_APPNAME,					0x0A);
			AddMapping(TAG_APPVER,					0x0B);
			AddMapping(TAG_MSGID,					0x0C);
			AddMapping(TAG_CMDID,					0x0D);
			AddMapping(TAG_REFID,					0x0E);
			AddMapping(TAG_MSGREFID,				0x0F);
			AddMapping(TAG_ALERT,					0x10);
			AddMapping(TAG_SYNC,					0x11);
			AddMapping(TAG_PUT,						0x12);
			AddMapping(TAG_GET,						0x13);
			AddMapping(TAG_FINAL,					0x14);
			AddMapping(TAG_INSTALL,					0x15);
			AddMapping(TAG_EXEC,					0x16);
			AddMapping(TAG_MAP,						0x17);
			AddMapping(TAG_STATUS,					0x18);
			AddMapping(TAG_RESULTS,					0x19);
			AddMapping(TAG_CODE,					0x1A);	// number of alert code or status code and so on
			AddMapping(TAG_DESCRIPTION,				0x1B);	// description for 1A
			AddMapping(TAG_ITEM,					0x1C);
			AddMapping(TAG_META,					0x1D);
			AddMapping(TAG_DATA,					0x1E);
			AddMapping(TAG_MOREDATA,				0x1F);
			AddMapping(TAG_MODE,					0x20);
			AddMapping(TAG_CREATOR,					0x21);
			AddMapping(TAG_TYPE,					0x22);
			AddMapping(TAG_ATTR,					0x23);
			AddMapping(TAG_LUID,					0x24);
			AddMapping(TAG_GUID,					0x25);
			AddMapping(TAG_OFFSET,					0x26);
			AddMapping(TAG_LENGTH,					0x27);
			AddMapping(TAG_LAST,					0x28);
			AddMapping(TAG_NEXT,					0x29);
			AddMapping(TAG_ACTION,					0x2A);
			AddMapping(TAG_NAME,					0x2B);
			AddMapping(TAG_CVER,					0x30);
			AddMapping(TAG_DEVICE_ID,				0x31);
			AddMapping(TAG_DEVICE_MODEL,			0x32);
			AddMapping(TAG_DEVICE_SN,				0x33);
		}

		/// <summary>
		/// Stores the byte boxed as an object. TagByName and TagByValue unbox it with a (byte)
		/// cast, which works only because it was boxed as a byte here.
		/// </summary>
		private static void AddMapping(string strTagName, byte nTagValue) {
			tags_hash.Add(strTagName, nTagValue);
		}

		/// <summary>
		/// Looks up the name as an exact, case-sensitive string key under the Hashtable's default
		/// comparer. For example, "Sync" returns 0x11, while "sync" throws ProtocolException.
		/// </summary>
		public static byte TagByName(string strName) {
			if (tags_hash.Contains(strName))
			{
				return (byte) tags_hash[strName];
			}
			else
			{
				throw new ProtocolException("Tag " + strName + " not defined");
			}
		}

		/// <summary>
		/// Reverse lookup. ContainsValue and the key loop each scan the whole table, so one call
		/// can walk all entries twice. For example, 0x18 yields "Status".
		/// </summary>
		public static string TagByValue(byte cId) {
			if (tags_hash.ContainsValue(cId))
			{
				foreach (string strKey in tags_hash.Keys) {
					if (cId == (byte) tags_hash[strKey])
						return strKey;
				}
			}
			// Reached only when no key maps to cId.
			throw new ProtocolException("Binary tag " + cId.ToString() + " not defined");
		}

		/// <summary>
		/// Maps a numeric code page to a charset name, returning an empty string for any code page
		/// not listed. For example, 65001 gives "UTF8".
		/// </summary>
		public static string CodePageToCharsetName(int codePage)
		{
			switch (codePage)
			{
				case 65001:
					return "UTF8";
				case 65000:
					return "UTF7";
				case 27001:
					return "ASCII";
				case 1252:
					return "iso-8859-1";
				case 1250:
					return "iso-8859-2";
				case 1251:
					return "iso-8859-5";
				case 1253:
					return "iso-8859-7";
				case 1254:
					return "iso-8859-9";
				case 1255:
					return "iso-8859-8";
				case 1256:
					return "iso-8859-6";
				default:
					return "";
			}
		}
	}
}
